using System.IO.Compression;
using System.Security.Cryptography;
using Proctor.Agent.Core;
using Proctor.Agent.Net;
using Proctor.Shared;

namespace Proctor.Agent.Work;

/// <summary>The server side of the work backup, as the session offers it.</summary>
public interface IWorkTransport
{
    /// <summary>One upload attempt; null means try again later.</summary>
    Task<WorkSnapshotResult?> UploadAsync(Stream content, long sizeBytes, string sha256, int fileCount, CancellationToken ct);

    /// <summary>The latest snapshot into <paramref name="destination"/>; its SHA-256, or null when there is none.</summary>
    Task<string?> DownloadLatestAsync(string destination, CancellationToken ct);
}

/// <summary>
/// Backs up the student's work folder: one zip whenever the folder has changed, and the latest
/// one put back at the start of a session, so a restart or a new machine does not lose the work.
/// </summary>
public sealed class WorkBackup(string folder, IWorkTransport transport, EvidenceBatcher evidence)
{
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// What was last accepted. It starts as the empty folder's, so an empty folder is never sent:
    /// that would replace the last real snapshot with nothing.
    /// </summary>
    private WorkFingerprint _sent = WorkFolder.Fingerprint([]);

    /// <summary>What the student should read under the work folder; empty clears it.</summary>
    public event EventHandler<string>? Message;

    /// <summary>Sends the folder now, then whenever it has changed, every <see cref="Interval"/>.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(Interval);
        do
        {
            await BackUpAsync(ct);
        }
        while (await timer.WaitForNextTickAsync(ct));
    }

    private async Task BackUpAsync(CancellationToken ct)
    {
        var files = WorkFolder.Enumerate(folder).ToList();
        var print = WorkFolder.Fingerprint(files);
        // Back to what was last accepted, so under the cap: an over-the-cap message no longer holds.
        if (print == _sent) { Message?.Invoke(this, ""); return; }
        if (WorkFolder.IsOverCap(print.TotalBytes))
        {
            Message?.Invoke(this, WorkFolder.OverCapMessage(print.TotalBytes));
            return;
        }

        var zip = Path.GetTempFileName();
        try
        {
            var count = Pack(zip, files.Select(f => f.Path));
            string sha256;
            await using (var read = File.OpenRead(zip)) sha256 = Convert.ToHexStringLower(await SHA256.HashDataAsync(read, ct));

            WorkSnapshotResult? result;
            await using (var content = File.OpenRead(zip))
                result = await transport.UploadAsync(content, content.Length, sha256, count, ct);

            if (result == WorkSnapshotResult.Accepted)
            {
                _sent = print;
                Message?.Invoke(this, "");
                evidence.Add(DateTimeOffset.UtcNow, EvidenceKind.Activity, EvidencePayload.Of(
                    ("event", "workBackedUp"),
                    ("files", count.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                    ("sha256", sha256)));
            }
            else if (result == WorkSnapshotResult.TooLarge)
            {
                Message?.Invoke(this, "Your work folder is too big for the exam server to keep. Remove large files and it will back up again.");
            }
            // Failed or no answer: the fingerprint stays unsent, so the next round tries again.
        }
        finally
        {
            TryDelete(zip);
        }
    }

    /// <summary>The files into one zip with paths relative to the folder; returns how many went in.</summary>
    private int Pack(string zip, IEnumerable<string> paths)
    {
        var count = 0;
        using var archive = new ZipArchive(File.Create(zip), ZipArchiveMode.Create);
        foreach (var path in paths)
        {
            try
            {
                // Shared read and write, because the student's tools may still hold the file open.
                using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                var entry = archive.CreateEntry(Path.GetRelativePath(folder, path).Replace('\\', '/'));
                using var target = entry.Open();
                source.CopyTo(target);
                count++;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A file locked or gone mid-read waits for the next round; the rest still goes.
            }
        }
        return count;
    }

    /// <summary>
    /// Puts the latest snapshot's files back into the folder, never over a file already there and
    /// never outside it. Returns how many files were written.
    /// </summary>
    public async Task<int> RestoreAsync(CancellationToken ct)
    {
        var zip = Path.GetTempFileName();
        try
        {
            var expected = await transport.DownloadLatestAsync(zip, ct);
            if (expected is null) return 0;
            string actual;
            await using (var read = File.OpenRead(zip)) actual = Convert.ToHexStringLower(await SHA256.HashDataAsync(read, ct));
            // A damaged download could put half a file where the student's work was.
            if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase)) return 0;

            var written = 0;
            Directory.CreateDirectory(folder);
            using (var archive = ZipFile.OpenRead(zip))
            {
                foreach (var entry in archive.Entries)
                {
                    // The containment rule the tools use: no rooted name, nothing that climbs out.
                    if (entry.Name.Length == 0 || !ToolPaths.TryResolveExec(folder, entry.FullName, out var target)) continue;
                    if (File.Exists(target)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    entry.ExtractToFile(target, overwrite: false);
                    written++;
                }
            }
            evidence.Add(DateTimeOffset.UtcNow, EvidenceKind.Activity, EvidencePayload.Of(
                ("event", "workRestored"),
                ("files", written.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                ("sha256", actual)));
            return written;
        }
        catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            return 0;
        }
        finally
        {
            TryDelete(zip);
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
