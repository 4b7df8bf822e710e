using System;
using System.Security.Cryptography;
using Proctor.Agent.Core;
using Proctor.Shared;

namespace Proctor.Agent.Tools;

/// <summary>How one fetch ended.</summary>
public enum FetchResult
{
    Ok,
    NoSpace,
    Unreachable,
    Corrupt
}

/// <summary>
/// Gets a tool's zip and makes sure it is the zip the config asked for, before anything looks
/// inside it.
///
/// An archive already on disk is hashed first and reused only when it matches; a fresh download is
/// hashed once it has been written, and dropped when it does not match.
/// </summary>
public sealed class ToolDownloader
{
    private HttpClient _http;
    private ToolStore _store;
    public ToolDownloader(HttpClient http, ToolStore store)
    {
        _http = http;
        _store = store;
    }

    public async Task<FetchResult> FetchAsync(ToolEntry entry, string baseUrl, IProgress<double> progress, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentException.ThrowIfNullOrWhiteSpace(baseUrl);

        // The archive name comes from the pinned hash, so a changed hash in the config never
        // reuses an older release's file.
        var archive = ToolPaths.ArchiveFile(_store.ToolsRoot, entry.Sha256);
        if (File.Exists(archive))
        {
            if (await HashMatchesAsync(archive, entry.Sha256, ct))
            {
                return FetchResult.Ok;
            }
            // A half-written payload from a lost connection, or one that no longer matches: start
            // clean rather than building an archive out of pieces of two different releases.
            TryDelete(archive);
        }

        // Space is checked only when a download is actually needed; a matching archive already on
        // disk needs none.
        if (!_store.HasSpaceFor(entry.Size))
        {
            return FetchResult.NoSpace;
        }

        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var root) ||
            !Uri.TryCreate(root, entry.Chunk, out var payload))
        {
            return FetchResult.Unreachable;
        }
        // A payload that points away from the Host's own address is never asked for at all.
        if (!payload.IsAbsoluteUri || payload.Host != root.Host || payload.Scheme != root.Scheme)
        {
            return FetchResult.Unreachable;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(archive)!);
            // Headers-only completion lets the body stream straight to disk instead of being
            // buffered whole in memory.
            using var response = await _http.GetAsync(payload, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode)
            {
                return FetchResult.Unreachable;
            }
            // When the server sends no length, the size from the config stands in so progress can
            // still be shown.
            var total = response.Content.Headers.ContentLength ?? entry.Size;

            await using (var source = await response.Content.ReadAsStreamAsync(ct))
            {
                await using (var target = File.Create(archive))
                {
                    await CopyWithProgressAsync(source, target, total, progress, ct);
                }
            }

            if (!await HashMatchesAsync(archive, entry.Sha256, ct))
            {
                // The catalogue records the mismatch.
                TryDelete(archive);
                return FetchResult.Corrupt;
            }
            return FetchResult.Ok;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            // A dropped connection or a failed write: leave no half-payload behind.
            TryDelete(archive);
            return FetchResult.Unreachable;
        }
        catch (OperationCanceledException)
        {
            // A cancelled download is deleted before rethrowing so the next attempt never hashes a
            // truncated file.
            TryDelete(archive);
            throw;
        }
    }

    private static async Task CopyWithProgressAsync(Stream source, Stream target, long total, IProgress<double>? progress, CancellationToken ct)
    {
        var buffer = new byte[81920];
        long copied = 0;
        int reported = -1;
        int read;
        while ((read = await source.ReadAsync(buffer, ct)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), ct);
            copied += read;
            // A total of zero or less skips progress entirely, which also avoids dividing by zero.
            if (total > 0)
            {
                // Whole percent only — one progress event per chunk over a fast connection is a
                // progress bar the student cannot read.
                var percent = (int)Math.Min(100, copied * 100 / total);
                if (percent != reported)
                {
                    reported = percent;
                    progress?.Report(Math.Min(1d, (double)copied / total));
                }
            }
        }
    }

    private static async Task<bool> HashMatchesAsync(string path, string expected, CancellationToken ct)
    {
        try
        {
            await using var stream = File.OpenRead(path);
            var hash = await SHA256.HashDataAsync(stream, ct);
            // The comparison ignores case, so a pinned hash written in upper-case hex still
            // matches.
            return Convert.ToHexStringLower(hash).Equals(expected, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A file that cannot be read counts as a mismatch, which leads the caller to delete it
            // and download again.
            return false;
        }
    }

    /// <summary>
    /// Failures to delete are swallowed; a leftover file is hashed again on the next fetch and
    /// replaced if it does not match.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
