using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;

namespace Proctor.Agent.Tools;

/// <summary>
/// Extracts a downloaded archive into its directory.
///
/// Every entry name is untrusted: names that are rooted or that climb out of the
/// target directory are refused, and the partially extracted tree is deleted
/// rather than kept.
/// </summary>
public static class ToolExtractor
{
    /// <summary>
    /// Any refusal deletes the partial tree, so a caller never finds half an archive on disk.
    /// </summary>
    private static bool Abort(string root) { TryDeleteDirectory(root); return false; }

    /// <summary>True when every entry stayed inside the destination; false means
    /// the archive could not be extracted there and the tree was deleted.</summary>
    public static async Task<bool> ExtractAsync(
        string archivePath, string destination, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destination);

        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destination));
        // The trailing separator stops a sibling such as "tools2" from passing the prefix test for
        // "tools".
        var prefix = root + Path.DirectorySeparatorChar;

        // Stale partial trees from an earlier interrupted run must not read as done.
        TryDeleteDirectory(root);

        try
        {
            Directory.CreateDirectory(root);
            using var archive = ZipFile.OpenRead(archivePath);
            foreach (var entry in archive.Entries)
            {
                ct.ThrowIfCancellationRequested();

                // Both separators are normalised so an entry written with the other platform's
                // slash cannot hide a ".." segment.
                var relative = entry.FullName
                    .Replace('\\', Path.DirectorySeparatorChar)
                    .Replace('/', Path.DirectorySeparatorChar);
                if (Path.IsPathRooted(relative))
                    return Abort(root);

                // GetFullPath collapses ".." segments, so the prefix test sees where the entry
                // really lands.
                var target = Path.GetFullPath(Path.Combine(root, relative));
                if (!target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return Abort(root);

                // An empty Name means the entry ends in a separator, which zip uses for a
                // directory.
                if (entry.Name.Length == 0) { Directory.CreateDirectory(target); continue; }

                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                await using var source = entry.Open();
                await using var output = File.Create(target);
                await source.CopyToAsync(output, ct);
            }
            return true;
        }
        catch (Exception e) when (e is InvalidDataException or IOException or
                UnauthorizedAccessException or NotSupportedException or ArgumentException)
        {
            // An unreadable or unwritable archive is treated like a refused one: the tree is
            // deleted and false is returned.
            return Abort(root);
        }
        catch (OperationCanceledException)
        {
            // Cancellation also removes the partial tree, but it still reaches the caller as an
            // exception rather than false.
            TryDeleteDirectory(root);
            throw;
        }
    }

    private static void TryDeleteDirectory(string path)
    {
        // A failed delete is ignored, and the tree stays behind; the caller's result is unchanged.
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
