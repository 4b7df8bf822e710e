using System.IO;
using Proctor.Agent.Core;
using Proctor.Shared;

namespace Proctor.Agent.Tools;

/// <summary>
/// The tools volume and the folders kept on it: the extracted tools, their
/// cache, the work area and the session journal.
/// </summary>
public sealed class ToolStore
{
    private readonly string _volumeRoot;

    public ToolStore(string volumeRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(volumeRoot);
        _volumeRoot = volumeRoot;
        ToolsRoot = Path.Combine(volumeRoot, "CTFTools");
        WorkFolder = Path.Combine(volumeRoot, "CTFWork");
        JournalFolder = Path.Combine(volumeRoot, "CTFJournal");
    }

    /// <summary>Root of the extracted tool trees.</summary>
    public string ToolsRoot { get; }

    /// <summary>Where the tools write what the candidate produces.</summary>
    public string WorkFolder { get; }

    /// <summary>Where the session journal is kept.</summary>
    public string JournalFolder { get; }

    /// <summary>Creates the tools, cache and work folders. False when they cannot
    /// be created or the tools root is not writable.</summary>
    public async Task<bool> EnsureLayoutAsync(CancellationToken ct)
    {
        try
        {
            Directory.CreateDirectory(ToolsRoot);
            Directory.CreateDirectory(Path.Combine(ToolsRoot, "cache"));
            Directory.CreateDirectory(WorkFolder);
            // Write-probe: a read-only volume must fail here, not mid-download.
            var probe = Path.Combine(ToolsRoot, ".probe");
            // The probe file is deleted right away, so it never survives a successful check.
            await File.WriteAllTextAsync(probe, "ok", ct);
            File.Delete(probe);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or
                                  ArgumentException or NotSupportedException)
        { return false; }
    }

    /// <summary>True when this entry has already been installed: its marker
    /// carries the entry's digest, so a changed digest re-installs rather than
    /// trusting a stale tree.</summary>
    public bool IsReady(ToolEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        try
        {
            var marker = ToolPaths.MarkerFile(ToolPaths.Root(ToolsRoot, entry.Id));
            // The digest is compared ignoring case and surrounding whitespace, so hex written in
            // either case still matches.
            return File.Exists(marker)
                && File.ReadAllText(marker).Trim().Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        { return false; }
    }

    /// <summary>Stamps the marker with the entry's digest.</summary>
    public Task MarkReadyAsync(ToolEntry entry, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // The marker goes into the tool's own folder, so that folder must already exist; the
        // extracted tree provides it.
        return File.WriteAllTextAsync(
            ToolPaths.MarkerFile(ToolPaths.Root(ToolsRoot, entry.Id)), entry.Sha256, ct);
    }

    /// <summary>Removes a tool's extracted tree, so a stale partial install
    /// cannot masquerade as installed on the next pass.</summary>
    public void Remove(ToolEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        try
        {
            var dir = ToolPaths.Root(ToolsRoot, entry.Id);
            // Any failure to delete is swallowed, so a leftover tree can remain; IsReady still
            // needs a matching marker.
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        { }
    }

    /// <summary>True when the tools drive has room for an archive of this size,
    /// its extraction, and a floor left over for the OS.</summary>
    public bool HasSpaceFor(long bytes)
    {
        // A negative size is refused outright, so the space formula never sees one.
        if (bytes < 0) return false;
        try
        {
            // Three times the archive size, plus a floor the OS needs to stay responsive.
            var needed = checked(bytes * 3L + (256L << 20));
            // GetFullPath, not DirectoryName: the volume root is often a drive
            // root, and the root has no directory name.
            var root = Path.GetPathRoot(Path.GetFullPath(ToolsRoot));
            // With no path root, the tools path itself is handed to DriveInfo.
            var info = new DriveInfo(string.IsNullOrEmpty(root) ? ToolsRoot : root);
            // The comparison is strict: free space exactly equal to the need is refused. For a 100
            // MiB archive the need is 300 MiB plus 256 MiB, which is 556 MiB.
            return info.AvailableFreeSpace > needed;
        }
        // Overflow means the size itself is absurd, so refuse.
        catch (OverflowException) { return false; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        { return false; }
    }
}
