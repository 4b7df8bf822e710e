using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Proctor.Agent.Core;

/// <summary>
/// A snapshot of the work folder's shape and contents, for deciding whether it
/// has changed since it was last sent.
/// </summary>
/// <remarks>
/// Not a content hash: re-reading megabytes of unchanged files on every backup
/// check would be the cost this exists to avoid. File count, total size and the
/// newest write time between them change on every way a student actually edits
/// a file here.
/// </remarks>
public sealed record WorkFingerprint(int FileCount, long TotalBytes, long NewestTicks);

/// <summary>
/// The pure half of work folder sync: how big it is, and what to say when it is
/// too big to back up.
/// </summary>
public static class WorkFolder
{
    /// <summary>
    /// 52,428,800 bytes, shown as "50.0 MB".
    /// </summary>
    private const long BackupCapBytes = 50L * 1024 * 1024;

    /// <summary>
    /// Sums a folder's files for the cap check and the change fingerprint.
    ///
    /// Pure over the file list; <see cref="Enumerate"/> does the walking.
    /// </summary>
    public static WorkFingerprint Fingerprint(IEnumerable<(string Relative, long Bytes, DateTimeOffset Written)> files)
    {
        ArgumentNullException.ThrowIfNull(files);

        var count = 0;
        long bytes = 0, newest = 0;
        // The relative path is not part of the fingerprint, so renaming a file without changing
        // its size or write time leaves it unchanged.
        foreach (var (_, length, written) in files)
        {
            count++;
            // Not checked, so a total that overflows long would wrap.
            bytes += length;
            // Starting at 0 means an empty folder gives (0, 0, 0).
            newest = Math.Max(newest, written.UtcTicks);
        }

        return new WorkFingerprint(count, bytes, newest);
    }

    /// <summary>
    /// Every file under <paramref name="folder"/>, with its path, size and last
    /// write time. Files that cannot be read are skipped.
    /// </summary>
    public static IEnumerable<(string Path, long Bytes, DateTimeOffset Written)> Enumerate(string folder)
    {
        if (!Directory.Exists(folder))
        {
            // A folder that does not exist yields nothing, so it fingerprints the same as an empty
            // one.
            yield break;
        }

        IEnumerable<string> names;
        try
        {
            // EnumerateFiles is lazy, so a folder it cannot enter further in is skipped by
            // IgnoreInaccessible rather than caught here; no attributes are skipped.
            names = Directory.EnumerateFiles(folder, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            yield break;
        }

        foreach (var name in names)
        {
            (string, long, DateTimeOffset) file;
            try
            {
                var info = new FileInfo(name);
                // info.Length is the call that reads the file and may throw; building FileInfo
                // does not touch the disk. The catch skips only files that vanish or are locked.
                file = (name, info.Length, info.LastWriteTimeUtc);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            yield return file;
        }
    }

    /// <summary>
    /// Strictly greater, so a folder of exactly 50 MB still backs up.
    /// </summary>
    public static bool IsOverCap(long bytes) => bytes > BackupCapBytes;

    /// <summary>
    /// What the student is shown when the folder is too big to back up.
    ///
    /// Invariant culture, for the same reason as <see cref="ToolState.HumanSize"/>.
    /// </summary>
    public static string OverCapMessage(long bytes)
    {
        return string.Create(
            CultureInfo.InvariantCulture,
            $"Your work folder is {ToolState.HumanSize(bytes)}. Backups stop above {ToolState.HumanSize(BackupCapBytes)}. Remove large files and it will back up again.");
    }
}
