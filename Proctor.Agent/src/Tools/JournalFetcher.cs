namespace Proctor.Agent.Tools;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Proctor.Agent.Core;
using Proctor.Shared;

/// <summary>
/// Keeps the teacher's published journal files on the student machine,
/// byte for byte.
///
/// The rules:
///  - a file is kept only when its length is its recorded size and its
///    bytes hash to the recorded SHA-256; anything else is discarded
///    whole, a half-saved file never becomes one;
///  - a download is staged under a hidden temporary name, verified, and
///    renamed only when whole;
///  - a file already on disk is never overwritten. A copy already there
///    is re-verified before it is reused;
///  - a published list with no files is reported as missing;
///  - space is checked before the first byte of each file is taken.
/// </summary>
public sealed partial class JournalFetcher
{
    // Checked again every minute.
    private static readonly TimeSpan RetryEvery = TimeSpan.FromMinutes(1);

    private readonly HttpClient _http;
    private readonly string _folder;
    private readonly Func<CancellationToken, Task<JournalList>> _list;
    private readonly Func<long, bool> _hasSpaceFor;
    private readonly EvidenceBatcher? _evidence;
    /// <summary>Local path of each file that is already whole on disk, by its Sha256.</summary>
    private readonly Dictionary<string, string> _verified;
    private JournalState _state;

    public JournalFetcher(
        HttpClient http,
        string folder,
        Func<CancellationToken, Task<JournalList>> list,
        Func<long, bool> hasSpaceFor,
        EvidenceBatcher? evidence = null)
    {
        _http = http;
        _folder = folder;
        _list = list;
        _hasSpaceFor = hasSpaceFor;
        _evidence = evidence;
        _verified = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        _state = JournalState.Nothing(_folder);
    }

    public event EventHandler<JournalState>? Changed;

    public JournalState State => _state;

    /// <summary>
    /// Runs until every file of the current list is on disk and verified,
    /// checking again every minute. Returns when ready, when the list is
    /// empty, or when the disk is full: polling a full disk fills nothing.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            JournalStage stage = await TryOnceAsync(ct);
            // Failed and None keep the loop polling. Ready, Missing and NoSpace end it.
            if (stage is JournalStage.Ready or JournalStage.Missing or JournalStage.NoSpace)
            {
                return;
            }

