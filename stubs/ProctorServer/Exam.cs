// Part of the stand-in exam server (see Program.cs): not the real server. Everything the stand-in
// knows: read from data/ at start, kept in memory under one lock, and written to run/.

using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Proctor.Shared;

namespace ProctorServer;

public sealed class Exam
{
    /// <summary>Largest work snapshot kept: 60 MiB.</summary>
    public const long SnapshotCap = 60L << 20;

    private static readonly JsonSerializerOptions Plain = new(JsonSerializerDefaults.Web);

    private readonly Lock _gate = new();
    private readonly string _data, _run, _home;
    private readonly Ed25519PrivateKeyParameters _key;
    private readonly List<Account> _accounts;
    private readonly int _sessionMinutes;
    private readonly Dictionary<string, Session> _sessions = new(StringComparer.Ordinal);
    private readonly Dictionary<int, SignedConfig> _revisions = [];
    private readonly Dictionary<string, Snapshot> _snapshots = new(StringComparer.Ordinal);
    private SignedConfig _current;

    public Exam(string data, string run, string home)
    {
        _data = data;
        _run = run;
        _home = home;

        Rooms = JsonSerializer.Deserialize(File.ReadAllText(DataFile("rooms.json")), ProctorJsonContext.Default.ListLabRoom) ?? [];
        foreach (var room in Rooms.Where(r => !LabCampuses.All.Contains(r.Campus)))
            throw new InvalidDataException($"rooms.json: \"{room.Campus}\" is not one of LabCampuses.All");
        _accounts = JsonSerializer.Deserialize<List<Account>>(File.ReadAllText(DataFile("accounts.json")), Plain) ?? [];
        _sessionMinutes = JsonSerializer.Deserialize<SessionLength>(File.ReadAllText(DataFile("session.json")), Plain)!.SessionMinutes;

        var keys = JsonSerializer.Deserialize<SigningKey>(File.ReadAllText(DataFile("signing-key.json")), Plain)!;
        _key = new Ed25519PrivateKeyParameters(Convert.FromBase64String(keys.PrivateKey));
        PublicKey = Convert.ToBase64String(_key.GeneratePublicKey().GetEncoded());
        if (PublicKey != keys.PublicKey)
            throw new InvalidDataException("signing-key.json: publicKey is not the public half of privateKey");
        File.WriteAllText(Path.Combine(run, "config-key.txt"), PublicKey + "\n");

        // Revision 1 (or whatever data/config.json says) with the real home address and the tool zips.
        var seed = JsonSerializer.Deserialize(File.ReadAllText(DataFile("config.json")), ProctorJsonContext.Default.ConfigDocument)!;
        EventId = seed.EventId;
        var bundle = Path.Combine(run, "bundle");
        if (Directory.Exists(bundle)) Directory.Delete(bundle, recursive: true);
        Directory.CreateDirectory(bundle);
        _current = Publish(seed with
        {
            Sites = seed.Sites.Select(s => s with { Url = s.Url.Replace("{home}", home) }).ToList(),
            Tools = seed.Tools.Select(t => Zip(t, bundle)).ToList(),
        });
    }

    public List<LabRoom> Rooms { get; }

    public Guid EventId { get; }

    /// <summary>Base64 Ed25519 public key: the agent's --config-key.</summary>
    public string PublicKey { get; }

    public SignedConfig Current
    {
        get { lock (_gate) return _current; }
    }

    // ---- Sessions ----

