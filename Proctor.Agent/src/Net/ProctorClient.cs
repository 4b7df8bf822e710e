namespace Proctor.Agent.Net;

using System.Net;
using System.Net.Http.Json;
using Proctor.Shared;

/// <summary>What the server made of one work snapshot upload.</summary>
public enum WorkSnapshotResult
{
    Accepted,
    TooLarge,
    Failed
}

/// <summary>
/// The agent's HTTPS client. Failures are mapped to the small outcome types the agent acts on,
/// it never lets a transport exception escape, because the monitored machine has no UI worth
/// showing one on.
/// </summary>
public sealed class ProctorClient(HttpClient http)
{
    public HttpClient Http { get; } = http; // The tool and journal downloads share this one handler, exposed for that wiring.

    /// <exception cref="HttpRequestException">
    /// Refusal, which differs from silence. 409 (already in) means a live candidate session
    /// exists elsewhere; 426 (agent outdated) means this build predates the Server's minimum. Both carry on the response and surface as
    /// <see cref="HttpRequestException.StatusCode"/>.
    /// </exception>
    public async Task<LoginResponse?> LoginAsync(LoginRequest request, CancellationToken ct)
    {
        // Login is the one call not wrapped in a catch: transport failures and cancellation reach
        // the caller, and only the statuses below become typed refusals.
        using var response = await Http.PostAsJsonAsync("/auth/login", request, ProctorJsonContext.Default.LoginRequest, ct);
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
        {
            throw new HttpRequestException("Too many sign-in attempts", null, response.StatusCode);
        }
        // These refusal statuses are thrown rather than returned as null, so the caller can tell a
        // refusal from a server that could not be reached.
        if (response.StatusCode is HttpStatusCode.Conflict or HttpStatusCode.PreconditionFailed or HttpStatusCode.Locked or HttpStatusCode.UpgradeRequired)
        {
            throw new HttpRequestException("Refused", null, response.StatusCode);
        }
        if (response.StatusCode == HttpStatusCode.BadRequest)
        {
            throw new HttpRequestException("Not a listed room", null, response.StatusCode);
        }
        if (response.StatusCode == HttpStatusCode.Forbidden)
        {
            throw new HttpRequestException("Needs an invigilator", null, response.StatusCode);
        }
        // Any other failure status returns null, the same answer as no usable reply.
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }
        return await response.Content.ReadFromJsonAsync<LoginResponse>(ProctorJsonContext.Default.LoginResponse, ct);
    }

    /// <summary>The labs to choose from, null when unreachable, which leaves a preset machine without its configured name.</summary>
    public async Task<IReadOnlyList<LabRoom>?> RoomsAsync(CancellationToken ct = default)
    {
        try
        {
            using var response = await Http.GetAsync("/auth/rooms", ct);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }
            return await response.Content.ReadFromJsonAsync<List<LabRoom>>(ProctorJsonContext.Default.ListLabRoom, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>The heartbeat reply, or null when the Server cannot be reached.</summary>
    public async Task<HeartbeatResponse?> HeartbeatAsync(HeartbeatRequest request, CancellationToken ct)
    {
        try
        {
            using var response = await Http.PostAsJsonAsync("/hb", request, ProctorJsonContext.Default.HeartbeatRequest, ct);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }
            return await response.Content.ReadFromJsonAsync<HeartbeatResponse>(ProctorJsonContext.Default.HeartbeatResponse, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException)
        {
            return null;
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>One evidence batch, its result: success, 409 ChainBroken, 401 Unauthorized, or a transient failure.</summary>
    public async Task<EvidenceOutcome> SendEvidenceAsync(EvidenceBatch batch, CancellationToken ct)
    {
        try
        {
            using var response = await Http.PostAsJsonAsync("/ev", batch, ProctorJsonContext.Default.EvidenceBatch, ct);
            // The Conflict and Unauthorized checks must come before the generic failure check, or
            // both would fall into Retry.
            if (response.StatusCode == HttpStatusCode.Conflict)
            {
                return new EvidenceOutcome(EvidenceResult.ChainBroken, null);
            }
            // 401 means the token is revoked or unknown, so it is not a blip and retrying is wrong.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                return new EvidenceOutcome(EvidenceResult.Unauthorized, null);
            }
            if (!response.IsSuccessStatusCode)
            {
                return new EvidenceOutcome(EvidenceResult.Retry, null);
            }
            // A body that deserializes to null still yields Accepted, with a null Ack.
            var ack = await response.Content.ReadFromJsonAsync<EvidenceAck>(ProctorJsonContext.Default.EvidenceAck, ct);
            return new EvidenceOutcome(EvidenceResult.Accepted, ack);
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException)
        {
            return new EvidenceOutcome(EvidenceResult.Retry, null);
        }
        catch (TaskCanceledException)
        {
            return new EvidenceOutcome(EvidenceResult.Retry, null);
        }
    }

    /// <summary>
    /// Downloads the session's most recent snapshot bundle to <paramref name="destination"/>,
    /// returning its server-computed sha256, or null when there is none. Streamed rather than
    /// buffered: a bundle can be hundreds of megabytes and the agent may be barely resourced.
    /// </summary>
    public async Task<string?> DownloadLatestWorkAsync(string sessionToken, string destination, CancellationToken ct)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "/work/latest");
            request.Headers.Add("X-Proctor-Session", sessionToken);
            // ResponseHeadersRead lets the hash header be checked before any of the body is read,
            // and keeps the body streamed rather than buffered.
            using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            // Without the hash header there is nothing to check the file against, so it is treated
            // as no snapshot and no file is created.
            if (response.StatusCode != HttpStatusCode.OK || !response.Headers.TryGetValues("X-Proctor-Sha256", out var hashes))
            {
                return null;
            }
            var hash = hashes.FirstOrDefault();
            if (string.IsNullOrEmpty(hash))
            {
                return null;
            }
            // File.Create truncates an existing file at destination; a failure mid-copy can leave
            // a partial file behind while returning null.
            await using var file = File.Create(destination);
            await response.Content.CopyToAsync(file, ct);
            return hash;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            return null;
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>
    /// Uploads one snapshot bundle. The file's size and hash ride the headers, the server
    /// recomputes the hash rather than trusting this one.
    /// </summary>
    public async Task<WorkSnapshotResult> UploadWorkAsync(string sessionToken, Stream content, long sizeBytes, string sha256, int fileCount, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(content);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "/work/snapshot") { Content = new StreamContent(content) };
            request.Headers.Add("X-Proctor-Session", sessionToken);
            request.Headers.Add("X-Proctor-Sha256", sha256);
            request.Headers.Add("X-Proctor-Files", fileCount.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // ContentLength is set from the caller's figure, so sizeBytes must match the stream's
            // remaining length or the request fails.
            request.Content.Headers.ContentLength = sizeBytes;
            request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/zip");
            using var response = await Http.SendAsync(request, ct);
            if (response.IsSuccessStatusCode)
            {
                return WorkSnapshotResult.Accepted;
            }
            // Only 413 is singled out, so the caller can tell a bundle that is too big from one
            // that may succeed on a later try.
            return response.StatusCode == HttpStatusCode.RequestEntityTooLarge ? WorkSnapshotResult.TooLarge : WorkSnapshotResult.Failed;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            return WorkSnapshotResult.Failed;
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return WorkSnapshotResult.Failed;
        }
    }

    /// <summary>The signed config at a revision, null when unreachable: new sites are simply not yet permitted.</summary>
    public async Task<SignedConfig?> FetchConfigAsync(Guid eventId, int rev, CancellationToken ct)
    {
        try
        {
            // The event and revision are path segments, so this is a request for one exact
            // revision rather than the latest.
            using var response = await Http.GetAsync($"/cfg/{eventId}/{rev}", ct);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }
            return await response.Content.ReadFromJsonAsync<SignedConfig>(ProctorJsonContext.Default.SignedConfig, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException)
        {
            return null;
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>The session's journal, null when it cannot be fetched.</summary>
    public async Task<JournalList?> GetJournalAsync(string sessionToken, CancellationToken ct)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "/journal");
            request.Headers.Add("X-Proctor-Session", sessionToken);
            using var response = await Http.SendAsync(request, ct);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                return null;
            }
            return await response.Content.ReadFromJsonAsync<JournalList>(ProctorJsonContext.Default.JournalList, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException)
        {
            return null;
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>Tells the Server the session is being restarted and by whom, false when it did not accept.</summary>
    public async Task<bool> RestartingAsync(string token, string by, CancellationToken ct)
    {
        try
        {
            using var response = await Http.PostAsJsonAsync("/session/restart", new RestartRequest(token, by), ProctorJsonContext.Default.RestartRequest, ct);
            return response.IsSuccessStatusCode;
        }
        catch (HttpRequestException)
        {
            return false;
        }
        catch (TaskCanceledException)
        {
            return false;
        }
    }
}
