/*
 * Exercises the agent's browsing filter in two ways. The first two tests start a real proxy,
 * either alone or inside a test session, and send raw CONNECT heads to it over loopback through
 * Connect. The rest call the static parsing and allow-list helpers with small configs built in
 * place. Each refusal is checked twice: by the HTTP status the proxy answers, and by what it
 * reports, which is a callback list here and a Network evidence row in the session test.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Proctor.Agent.Core;
using Proctor.Agent.Platform;
using Proctor.Shared;
using Xunit;

namespace Proctor.Agent.Tests;

/// <summary>The browsing filter and the rules that say which addresses a page may reach.</summary>
public class FilterTests
{
    /// <summary>
    /// Ends the head with the blank line the proxy waits for, then reads once, up to 256 bytes and
    /// for at most 10 seconds, so a silent proxy fails the test instead of hanging it. The caller
    /// gets the stream back to use as a tunnel, and the caller owns the client.
    /// </summary>
    private static async Task<(string Reply, NetworkStream Stream, TcpClient Client)> Connect(int proxyPort, string request)
    {
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, proxyPort);
        var stream = client.GetStream();
        await stream.WriteAsync(Encoding.ASCII.GetBytes(request + "\r\n\r\n"));
        var buffer = new byte[256];
        var read = await stream.ReadAsync(buffer).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        return (Encoding.ASCII.GetString(buffer, 0, read), stream, client);
    }

    [Fact]
    public async Task The_filter_tunnels_an_allowed_host_and_refuses_and_reports_the_rest()
    {
        // Port 0 lets the system pick a free port. The echo task below accepts one connection and
        // returns exactly four bytes, so only the one allowed tunnel can ever reach it.
        var upstream = new TcpListener(IPAddress.Loopback, 0);
        upstream.Start();
        var port = ((IPEndPoint)upstream.LocalEndpoint).Port;
        _ = Task.Run(async () =>
        {
            using var peer = await upstream.AcceptTcpClientAsync();
            var buffer = new byte[4];
            var stream = peer.GetStream();
            await stream.ReadExactlyAsync(buffer);
            await stream.WriteAsync(buffer);
        });
        var refused = new List<(string, int)>();
        // Only lower-case localhost passes the host rule, yet the request below says LOCALHOST, so
        // the tunnel opening depends on the proxy lowering the host before asking.
        await using var proxy = new HostFilterProxy(h => h == "localhost", (h, p) => refused.Add((h, p)), NullLogger.Instance, port);
        proxy.Start();

        var (reply, tunnel, client) = await Connect(proxy.Port, $"CONNECT LOCALHOST:{port} HTTP/1.1\r\nHost: localhost");
        using (client)
        {
            Assert.StartsWith("HTTP/1.1 200", reply, StringComparison.Ordinal);
            await tunnel.WriteAsync("ping"u8.ToArray());
            var echo = new byte[4];
            await tunnel.ReadExactlyAsync(echo);
            Assert.Equal("ping", Encoding.ASCII.GetString(echo));
        }

        Assert.StartsWith("HTTP/1.1 403", (await Connect(proxy.Port, $"CONNECT evil.test:{port} HTTP/1.1")).Reply, StringComparison.Ordinal);
        // The host passes here, so this 403 can only come from port 8443 differing from the port
        // the proxy was built with.
        Assert.StartsWith("HTTP/1.1 403", (await Connect(proxy.Port, "CONNECT localhost:8443 HTTP/1.1")).Reply, StringComparison.Ordinal);
        // A plain GET gets 405, and the next line shows it is not reported as a refusal.
        Assert.StartsWith("HTTP/1.1 405", (await Connect(proxy.Port, "GET http://localhost/ HTTP/1.1")).Reply, StringComparison.Ordinal);
        Assert.Equal([("evil.test", port), ("localhost", 8443)], refused);
    }

    [Fact]
    public async Task The_sessions_filter_admits_the_configured_hosts_and_records_each_refused_host_once()
    {
        // The fake server answers only /ev, acknowledging the last row's chain hash and the row
        // count, so every batch the session sends counts as accepted.
        var handler = new Handler(r =>
        {
            if (r.Path != "/ev") return new HttpResponseMessage(HttpStatusCode.NotFound);
            var batch = System.Text.Json.JsonSerializer.Deserialize(r.Text, ProctorJsonContext.Default.EvidenceBatch)!;
            return TestKit.Json(new EvidenceAck(batch.Rows[^1].ChainHash, batch.Rows.Count), ProctorJsonContext.Default.EvidenceAck);
        });
        await using (var session = TestKit.Session(handler, TestKit.TempFolder()))
        {
            for (var i = 0; i < 2; i++)
                Assert.StartsWith("HTTP/1.1 403", (await Connect(session.BrowsingProxyPort, "CONNECT chatgpt.com:443 HTTP/1.1")).Reply, StringComparison.Ordinal);
        }
        var refused = Assert.Single(handler.Evidence(), e => e.Row.Kind == EvidenceKind.Network);
        Assert.Contains("\"host\":\"chatgpt.com\"", refused.Row.PayloadJson, StringComparison.Ordinal);
    }

    [Fact]
    public void Only_a_strict_CONNECT_line_is_understood()
    {
        Assert.Equal(("example.com", 443), HostFilterProxy.ParseConnect("CONNECT Example.com:443 HTTP/1.1\r\n\r\n"));
        Assert.Equal(("::1", 443), HostFilterProxy.ParseConnect("CONNECT [::1]:443 HTTP/1.0"));
        // These are rejected in turn: no port, an empty host, port 0, a port above 65535, a
        // doubled space, a lower-case method and an HTTP/2 version.
        foreach (var head in new[] { "CONNECT example.com HTTP/1.1", "CONNECT :443 HTTP/1.1", "CONNECT a:0 HTTP/1.1", "CONNECT a:70000 HTTP/1.1",
                                     "CONNECT  a:443 HTTP/1.1", "connect a:443 HTTP/1.1", "CONNECT a:443 HTTP/2" })
            Assert.Null(HostFilterProxy.ParseConnect(head));
    }

    [Fact]
    public void The_filter_admits_the_proctor_host_the_enabled_sites_and_their_asset_hosts_only()
    {
        var config = new ConfigDocument(Guid.Empty, 1,
        [
            new SiteEntry("a", "https://Docs.Python.org/3/", "Docs", true, null, ["*.pythonhosted.org"]),
            new SiteEntry("b", "https://locked.example/", "Locked", false, null, ["cdn.locked.example"]),
            new SiteEntry("c", "ftp://files.example/", "Files", true, null),
        ], []);
        var hosts = BrowsingAddresses.Hosts(config, "proctor.test");
        // The proctor host comes first, then each enabled site's host in lower case followed by
        // its asset patterns. Disabled site b adds nothing, and site c adds nothing for its ftp
        // address even though it is enabled.
        Assert.Equal(["proctor.test", "docs.python.org", "*.pythonhosted.org"], hosts);
        Assert.True(BrowsingAddresses.Allows(hosts, "files.pythonhosted.org"));
        // A *. pattern matches a subdomain only, never the bare domain.
        Assert.False(BrowsingAddresses.Allows(hosts, "pythonhosted.org"));
        Assert.False(BrowsingAddresses.Allows(hosts, "cdn.locked.example"));
    }

    [Fact]
    public void Pages_are_allowed_by_enabled_site_and_path_and_blocked_ai_platforms_are_flagged()
    {
        var config = new ConfigDocument(Guid.Empty, 1,
        [
            new SiteEntry("work", "https://lab.example/work/", "Work", true, null),
            new SiteEntry("ai", "https://claude.ai/", "Locked", false, null),
        ], []);
        // Host and path compare without case, and the query is ignored. The next three lines show
        // that the path must match up to its slash, and that scheme and port must match exactly.
        Assert.True(BrowserPolicy.ShouldAllow(config, "https://LAB.example/Work/a?b=1", out var ai));
        Assert.False(ai);
        Assert.False(Allowlist.IsAllowed(config, "https://lab.example/worksheet"));
        Assert.False(Allowlist.IsAllowed(config, "http://lab.example/work/"));
        Assert.False(Allowlist.IsAllowed(config, "https://lab.example:8443/work/"));
        Assert.False(BrowserPolicy.ShouldAllow(config, "https://api.claude.ai/chat", out ai));
        Assert.True(ai);
        // notx.ai is refused but, unlike api.claude.ai, is not flagged as a blocked AI platform.
        Assert.False(BrowserPolicy.ShouldAllow(config, "https://notx.ai/", out ai));
        Assert.False(ai);
        Assert.Equal(["https://claude.ai/"], SiteList.NoLongerAllowed(config, ["https://lab.example/work/x", "https://claude.ai/"]));
        // This matches on host alone: letter case and the :8443 port make no difference.
        Assert.True(SiteList.OpensInWorkbench("https://proctor.test/x", "https://PROCTOR.test:8443/"));
    }
}
