using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging;

namespace Proctor.Agent.Core;

// The host-allow-list filter. A CONNECT-only plain-TCP proxy that the browser's HTTPS traffic is
// funnelled through: the browser still does its own TLS (this is a proxy, not a MITM), and the only
// thing this class ever sees is the host name each CONNECT request names.
//
// Binds 127.0.0.1 ONLY, so nothing outside this machine ever speaks to it. Only CONNECT to the allowed
// port (443 by default) for an allow-listed host is ever acted on - any other method, any other port,
// or a host not on the list is refused with a small HTTP status reply.
//
// This class takes the allow-list as a DELEGATE, deliberately not the agent's own configuration, so
// it is testable headless and which config answers is a concern of the caller's wiring.
public sealed class HostFilterProxy : IAsyncDisposable
{
    private readonly int _allowedPort;
    private readonly Func<string, bool> _allows;
    private readonly Action<string, int> _refused;
    private readonly ILogger _log;
    /// <summary>
    /// Port 0 lets the OS pick a free port; read it from Port after Start.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stopping = new();

    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);
    private Task? _accepting;

    // `allows` is consulted once per CONNECT. `refused` is called with the host and port a browser
    // asked for and was denied, so a refusal can be reported; the host string is whatever the browser
    // sent, which is already a name, never page content. Port defaults to 443; it is overridable so a
    // test can point a CONNECT at a listener it owns.
    public HostFilterProxy(
        Func<string, bool> allows, Action<string, int> refused, ILogger log, int allowedPort = 443)
    {
        _allowedPort = allowedPort;
        _allows = allows;
        _refused = refused;
        _log = log;
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Start()
    {
        _listener.Start();
        _accepting = AcceptAsync(_stopping.Token);
        _log.LogInformation("Browsing filter listening on 127.0.0.1:{Port}", Port);
    }

    private async Task AcceptAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (SocketException e)
            {
                _log.LogWarning(e, "Browsing filter could not accept a connection");
                continue;
            }
            // Each connection runs on its own task so one slow browser cannot stall the accept
            // loop.
            _ = Task.Run(() => HandleAsync(client, ct), ct);
        }
    }

    private async Task HandleAsync(TcpClient client, CancellationToken ct)
    {
        using var _ = client;
        try
        {
            client.NoDelay = true;
            var browser = client.GetStream();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The request head must arrive within 10 seconds, so an idle connection cannot hold a
            // handler open.
            timeout.CancelAfter(RequestTimeout);
            var head = await ReadHeadAsync(browser, timeout.Token);
            if (head is null) return;

            var target = ParseConnect(head);
            if (target is null)
            {
                await RefuseAsync(browser, "405 Method Not Allowed", ct);
                return;
            }
            // The port is checked along with the host, so an allowed host on any other port is
            // still refused.
            if (target.Value.port != _allowedPort || !_allows(target.Value.host))
            {
                // The refusal is reported before the reply is written, so it is recorded even if
                // the browser has already gone.
                _refused(target.Value.host, target.Value.port);
                await RefuseAsync(browser, "403 Forbidden", ct);
                return;
            }

            using var upstream = new TcpClient { NoDelay = true };
            using (var connecting = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                connecting.CancelAfter(ConnectTimeout);
                // Connects to the host name as the browser gave it, lower-cased; DNS resolution
                // happens here, not in the allow-list check.
                await upstream.ConnectAsync(target.Value.host, target.Value.port, connecting.Token);
            }
            // The 200 reply is sent only after upstream connects, so a failed connect ends without
            // a success line.
            await browser.WriteAsync(
                "HTTP/1.1 200 Connection Established\r\n\r\n"u8.ToArray(), ct);
            var upstreamStream = upstream.GetStream();
            using var pipe = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Both directions end when either one does - the tunnel is opaque from here; the
            // cancellation that follows WhenAny ends the other copy as an ordinary cancellation,
            // which this method treats as a normal end.
            var up = browser.CopyToAsync(upstreamStream, pipe.Token);
            var down = upstreamStream.CopyToAsync(browser, pipe.Token);
            // Returning when either direction ends closes both, since the using blocks then
            // dispose both clients.
            await Task.WhenAny(up, down);
            await pipe.CancelAsync();
        }
        catch (Exception e) when (e is IOException or SocketException or OperationCanceledException)
        {
            // Ordinary connection churn (tunnel ended, client went away). Not worth a log line.
        }
        catch (Exception e)
        {
            _log.LogWarning(e, "Browsing filter connection failed");
        }
    }

    private static async Task<string?> ReadHeadAsync(NetworkStream stream, CancellationToken ct)
    {
        var buffer = new byte[8192];
        var read = 0;
        while (read < buffer.Length)
        {
            // One byte at a time so nothing past the blank line is consumed; bytes after the head
            // belong to the tunnel.
            var n = await stream.ReadAsync(buffer.AsMemory(read, 1), ct);
            if (n == 0) return null;
            read += n;
            if (read >= 4 && buffer[read - 4] == '\r' && buffer[read - 3] == '\n'
                && buffer[read - 2] == '\r' && buffer[read - 1] == '\n')
                return Encoding.ASCII.GetString(buffer, 0, read);
        }
        // A head of 8192 bytes without the closing blank line is treated like a closed connection
        // and gets no reply.
        return null;
    }

    // A strict parse of the request line: exactly "CONNECT host:port HTTP/1.x", host lower-cased.
    // Anything else - a different method, a missing or out-of-range port, an empty host - is
    // unparseable and refused, which is the safe direction for this filter.
    public static (string host, int port)? ParseConnect(string head)
    {
        ArgumentNullException.ThrowIfNull(head);
        // The split is on single spaces, so extra spaces give more than three parts and the
        // request is refused.
        var requestLine = head.Split("\r\n", 2)[0].Split(' ');
        if (requestLine.Length != 3
            || requestLine[0] != "CONNECT"
            || !requestLine[2].StartsWith("HTTP/1.", StringComparison.Ordinal))
            return null;
        var authority = requestLine[1];
        // The last colon is used, so a bracketed IPv6 literal such as "[::1]:443" splits at the
        // port.
        var colon = authority.LastIndexOf(':');
        // colon <= 0 rules out an empty host before the colon, as in ":443".
        if (colon <= 0 || !int.TryParse(authority.AsSpan(colon + 1), out var port) || port is < 1 or > 65535)
            return null;
        var host = authority[..colon];
        // A bracketed IPv6 literal: strip the brackets so Allows gets a plain string to compare,
        // exactly as it does for a DNS name.
        if (host.StartsWith('[') && host.EndsWith(']')) host = host[1..^1];
        return host.Length == 0 ? null : (host.ToLowerInvariant(), port);
    }

    private static async Task RefuseAsync(NetworkStream stream, string status, CancellationToken ct)
    {
        var bytes = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {status}\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
        try
        {
            await stream.WriteAsync(bytes, ct);
        }
        catch (IOException)
        {
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancel first so the accept loop sees the token; stopping the listener then ends any
        // pending accept.
        await _stopping.CancelAsync();
        _listener.Stop();
        if (_accepting is not null)
        {
            try
            {
                await _accepting;
            }
            catch (OperationCanceledException)
            {
            }
        }
        _stopping.Dispose();
    }
}
