using System;
using System.Collections.Generic;

namespace Proctor.Agent.Platform;

/// <summary>The kinds of change FirewallDrift reports.</summary>
public enum FindingKind
{
    PolicyWeakened,
    OwnRuleChanged,
    RuleAdded,
    RuleEnabled,
    RuleChanged
}

/// <summary>What a post-session diff turned up.</summary>
public sealed record FirewallFinding(
    FindingKind Kind,
    string Store,           // "local" | "policy"
    string Id,
    string Summary,
    bool Repairable)
{
    /// <summary>
    /// Starts false and is set only by the init accessor, so a finding is reported unrepaired
    /// unless a copy sets it.
    /// </summary>
    public bool Repaired { get; init; }
}

/// <summary>Turns `key=value|key=value|…` into a map. Parts without a key are
/// skipped; when a key repeats, its first value wins.</summary>
public static class FirewallRuleText
{
    public static IReadOnlyDictionary<string, string> Parse(string? raw)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(raw)) return map;
        foreach (var part in raw.Split('|'))
        {
            var eq = part.IndexOf('=');
            // Requiring eq > 0 drops parts with no '=' and parts that start with '=', so a key is
            // never empty.
            if (eq > 0)
                map.TryAdd(part[..eq], part[(eq + 1)..]);
        }
        return map;
    }
}
