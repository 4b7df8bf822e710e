using System;
using System.Collections.Generic;

namespace Proctor.Agent.Platform;

/// <summary>
/// What a locked-down machine may still reach. Every profile blocks outbound traffic during the
/// lockdown, so these allow rules are the whole of the exam machine's way out.
/// </summary>
public static class LockdownRules
{
    /// <summary>
    /// Starts the name of every rule the agent writes: FirewallDrift.Find tells the agent's own
    /// rules from everybody else's by it. No spaces, so the name survives any command line as is.
    /// </summary>
    public const string Prefix = "ProctorAgent-";

    /// <summary>
    /// The Windows DNS Client service (Dnscache) resolves names for every program from inside a
    /// shared svchost.exe, so allowing DNS to the agent alone would leave it unable to resolve
    /// anything. The environment-variable form is what the firewall stores for its own svchost
    /// rules, and it expands it when matching.
    /// </summary>
    private const string DnsClientHost = "%SystemRoot%\\System32\\svchost.exe";

    private const int Https = 443;

    private const int Dns = 53;

    public static IReadOnlyList<FirewallRule> For(string agentPath, string webViewPath, int proxyPort)
    {
        ArgumentException.ThrowIfNullOrEmpty(agentPath);
        ArgumentException.ThrowIfNullOrEmpty(webViewPath);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(proxyPort);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(proxyPort, 65535);

        return
        [
            // The agent talks to its server, and the browsing filter inside it opens the upstream
            // connection for whichever allowed site a page asks for. Those hosts are only known
            // page by page, so the agent may reach any address, but only on 443.
            new FirewallRule(Prefix + "Agent", agentPath, "any", Https),

            // Name resolution for the two above, through the DNS Client service.
            new FirewallRule(Prefix + "Dns", DnsClientHost, "any", Dns),

            // With the DNS Client service disabled Windows resolves inside the calling process,
            // so the agent is allowed its own lookups as well.
            new FirewallRule(Prefix + "AgentDns", agentPath, "any", Dns),

            // The embedded browser reaches nothing but the local filter: every page it loads goes
            // through the filter's allowlist, and a page that tries to go round it is blocked.
            new FirewallRule(Prefix + "WebView", webViewPath, "127.0.0.1", proxyPort),
        ];
    }
}
