using System.Net;
using System.Text.Json.Serialization.Metadata;
using Avalonia;
using Avalonia.Headless;
using Microsoft.Extensions.Logging.Abstractions;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Proctor.Agent.Net;
using Proctor.Agent.Platform;
using Proctor.Shared;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(Proctor.Agent.Tests.TestKit))]

namespace Proctor.Agent.Tests;

/// <summary>What the tests share: the headless app, a server of the test's own, a session joined as App joins it.</summary>
public static class TestKit
{
    public const string Server = "https://proctor.test/";

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<Ui.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public static string TempFolder() => Directory.CreateTempSubdirectory("proctor-test-").FullName;

    public static HttpResponseMessage Json<T>(T value, JsonTypeInfo<T> type, HttpStatusCode status = HttpStatusCode.OK)
        => new(status) { Content = System.Net.Http.Json.JsonContent.Create(value, type) };

    public static ProctorClient Client(HttpMessageHandler handler)
        => new(new HttpClient(handler) { BaseAddress = new Uri(Server) });

    /// <summary>A session as App opens it after sign-in, on the platform this machine resolves to.</summary>
    public static AgentSession Session(HttpMessageHandler handler, string volume, string configKey = "", int configRev = 0, Guid eventId = default)
        => new(Client(handler),
            new AgentOptions(Server, configKey, Server + "bundle/", volume),
            PlatformServices.Resolve(NullLoggerFactory.Instance),
            NullLoggerFactory.Instance,
            new LoginResponse("token-1", configRev, DateTimeOffset.UtcNow.AddHours(2), "Sam Rivera", eventId),
            "a1234567",
            new LabRoom("Mawson Lakes", "B2.14"));

    /// <summary>A fresh Ed25519 pair: the public half as the agent's key, and a signer for documents.</summary>
    public static (string PublicKey, Func<ConfigDocument, SignedConfig> Sign) SigningKey()
    {
        var generator = new Ed25519KeyPairGenerator();
        generator.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var pair = generator.GenerateKeyPair();
        var publicKey = Convert.ToBase64String(((Ed25519PublicKeyParameters)pair.Public).GetEncoded());
        return (publicKey, document =>
        {
            var signer = new Ed25519Signer();
            signer.Init(true, pair.Private);
            var data = ConfigSigner.Canonicalise(document);
            signer.BlockUpdate(data, 0, data.Length);
            return new SignedConfig(document, Convert.ToBase64String(signer.GenerateSignature()));
        });
    }
}

/// <summary>One request as the test's own server received it.</summary>
public sealed record Received(HttpRequestMessage Request, byte[] Bytes)
{
    public string Path => Request.RequestUri!.AbsolutePath;

    public string Text => System.Text.Encoding.UTF8.GetString(Bytes);

    public string? Header(string name) => Request.Headers.TryGetValues(name, out var values) ? values.First() : null;
}

/// <summary>The test's own server: every request is answered by the test and kept for it to read.</summary>
public sealed class Handler(Func<Received, HttpResponseMessage> answer) : HttpMessageHandler
{
    private readonly List<Received> _seen = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var received = new Received(request, request.Content is null ? [] : await request.Content.ReadAsByteArrayAsync(ct));
        lock (_seen) _seen.Add(received);
        return answer(received);
    }

    public IReadOnlyList<Received> To(string path)
    {
        lock (_seen) return _seen.Where(r => r.Path == path).ToList();
    }

    /// <summary>Every evidence row the agent sent, with its payload's "event" (or "reason") field.</summary>
    public IReadOnlyList<(EvidenceRow Row, string Event)> Evidence()
        => To("/ev")
            .SelectMany(r => System.Text.Json.JsonSerializer.Deserialize(r.Text, ProctorJsonContext.Default.EvidenceBatch)!.Rows)
            .Select(row =>
            {
                using var payload = System.Text.Json.JsonDocument.Parse(row.PayloadJson);
                var root = payload.RootElement;
                var name = root.TryGetProperty("event", out var e) ? e.GetString()
                    : root.TryGetProperty("reason", out var reason) ? reason.GetString() : "";
                return (row, name ?? "");
            })
            .ToList();
}
