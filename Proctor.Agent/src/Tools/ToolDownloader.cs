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
    private System.Net.Http.HttpClient _http;
    private ToolStore _store;
    public ToolDownloader(System.Net.Http.HttpClient http, ToolStore store)
    {
        _http = http;
        _store = store;
    }

    public async System.Threading.Tasks.Task<FetchResult> FetchAsync(ToolEntry entry, string baseUrl, System.IProgress<double> progress, System.Threading.CancellationToken ct)
    {
        System.ArgumentNullException.ThrowIfNull(entry);
        System.ArgumentException.ThrowIfNullOrWhiteSpace(baseUrl);

        // The archive name comes from the pinned hash, so a changed hash in the config never
        // reuses an older release's file.
        var archive = ToolPaths.ArchiveFile(_store.ToolsRoot, entry.Sha256);
        if (System.IO.File.Exists(archive))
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

        if (!System.Uri.TryCreate(baseUrl, System.UriKind.Absolute, out var root) ||
            !System.Uri.TryCreate(root, entry.Chunk, out var payload))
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
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(archive)!);
            // Headers-only completion lets the body stream straight to disk instead of being
            // buffered whole in memory.
            using var response = await _http.GetAsync(payload, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode)
            {
                return FetchResult.Unreachable;
            }
            // When the server sends no length, the size from the config stands in so progress can
            // still be shown.
            var total = response.Content.Headers.ContentLength ?? entry.Size;

            await using (var source = await response.Content.ReadAsStreamAsync(ct))
            {
                await using (var target = System.IO.File.Create(archive))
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
        catch (System.Exception ex) when (ex is System.Net.Http.HttpRequestException or System.IO.IOException)
        {
            // A dropped connection or a failed write: leave no half-payload behind.
            TryDelete(archive);
            return FetchResult.Unreachable;
        }
        catch (System.OperationCanceledException)
        {
            // A cancelled download is deleted before rethrowing so the next attempt never hashes a
            // truncated file.
            TryDelete(archive);
            throw;
        }
    }

    private static async System.Threading.Tasks.Task CopyWithProgressAsync(System.IO.Stream source, System.IO.Stream target, long total, System.IProgress<double>? progress, System.Threading.CancellationToken ct)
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
                var percent = (int)System.Math.Min(100, copied * 100 / total);
                if (percent != reported)
                {
                    reported = percent;
                    progress?.Report(System.Math.Min(1d, (double)copied / total));
                }
            }
        }
    }

    private static async System.Threading.Tasks.Task<bool> HashMatchesAsync(string path, string expected, System.Threading.CancellationToken ct)
    {
        try
        {
            await using var stream = System.IO.File.OpenRead(path);
            var hash = await SHA256.HashDataAsync(stream, ct);
            // The comparison ignores case, so a pinned hash written in upper-case hex still
            // matches.
            return System.Convert.ToHexStringLower(hash).Equals(expected, System.StringComparison.OrdinalIgnoreCase);
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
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
            if (System.IO.File.Exists(path))
            {
                System.IO.File.Delete(path);
            }
        }
        catch (System.IO.IOException)
        {
        }
        catch (System.UnauthorizedAccessException)
        {
        }
    }
}
