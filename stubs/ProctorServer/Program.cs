// ProctorServer: a STAND-IN for the exam server, for running and trying the lab-exam agent
// (Proctor.Agent) on this machine. It is NOT the real exam server: no database, no staff
// sign-in, no hardening. Its data is plain JSON and folders beside it (data/), what it makes goes
// to run/ (git-ignored), and sessions live in memory. It speaks exactly the contract of
// Proctor.Shared: every JSON body through ProctorJsonContext.Default, evidence checked with
// EvidenceChain, configurations signed with Ed25519 (BouncyCastle) over ConfigSigner.Canonicalise.
//
// Run:  dotnet run --project stubs/ProctorServer -- [--port 5443]   (stubs/start.sh runs it with the agent)
// It listens on https://127.0.0.1:PORT only, with a self-signed certificate for 127.0.0.1 and
// localhost made at start and written to run/cert.pem. The configuration public key (the agent's
// --config-key) is written to run/config-key.txt. Each tool folder data/tools/<id>/ is zipped at
// start into run/bundle/<id>.zip, and the zip's name, SHA-256 and size go into the configuration.
// In data/config.json, "{home}" in a site URL stands for https://127.0.0.1:PORT, and a tool's
// chunk, sha256 and size are left empty there because they are filled in from those zips.
//
// Agent routes: GET /auth/rooms, POST /auth/login, POST /hb, POST /ev, GET /cfg/{eventId}/{rev},
// GET /journal, GET /journal/files/{name}, GET /bundle/{chunk}, POST /work/snapshot,
// GET /work/latest, POST /session/restart, and GET / (the exam home page).
//
// Operator routes (use -k, or --cacert stubs/ProctorServer/run/cert.pem):
//   list sessions (token, student, room, last heartbeat, restarts):
//     curl -sk https://127.0.0.1:5443/op/sessions
//   queue a command (any AgentCommandKind by name) for one session or all; each is sent once:
//     curl -sk -X POST 'https://127.0.0.1:5443/op/command?kind=Lock&session=all'
//     curl -sk -X POST 'https://127.0.0.1:5443/op/command?kind=EndSession&session=TOKEN&arg=time%20up'
//   publish a new configuration revision (Rev+1, signed; heartbeats then report it):
//     curl -sk -X POST https://127.0.0.1:5443/op/sites/cppref/enable      (enables it, clears UnlockAt)
//     curl -sk -X POST https://127.0.0.1:5443/op/sites/godbolt/disable
//     curl -sk -X POST https://127.0.0.1:5443/op/sites/cyberchef/drop
//     curl -sk -X POST https://127.0.0.1:5443/op/tools/lab-map/drop
//   the signed configuration in force:
//     curl -sk https://127.0.0.1:5443/op/config
//   the evidence rows received for a session (kind by name, payload as JSON):
//     curl -sk https://127.0.0.1:5443/op/evidence/TOKEN
//   a student's latest work snapshot and the files in it:
//     curl -sk https://127.0.0.1:5443/op/work/a1234567

using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Proctor.Shared;
using ProctorServer;

var port = 5443;
for (var i = 0; i < args.Length; i++)
{
    if (args[i] != "--port") continue;
    if (i + 1 >= args.Length || !int.TryParse(args[i + 1], out port) || port is < 1 or > 65535)
    {
        Console.Error.WriteLine("usage: ProctorServer [--port N]");
        return 2;
    }
}

var here = ProjectFolder();
var data = Path.Combine(here, "data");
var run = Path.Combine(here, "run");
var home = $"https://127.0.0.1:{port}";
Directory.CreateDirectory(run);

var exam = new Exam(data, run, home);
var certificate = MakeCertificate(Path.Combine(run, "cert.pem"));

var builder = WebApplication.CreateBuilder();
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel =>
{
    // Snapshots are checked against their own cap below; this only keeps Kestrel from refusing first.
    kestrel.Limits.MaxRequestBodySize = Exam.SnapshotCap + (4 << 20);
    kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate));
});
var app = builder.Build();
var log = app.Logger;

// ---- The agent's calls (Proctor.Agent/src/Net/ProctorClient.cs) ----