            // A cancelled token makes Task.Delay throw, so cancellation leaves through an
            // exception and not through the loop condition.
            await Task.Delay(RetryEvery, ct);
        }
    }

    /// <summary>One pass over the teacher's list: every file that is not
    /// already verified is found, checked, and fetched in order.</summary>
    public async Task<JournalStage> TryOnceAsync(CancellationToken ct)
    {
        JournalList? current = await _list(ct);
        if (current is null)
        {
            return Set(JournalStage.Failed);
        }

        if (!current.Published)
        {
            return Set(JournalStage.None);
        }

        // A published list with no files counts as missing. It is recorded as evidence and not
        // retried.
        if (current.Files.Count == 0)
        {
            Record("journalMissing");
            return Set(JournalStage.Missing);
        }

        try
        {
            Directory.CreateDirectory(_folder);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Set(JournalStage.Failed);
        }

        // This total feeds both the progress fraction and the "bytes" figure in journalReady.
        long total = current.Files.Sum(f => f.Size);

        // Every already-whole copy is proven before any byte is taken;
        // what is proven is skipped, what is not is fetched.
        while (true)
        {
            // Files are keyed by hash with case ignored, so an entry whose bytes are already
            // verified is skipped even when it is listed under another name.
            List<JournalFileLink> pending = current.Files
                .Where(f => !_verified.ContainsKey(f.Sha256))
                .ToList();

            foreach (JournalFileLink file in pending.ToList())
            {
                string? found;
                try
                {
                    found = await FindLocalAsync(file, ct);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // A copy another program holds open cannot be read now; the pass fails and
                    // RunAsync retries it.
                    return Set(JournalStage.Failed);
                }
                if (found is not null)
                {
                    // This records a copy that was already on disk, so that file is neither
                    // fetched nor counted as pending.
                    _verified[file.Sha256] = found;
                    pending.Remove(file);
                }
            }

            if (pending.Count == 0)
            {
                break;
            }

            JournalFileLink next = pending[0];

            // Space is checked before the first byte, not discovered
            // mid-copy.
            if (!_hasSpaceFor(next.Size))
            {
                return Set(JournalStage.NoSpace);
            }

            // Only complete files are counted.
            long done = total - pending.Sum(f => f.Size);
            Set(JournalStage.Downloading, total > 0 ? (double)done / total : 0);

            string? local = await DownloadAsync(next, done, total, ct);
            if (local is null)
            {
                return Set(JournalStage.Failed);
            }

            _verified[next.Sha256] = local;

            // After the last pending file the list is not fetched again, and the loop re-checks
            // from _verified. While files remain, the list is fetched again so that files the
            // teacher adds or removes are picked up.
            if (pending.Count > 1)
            {
                // Re-ask only while more than this file remains.
                current = await _list(ct);
                // If the list is withdrawn or emptied in the middle of a pass, the pass reports
                // Failed, not None or Missing. RunAsync then retries a minute later.
                if (current is null || !current.Published || current.Files.Count == 0)
                {
                    return Set(JournalStage.Failed);
                }

                total = current.Files.Sum(f => f.Size);
            }
        }

        // This is worked out before Set overwrites _state, so journalReady is recorded only on the
        // change into Ready, not on every pass that stays Ready.
        bool newlyReady = _state.Stage != JournalStage.Ready;
        Set(JournalStage.Ready, 1);
        if (newlyReady)
        {
            Record(
                "journalReady",
                ("files", current.Files.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                ("bytes", total.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }

        return JournalStage.Ready;
    }

    /// <summary>
    /// Where a whole, verified copy of <paramref name="file"/> already
    /// exists: the safe name, then the name suffixed ` (from Canvas)`,
    /// then numbered siblings. A copy whose size does not match, or whose
    /// bytes do not hash to what the server recorded, is passed over.
    /// </summary>
    private async Task<string?> FindLocalAsync(JournalFileLink file, CancellationToken ct)
    {
        foreach (string candidate in Candidates(file.Name))
        {
            // The length is checked before hashing, so a copy of the wrong size is never read in
            // full.
            if (!File.Exists(candidate) || new FileInfo(candidate).Length != file.Size)
            {
                continue;
            }

            if (await HashAsync(candidate, ct) == file.Sha256.ToLowerInvariant())
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Streams one file to a temporary name, hashing as it goes, and on
    /// success moves it into place under an unused name. Only a file
    /// whose whole length and every byte check out is renamed; anything
    /// else is deleted, and nothing here ever touches a file already
    /// there.
    /// </summary>
    private async Task<string?> DownloadAsync(
        JournalFileLink file, long done, long total, CancellationToken ct)
    {
        if (!Uri.TryCreate(file.Url, UriKind.Absolute, out Uri? uri)
            || uri.Scheme != Uri.UriSchemeHttps)
        {
            return null;
        }

        // The staging name comes from the hash alone. Two list entries with the same hash would
        // share one partial file, and _verified already holds only one path per hash.
        string partial = Path.Combine(_folder, ".partial-" + Hex(file.Sha256));
        try
        {
            using HttpResponseMessage response = await _http.GetAsync(
                uri, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long copied = 0;
            await using (Stream source = await response.Content.ReadAsStreamAsync(ct))
            await using (FileStream target = File.Create(partial))
            {
                // Hidden while the bytes are still being written.
                File.SetAttributes(partial, FileAttributes.Hidden);

                byte[] buffer = new byte[81920];
                int reported = -1;
                int read;
                while ((read = await source.ReadAsync(buffer, ct)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), ct);
                    hash.AppendData(buffer, 0, read);
                    copied += read;

                    // Whole percent is used only to throttle events, so Changed fires at most
                    // about a hundred times per pass. For example, with done 40, copied 10 and
                    // total 200, percent is 25 and the progress value is 0.25.
                    int percent = total > 0 ? (int)((done + copied) * 100 / total) : 0;
                    if (percent != reported)
                    {
                        reported = percent;
                        // The Math.Max guard stops a division by zero when total is 0, and the
                        // Math.Min cap keeps progress at 1 or below when the listed sizes
                        // understate the bytes sent.
                        Set(JournalStage.Downloading, Math.Min(1.0, (double)(done + copied) / Math.Max(1, total)));
                    }
                }
            }

            string actual = Convert.ToHexStringLower(hash.GetHashAndReset());
            // Both the length and the hash must match. The Sha256 from the server is lowered here
            // because ToHexStringLower produces lower-case hex.
            if (copied != file.Size || actual != file.Sha256.ToLowerInvariant())
            {
                TryDelete(partial);
                Record("journalCorrupt", ("file", SafeName(file.Name)));
                return null;
            }

            string destination = FreeName(file.Name);
            File.SetAttributes(partial, FileAttributes.Normal);
            // The move is only asked for a name that FreeName saw as free. File.Move without
            // overwrite throws IOException if the name has been taken since then, and the catch
            // below deletes the partial file.
            File.Move(partial, destination);
            return destination;
        }
        catch (Exception e) when (e is HttpRequestException or IOException or UnauthorizedAccessException)
        {
            TryDelete(partial);
            return null;
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // A timeout, not a cancellation.
            TryDelete(partial);
            return null;
        }
        catch (OperationCanceledException)
        {
            TryDelete(partial);
            throw;
        }
    }

    /// <summary>
    /// The first name this file may take: its own, then suffixed, then
    /// numbered, and a unique name when all of those are taken.
    /// </summary>
    private string FreeName(string name)
    {
        // ToList makes the list of candidate names before any existence checks are made.
        foreach (string candidate in Candidates(name).ToList())
        {
            if (!File.Exists(candidate))
            {
                return candidate;
            }
        }

        string safe = SafeName(name);
        string stem = Path.GetFileNameWithoutExtension(safe);
        string extension = Path.GetExtension(safe);
        // When the plain name, the suffixed name and the four numbered names are all taken, a GUID
        // makes the name unique rather than overwriting one of them.
        return Path.Combine(_folder, $"{stem} ({Guid.NewGuid():N}){extension}");
    }

    private IEnumerable<string> Candidates(string name)
    {
        string safe = SafeName(name);
        string stem = Path.GetFileNameWithoutExtension(safe);
        string extension = Path.GetExtension(safe);

        yield return Path.Combine(_folder, safe);
        yield return Path.Combine(_folder, $"{stem} (from Canvas){extension}");
        // The numbered siblings run from 2 to 5, giving six candidates in total with the plain and
        // suffixed names.
        for (int n = 2; n <= 5; n++)
        {
            yield return Path.Combine(_folder, $"{stem} (from Canvas {n}){extension}");
        }
    }

    /// <summary>
    /// A name safe for the download folder: only the last path element
    /// survives, the characters Windows refuses are replaced with `_`,
    /// surrounding spaces and trailing dots are trimmed, and an empty or
    /// dot-leading name is prefixed with `journal`.
    /// </summary>
    public static string SafeName(string name)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        string full = (name ?? "").Replace('\\', '/');
        int cut = full.LastIndexOf('/') + 1;
        string last = full[cut..];
        string cleaned = new string(last
            .Select(c => c < ' ' || invalid.Contains(c) || "<>:\"|?*".Contains(c) ? '_' : c)
            .ToArray()).Trim().TrimEnd('.');
        // For example, ".bashrc" becomes "journal.bashrc", and "" or "..." becomes "journal".
        return string.IsNullOrEmpty(cleaned) || cleaned.StartsWith('.') ? "journal" + cleaned : cleaned;
    }

    /// <summary>
    /// The staging name's hex: the SHA-256 of whatever the server sent as the hash, so the name
    /// stays plain hex even when that text holds separators or dots. Lower-cased first, as
    /// _verified ignores the hash's case.
    /// </summary>
    private static string Hex(string value) =>
        Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value.ToLowerInvariant())));

    private static async Task<string> HashAsync(string path, CancellationToken ct)
    {
        await using FileStream stream = File.OpenRead(path);
        byte[] hash = await SHA256.HashDataAsync(stream, ct);
        return Convert.ToHexStringLower(hash);
    }

    private JournalStage Set(JournalStage stage, double progress = 0)
    {
        // Only file names are published, sorted without regard to case, so listeners get a stable
        // order.
        List<string> have = _verified.Values
            .Select(Path.GetFileName)
            .OfType<string>()
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();

        _state = new JournalState(stage, progress, _folder, have);
        Changed?.Invoke(this, _state);

        return stage;
    }

    /// <summary>Local only: what was found missing, taken, or turned
    /// away.</summary>
    private void Record(
        string what,
        params (string Name, string Value)[] extra)
    {
        // When no EvidenceBatcher is given, events are dropped.
        _evidence?.Add(DateTimeOffset.UtcNow, EvidenceKind.Event, EvidencePayload.Of([("event", what), .. extra]));
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }
}