    /// <summary>A new session, or null for a wrong student id or password.</summary>
    public LoginResponse? SignIn(LoginRequest login)
    {
        var account = _accounts.FirstOrDefault(a =>
            string.Equals(a.StudentId, login.Username?.Trim(), StringComparison.OrdinalIgnoreCase) && a.Password == login.Password);
        if (account is null) return null;
        var now = DateTimeOffset.UtcNow;
        var session = new Session
        {
            Token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24)),
            StudentId = account.StudentId,
            DisplayName = account.DisplayName,
            Campus = login.Campus,
            Room = login.Room,
            StartedAt = now,
            EffectiveEnd = now.AddMinutes(_sessionMinutes),
        };
        lock (_gate)
        {
            _sessions[session.Token] = session;
            return new LoginResponse(session.Token, _current.Document.Rev, session.EffectiveEnd, session.DisplayName, EventId);
        }
    }

    public Session? SessionOf(HttpRequest req)
    {
        var token = req.Headers["X-Proctor-Session"].ToString();
        lock (_gate) return _sessions.GetValueOrDefault(token);
    }

    /// <summary>The reply to a heartbeat, with the session's queued commands (each sent once); null for an unknown token.</summary>
    public HeartbeatResponse? Heartbeat(HeartbeatRequest beat)
    {
        lock (_gate)
        {
            if (beat.SessionToken is null || !_sessions.TryGetValue(beat.SessionToken, out var s)) return null;
            var now = DateTimeOffset.UtcNow;
            s.LastBeat = new Beat(now, beat.IntegrityDigest, beat.ConfigRev, beat.AgentVersion);
            var commands = s.Commands.ToList();
            s.Commands.Clear();
            var left = Math.Max(0L, (long)Math.Floor((s.EffectiveEnd - now).TotalSeconds));
            return new HeartbeatResponse(SessionState.Secure, _current.Document.Rev, s.EffectiveEnd, left, commands);
        }
    }

    public bool NoteRestart(RestartRequest restart)
    {
        lock (_gate)
        {
            if (restart.SessionToken is null || !_sessions.TryGetValue(restart.SessionToken, out var s)) return false;
            s.Restarts.Add($"{DateTimeOffset.UtcNow:O} by {restart.By}");
            return true;
        }
    }

    /// <summary>Queues a command for the session with that token, or for every session with "all"; the tokens it went to.</summary>
    public List<string> Queue(AgentCommand command, string target)
    {
        lock (_gate)
        {
            var chosen = _sessions.Values.Where(s => target == "all" || s.Token == target).ToList();
            foreach (var s in chosen) s.Commands.Enqueue(command);
            return chosen.Select(s => s.Token).ToList();
        }
    }

    // ---- Evidence ----

    /// <summary>
    /// Rows already held (by ChainHash) are skipped; every new row must chain from the last
    /// accepted hash and carry EvidenceChain's hash of itself. One broken row refuses the batch
    /// whole (409); otherwise the new rows are appended to run/evidence/TOKEN.jsonl.
    /// </summary>
    public (int Status, EvidenceAck? Ack) AcceptEvidence(EvidenceBatch batch)
    {
        lock (_gate)
        {
            if (batch.SessionToken is null || !_sessions.TryGetValue(batch.SessionToken, out var s)) return (StatusCodes.Status401Unauthorized, null);
            var head = s.Head;
            List<EvidenceRow> fresh = [];
            HashSet<string> inBatch = new(StringComparer.Ordinal);
            foreach (var row in batch.Rows ?? [])
            {
                if (row is null) return (StatusCodes.Status400BadRequest, null);
                if (row.ChainHash is not null && (s.Held.Contains(row.ChainHash) || inBatch.Contains(row.ChainHash))) continue;
                if (row.PrevHash != head || row.PayloadJson is null
                    || row.ChainHash != EvidenceChain.ComputeHash(row.At, row.Kind, row.PayloadJson, row.PrevHash))
                {
                    return (StatusCodes.Status409Conflict, null);
                }
                fresh.Add(row);
                inBatch.Add(row.ChainHash);
                head = row.ChainHash;
            }
            if (fresh.Count > 0)
            {
                Directory.CreateDirectory(Path.Combine(_run, "evidence"));
                File.AppendAllLines(EvidencePath(s.Token), fresh.Select(r => JsonSerializer.Serialize(r, ProctorJsonContext.Default.EvidenceRow)));
                s.Held.UnionWith(inBatch);
                s.Head = head;
            }
            return (StatusCodes.Status200OK, new EvidenceAck(head, fresh.Count));
        }
    }

    /// <summary>The rows received for a session, kind by name and payload as JSON; null when there is no such session.</summary>
    public List<object>? EvidenceFor(string token)
    {
        // Any hex token with a file is read, so rows from before a server restart can still be looked at.
        if (token.Length == 0 || !token.All(char.IsAsciiHexDigitLower)) return null;
        lock (_gate)
        {
            var path = EvidencePath(token);
            if (!File.Exists(path)) return _sessions.ContainsKey(token) ? [] : null;
            return File.ReadLines(path)
                .Select(line => JsonSerializer.Deserialize(line, ProctorJsonContext.Default.EvidenceRow)!)
                .Select(r => (object)new { at = r.At, kind = r.Kind.ToString(), payload = Payload(r.PayloadJson), chainHash = r.ChainHash })
                .ToList();
        }
    }

    // ---- Configuration ----

    public SignedConfig? Revision(Guid eventId, int rev)
    {
        lock (_gate) return eventId == EventId ? _revisions.GetValueOrDefault(rev) : null;
    }

    /// <summary>Publishes Rev+1 with the site changed by edit (null drops it); null when there is no such site.</summary>
    public SignedConfig? EditSite(string id, Func<SiteEntry, SiteEntry?> edit)
    {
        lock (_gate)
        {
            var doc = _current.Document;
            if (!doc.Sites.Any(s => s.Id == id)) return null;
            var sites = doc.Sites.Select(s => s.Id == id ? edit(s) : s).OfType<SiteEntry>().ToList();
            var order = sites.Any(s => s.Id == id) ? doc.Order : doc.Order?.Where(k => k != PanelOrder.SiteKey(id)).ToList();
            return _current = Publish(doc with { Rev = doc.Rev + 1, Sites = sites, Order = order });
        }
    }

    /// <summary>Publishes Rev+1 without the tool; null when there is no such tool.</summary>
    public SignedConfig? DropTool(string id)
    {
        lock (_gate)
        {
            var doc = _current.Document;
            if (!doc.Tools.Any(t => t.Id == id)) return null;
            var tools = doc.Tools.Where(t => t.Id != id).ToList();
            var order = doc.Order?.Where(k => k != PanelOrder.ToolKey(id)).ToList();
            return _current = Publish(doc with { Rev = doc.Rev + 1, Tools = tools, Order = order });
        }
    }

    // Signs over exactly the bytes the agent verifies, and keeps every revision.
    private SignedConfig Publish(ConfigDocument doc)
    {
        var bytes = ConfigSigner.Canonicalise(doc);
        var signer = new Ed25519Signer();
        signer.Init(forSigning: true, _key);
        signer.BlockUpdate(bytes, 0, bytes.Length);
        var signed = new SignedConfig(doc, Convert.ToBase64String(signer.GenerateSignature()));
        if (!ConfigSigner.Verify(doc, signed.Signature, PublicKey))
            throw new InvalidOperationException($"revision {doc.Rev} does not verify with its own key");
        _revisions[doc.Rev] = signed;
        return signed;
    }

    // data/tools/ID/ zipped to run/bundle/ID.zip; the entry takes the zip's name, SHA-256 and size.
    private ToolEntry Zip(ToolEntry tool, string bundle)
    {
        var folder = Path.Combine(_data, "tools", tool.Id);
        if (!File.Exists(Path.Combine(folder, tool.Exec)))
            throw new InvalidDataException($"config.json: tool {tool.Id} runs {tool.Exec}, which is not in data/tools/{tool.Id}/");
        var chunk = tool.Id + ".zip";
        var zip = Path.Combine(bundle, chunk);
        ZipFile.CreateFromDirectory(folder, zip, CompressionLevel.Optimal, includeBaseDirectory: false);
        var bytes = File.ReadAllBytes(zip);
        return tool with { Chunk = chunk, Sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)), Size = bytes.Length };
    }

    // ---- Journal ----

    public List<JournalFileLink> JournalFiles() =>
        Directory.EnumerateFiles(Path.Combine(_data, "journal"))
            .Where(f => !Path.GetFileName(f).StartsWith('.'))
            .Order(StringComparer.Ordinal)
            .Select(f =>
            {
                var bytes = File.ReadAllBytes(f);
                var name = Path.GetFileName(f);
                return new JournalFileLink(name, $"{_home}/journal/files/{Uri.EscapeDataString(name)}",
                    Convert.ToHexStringLower(SHA256.HashData(bytes)), bytes.Length);
            })
            .ToList();

    // ---- Work snapshots, kept per student ----

    /// <summary>Stores the body as the student's latest snapshot: 200, 400 when it does not hash to X-Proctor-Sha256, 413 past the cap.</summary>
    public async Task<int> StoreSnapshotAsync(Session session, HttpRequest req)
    {
        if (req.ContentLength > SnapshotCap) return StatusCodes.Status413PayloadTooLarge;
        var folder = Path.Combine(_run, "work");
        Directory.CreateDirectory(folder);
        var partial = Path.Combine(folder, $".{Guid.NewGuid():N}.partial");
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long size = 0;
        try
        {
            await using (var file = File.Create(partial))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await req.Body.ReadAsync(buffer)) > 0)
                {
                    size += read;
                    if (size > SnapshotCap) return StatusCodes.Status413PayloadTooLarge;
                    hash.AppendData(buffer, 0, read);
                    await file.WriteAsync(buffer.AsMemory(0, read));
                }
            }
            var sha = Convert.ToHexStringLower(hash.GetHashAndReset());
            if (!string.Equals(sha, req.Headers["X-Proctor-Sha256"].ToString().Trim(), StringComparison.OrdinalIgnoreCase))
                return StatusCodes.Status400BadRequest;
            int.TryParse(req.Headers["X-Proctor-Files"].ToString(), out var files);
            lock (_gate)
            {
                File.Move(partial, SnapshotPath(session.StudentId), overwrite: true);
                _snapshots[session.StudentId] = new Snapshot(DateTimeOffset.UtcNow, sha, size, files, session.Token);
            }
            return StatusCodes.Status200OK;
        }
        finally
        {
            File.Delete(partial);
        }
    }

    public byte[]? LatestSnapshot(string studentId)
    {
        lock (_gate)
        {
            var path = SnapshotPath(studentId);
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }
    }

    /// <summary>The student's latest snapshot and the files in it; null when there is none.</summary>
    public object? WorkFor(string student)
    {
        var account = _accounts.FirstOrDefault(a => string.Equals(a.StudentId, student, StringComparison.OrdinalIgnoreCase));
        if (account is null || LatestSnapshot(account.StudentId) is not { } bytes) return null;
        Snapshot? meta;
        lock (_gate) meta = _snapshots.GetValueOrDefault(account.StudentId);
        object files;
        try
        {
            using var zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
            files = zip.Entries.Select(e => new { name = e.FullName, size = e.Length, modified = e.LastWriteTime }).ToList();
        }
        catch (InvalidDataException e)
        {
            files = "not a readable zip: " + e.Message;
        }
        return new
        {
            student = account.StudentId,
            receivedAt = meta?.At,
            fromSession = meta?.Token,
            sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)),
            size = bytes.Length,
            filesClaimed = meta?.Files,
            files,
        };
    }

    // ---- Operator views and the home page ----

    public object SessionsForOperator()
    {
        lock (_gate)
        {
            return _sessions.Values.OrderBy(s => s.StartedAt).Select(s => new
            {
                token = s.Token,
                student = s.StudentId,
                displayName = s.DisplayName,
                campus = s.Campus,
                room = s.Room,
                startedAt = s.StartedAt,
                effectiveEnd = s.EffectiveEnd,
                lastHeartbeat = s.LastBeat,
                queuedCommands = s.Commands.Select(c => c.Kind.ToString()).ToList(),
                evidenceRows = s.Held.Count,
                evidenceHead = s.Head,
                restarts = s.Restarts.ToList(),
            }).ToList();
        }
    }

    public string HomePage(string? token)
    {
        static string H(string? text) => WebUtility.HtmlEncode(text ?? "");
        lock (_gate)
        {
            var doc = _current.Document;
            var page = new StringBuilder("<!DOCTYPE html><html lang=\"en\"><head><meta charset=\"utf-8\"><title>Exam home</title></head><body>");
            page.Append("<h1>Exam home</h1><p>Served by the stand-in exam server (stubs/ProctorServer) for trying the agent; not the real exam server.</p>");
            if (token is not null && _sessions.TryGetValue(token, out var s))
            {
                var left = Math.Max(0, (int)(s.EffectiveEnd - DateTimeOffset.UtcNow).TotalMinutes);
                page.Append($"<p>Signed in: {H(s.DisplayName)} ({H(s.StudentId)}), {H(s.Campus)} room {H(s.Room)}. {left} minutes left.</p>");
            }
            page.Append($"<p>Configuration revision {doc.Rev}:</p><ul>");
            foreach (var site in doc.Sites)
            {
                page.Append(site.Enabled
                    ? $"<li><a href=\"{H(site.Url)}\">{H(site.Label)}</a></li>"
                    : $"<li>{H(site.Label)}: locked{(site.UnlockAt is { } at ? " until " + at.ToString("u") : "")}</li>");
            }
            page.Append("</ul></body></html>");
            return page.ToString();
        }
    }

    private static object Payload(string json)
    {
        try
        {
            return JsonDocument.Parse(json).RootElement.Clone();
        }
        catch (JsonException)
        {
            return json;
        }
    }

    private string DataFile(string name) => Path.Combine(_data, name);

    private string EvidencePath(string token) => Path.Combine(_run, "evidence", token + ".jsonl");

    private string SnapshotPath(string studentId) => Path.Combine(_run, "work", studentId + ".zip");
}

/// <summary>One signed-in agent.</summary>
public sealed class Session
{
    public required string Token { get; init; }
    public required string StudentId { get; init; }
    public required string DisplayName { get; init; }
    public required string Campus { get; init; }
    public required string Room { get; init; }
    public DateTimeOffset StartedAt { get; init; }
    public DateTimeOffset EffectiveEnd { get; init; }
    public Queue<AgentCommand> Commands { get; } = new();
    public Beat? LastBeat { get; set; }
    public string Head { get; set; } = new('0', 64);
    public HashSet<string> Held { get; } = new(StringComparer.Ordinal);
    public List<string> Restarts { get; } = [];
}

/// <summary>The last heartbeat of a session, for the operator.</summary>
public sealed record Beat(DateTimeOffset At, string IntegrityDigest, int ConfigRev, string AgentVersion);

public sealed record Snapshot(DateTimeOffset At, string Sha256, long Size, int Files, string Token);

// The stand-in's own data files (data/accounts.json, session.json, signing-key.json).
public sealed record Account(string StudentId, string Password, string DisplayName);

public sealed record SessionLength(int SessionMinutes);

public sealed record SigningKey(string PrivateKey, string PublicKey);