app.MapGet("/auth/rooms", () => Results.Json(exam.Rooms, ProctorJsonContext.Default.ListLabRoom));

app.MapPost("/auth/login", async (HttpRequest req) =>
{
    if (await Read(req, ProctorJsonContext.Default.LoginRequest) is not { } login) return Results.BadRequest();
    if (!exam.Rooms.Any(r => r.Campus == login.Campus && r.Room == login.Room))
    {
        log.LogInformation("Login refused: {Campus} / {Room} is not a listed room", login.Campus, login.Room);
        return Results.BadRequest();
    }
    if (exam.SignIn(login) is not { } reply)
    {
        log.LogInformation("Login refused: wrong student id or password for {User}", login.Username);
        return Results.Unauthorized();
    }
    log.LogInformation("Signed in {User} at {Campus} {Room}: session {Token}", login.Username, login.Campus, login.Room, reply.SessionToken);
    return Results.Json(reply, ProctorJsonContext.Default.LoginResponse);
});

app.MapPost("/hb", async (HttpRequest req) =>
{
    if (await Read(req, ProctorJsonContext.Default.HeartbeatRequest) is not { } beat) return Results.BadRequest();
    return exam.Heartbeat(beat) is { } reply
        ? Results.Json(reply, ProctorJsonContext.Default.HeartbeatResponse)
        : Results.Unauthorized();
});

app.MapPost("/ev", async (HttpRequest req) =>
{
    if (await Read(req, ProctorJsonContext.Default.EvidenceBatch) is not { } batch) return Results.BadRequest();
    var (status, ack) = exam.AcceptEvidence(batch);
    if (status == StatusCodes.Status409Conflict) log.LogWarning("Evidence chain broken in a batch from {Token}; nothing accepted", batch.SessionToken);
    return ack is null ? Results.StatusCode(status) : Results.Json(ack, ProctorJsonContext.Default.EvidenceAck);
});

app.MapGet("/cfg/{eventId}/{rev}", (string eventId, string rev) =>
    Guid.TryParse(eventId, out var id) && int.TryParse(rev, out var number) && exam.Revision(id, number) is { } signed
        ? Results.Json(signed, ProctorJsonContext.Default.SignedConfig)
        : Results.NotFound());

app.MapGet("/journal", (HttpRequest req) =>
    exam.SessionOf(req) is null
        ? Results.Unauthorized()
        : Results.Json(new JournalList(true, exam.JournalFiles()), ProctorJsonContext.Default.JournalList));

app.MapGet("/journal/files/{name}", (string name) => FileIn(Path.Combine(data, "journal"), name, "application/octet-stream"));

app.MapGet("/bundle/{name}", (string name) => FileIn(Path.Combine(run, "bundle"), name, "application/zip"));

app.MapPost("/work/snapshot", async (HttpRequest req) =>
{
    if (exam.SessionOf(req) is not { } session) return Results.Unauthorized();
    var status = await exam.StoreSnapshotAsync(session, req);
    log.LogInformation("Work snapshot from {Student}: {Status}", session.StudentId, status);
    return Results.StatusCode(status);
});

app.MapGet("/work/latest", (HttpRequest req, HttpResponse res) =>
{
    if (exam.SessionOf(req) is not { } session) return Results.Unauthorized();
    if (exam.LatestSnapshot(session.StudentId) is not { } bytes) return Results.NotFound();
    res.Headers["X-Proctor-Sha256"] = Convert.ToHexStringLower(SHA256.HashData(bytes));
    return Results.Bytes(bytes, "application/zip");
});

app.MapPost("/session/restart", async (HttpRequest req) =>
{
    if (await Read(req, ProctorJsonContext.Default.RestartRequest) is not { } restart) return Results.BadRequest();
    if (!exam.NoteRestart(restart)) return Results.Unauthorized();
    log.LogInformation("Session {Token} is restarting, asked by {By}", restart.SessionToken, restart.By);
    return Results.Ok();
});

// The home site: the agent's workbench opens the server's own address.
app.MapGet("/", (HttpRequest req) => Results.Content(exam.HomePage(req.Cookies["proctor_sid"]), "text/html; charset=utf-8"));

// ---- The operator's side, for curl (see the top of this file) ----

app.MapGet("/op/sessions", () => Results.Json(exam.SessionsForOperator()));

