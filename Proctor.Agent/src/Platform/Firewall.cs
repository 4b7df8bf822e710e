using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Proctor.Agent.Core;

namespace Proctor.Agent.Platform;

/// <summary>
/// Point-in-time copies of what the OS says about the firewall.
/// </summary>
/// <remarks>
/// Pure values, so the policy built on them is testable on any OS.
/// </remarks>
public sealed record ProfilePolicy(string Profile, bool FirewallOn, bool BlocksOutbound, bool SetByPolicy);

/// <summary>
/// A rule as the OS holds it right now.
/// </summary>
public sealed record LiveRule(string Store, string Id, string Raw)
{
    private IReadOnlyDictionary<string, string>? _fields;
    /// <summary>
    /// The raw text is parsed once, on first use, and the result is cached for the record's
    /// lifetime.
    /// </summary>
    private IReadOnlyDictionary<string, string> Fields => _fields ??= FirewallRuleText.Parse(Raw);
    public string Name => Fields.GetValueOrDefault("Name", "");
    public string App => Fields.GetValueOrDefault("App", "");
    /// <summary>
    /// Only a literal "TRUE", in any case, counts as active; a missing field counts as inactive.
    /// </summary>
    public bool IsActive => string.Equals(Fields.GetValueOrDefault("Active"), "TRUE", StringComparison.OrdinalIgnoreCase);
    public bool IsOutboundAllow =>
        string.Equals(Fields.GetValueOrDefault("Dir"), "Out", StringComparison.OrdinalIgnoreCase) &&
        string.Equals(Fields.GetValueOrDefault("Action"), "Allow", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A rule counts only when it is active and allows outbound traffic; inbound and block rules
    /// never count.
    /// </summary>
    public bool OpensSomething => IsActive && IsOutboundAllow;

    /// <summary>
    /// Falls back to the Id when the rule has no name, and to "any program" when it has no App.
    /// </summary>
    public string Describe() => (Name.Length > 0 ? Name : Id) + (App.Length > 0 ? " for " + App : " for any program");
}

public sealed record FirewallSnapshot(IReadOnlyList<ProfilePolicy> Profiles, IReadOnlyList<LiveRule> Rules);

public static class FirewallDigest
{
    /// <summary>
    /// A digest of the rules that changes when what they permit changes.
    ///
    /// Each rule counts by its name, program, remote scope and remote port, and
    /// the lines are sorted so that rule order does not matter.
    /// <paramref name="tamperEvents"/> is folded in when it is not zero.
    /// </summary>
    public static string Of(IEnumerable<FirewallRule> rules, int tamperEvents = 0)
    {
        ArgumentNullException.ThrowIfNull(rules);
        // Only "any" is kept by value; every other remote address reduces to "pinned", so changing
        // one pinned address leaves the digest the same.
        var canon = string.Join("\n", rules.Select(r => $"{r.Name}|{r.ProgramPath}|{Scope(r.RemoteAddress)}|{r.RemotePort}").OrderBy(s => s, StringComparer.Ordinal));
        // A zero or negative count leaves the text unchanged, so the digest matches the one taken
        // with no count.
        if (tamperEvents > 0) canon += "\ntamper|" + tamperEvents.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(canon)));
    }

    private static string Scope(string address) =>
        string.Equals(address, "any", StringComparison.OrdinalIgnoreCase) ? "any" : "pinned";
}