app.MapPost("/op/command", (string kind, string session, string? arg) =>
{
    if (int.TryParse(kind, out _) || !Enum.TryParse<AgentCommandKind>(kind, ignoreCase: true, out var parsed) || !Enum.IsDefined(parsed))
        return Results.BadRequest(new { error = "kind must be one of: " + string.Join(", ", Enum.GetNames<AgentCommandKind>()) });
    var queued = exam.Queue(new AgentCommand(parsed, arg), session);
    if (queued.Count == 0) return Results.NotFound(new { error = "no session matched " + session });
    log.LogInformation("Queued {Kind} ({Arg}) for {Sessions}", parsed, arg, string.Join(", ", queued));
    return Results.Json(new { kind = parsed.ToString(), argument = arg, sessions = queued });
});

app.MapPost("/op/sites/{id}/enable", (string id) => Published(exam.EditSite(id, s => s with { Enabled = true, UnlockAt = null })));
app.MapPost("/op/sites/{id}/disable", (string id) => Published(exam.EditSite(id, s => s with { Enabled = false })));
app.MapPost("/op/sites/{id}/drop", (string id) => Published(exam.EditSite(id, _ => null)));
app.MapPost("/op/tools/{id}/drop", (string id) => Published(exam.DropTool(id)));

app.MapGet("/op/config", () => Results.Json(exam.Current, ProctorJsonContext.Default.SignedConfig));

app.MapGet("/op/evidence/{token}", (string token) =>
    exam.EvidenceFor(token) is { } rows ? Results.Json(rows) : Results.NotFound());

app.MapGet("/op/work/{student}", (string student) =>
    exam.WorkFor(student) is { } work ? Results.Json(work) : Results.NotFound());

log.LogInformation("Stand-in exam server on {Home}/ (event {Event}, revision {Rev}); certificate in {Cert}",
    home, exam.EventId, exam.Current.Document.Rev, Path.Combine(run, "cert.pem"));
app.Run();
return 0;

IResult Published(SignedConfig? signed)
{
    if (signed is null) return Results.NotFound();
    log.LogInformation("Published configuration revision {Rev}", signed.Document.Rev);
    return Results.Json(signed, ProctorJsonContext.Default.SignedConfig);
}

// A file directly inside folder, by its plain name only.
static IResult FileIn(string folder, string name, string contentType)
{
    var path = Path.Combine(folder, name);
    return name == Path.GetFileName(name) && !name.StartsWith('.') && File.Exists(path)
        ? Results.File(path, contentType)
        : Results.NotFound();
}

// A contract body, or null when it is missing or not JSON of that type (answered 400).
static async Task<T?> Read<T>(HttpRequest req, JsonTypeInfo<T> type) where T : class
{
    try
    {
        return await req.ReadFromJsonAsync(type);
    }
    catch (Exception e) when (e is JsonException or InvalidOperationException or BadHttpRequestException)
    {
        return null;
    }
}

// The folder holding ProctorServer.csproj, found from the built binary, so data/ and run/ sit
// beside the sources whatever the working directory.
static string ProjectFolder()
{
    for (var dir = AppContext.BaseDirectory; dir is not null; dir = Path.GetDirectoryName(dir))
    {
        if (File.Exists(Path.Combine(dir, "ProctorServer.csproj"))) return dir;
    }
    throw new DirectoryNotFoundException("ProctorServer.csproj not found above " + AppContext.BaseDirectory);
}

// A self-signed certificate for 127.0.0.1 and localhost, new at every start; its PEM is what a
// client is told to trust (the start script hands it to the agent through SSL_CERT_FILE).
static X509Certificate2 MakeCertificate(string pemPath)
{
    using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    var request = new CertificateRequest("CN=Proctor stand-in exam server", key, HashAlgorithmName.SHA256);
    var names = new SubjectAlternativeNameBuilder();
    names.AddIpAddress(IPAddress.Loopback);
    names.AddDnsName("localhost");
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
    using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(30));
    File.WriteAllText(pemPath, made.ExportCertificatePem() + "\n");
    // Loaded back from PKCS#12 so the private key is one Kestrel can use on every platform.
    return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pkcs12), null);
}
