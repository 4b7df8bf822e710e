/*
 * Compares a baseline firewall snapshot with a later one and returns one finding per weakening it
 * detects. Profiles that were on and blocking outbound, but no longer are, are reported first.
 * Next come the agent's own rules, identified by name prefix, that were deleted or edited. Last
 * come rules that open something and were added, switched on or edited.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Proctor.Agent.Platform;

/// <summary>Diffs a session's firewall snapshots and reports each change as a
/// separate finding.</summary>
public static class FirewallDrift
{
    public static IReadOnlyList<FirewallFinding> Find(
        FirewallSnapshot baseline, FirewallSnapshot now, string ownRulePrefix)
    {
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(now);
        var findings = new List<FirewallFinding>();

        // Only profiles that were fully closed at baseline can count as weakened; a profile
        // already open at the start is never reported.
        var openProfiles = baseline.Profiles
            .Where(p => p.FirewallOn && p.BlocksOutbound)
            .Select(p => p.Profile)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var p in now.Profiles)
        {
            if (p.FirewallOn && p.BlocksOutbound) continue;
            if (!openProfiles.Contains(p.Profile)) continue;
            var why = !p.FirewallOn ? "firewall turned off" : "outbound traffic allowed";
            // A profile changed by policy is reported but marked not repairable, since the local
            // store cannot override it.
            findings.Add(new FirewallFinding(
                FindingKind.PolicyWeakened,
                Store: p.SetByPolicy ? "policy" : "local",
                Id: p.Profile,
                $"{p.Profile} profile: {why}" + (p.SetByPolicy ? " by Group Policy" : ""),
                Repairable: !p.SetByPolicy));
        }

        // Rules are keyed by store plus Id, compared case-insensitively; a duplicate key within
        // one snapshot makes ToDictionary throw.
        var before = baseline.Rules.ToDictionary(Key, StringComparer.OrdinalIgnoreCase);
        // Holds the exact raw text of the agent's own baseline rules, so a re-created copy can be
        // recognised in the added-rule pass.
        var ourOld = baseline.Rules
            .Where(r => IsOwn(r, ownRulePrefix))
            .Select(r => r.Raw)
            .ToHashSet(StringComparer.Ordinal);
        var after = now.Rules.ToDictionary(Key, StringComparer.OrdinalIgnoreCase);

        foreach (var was in baseline.Rules.Where(r => IsOwn(r, ownRulePrefix)))
        {
            // A rule counts as untouched only if the same key exists now with byte-identical raw
            // text; otherwise it is reported as deleted or edited.
            if (after.TryGetValue(Key(was), out var current) && current.Raw == was.Raw) continue;
            findings.Add(new FirewallFinding(
                FindingKind.OwnRuleChanged, was.Store, was.Id,
                current is null ? $"{was.Name} deleted" : $"{was.Name} edited",
                Repairable: true));
        }

        foreach (var rule in now.Rules)
        {
            if (!rule.OpensSomething) continue;
            if (!before.TryGetValue(Key(rule), out var previous))
            {
                // A rule that didn't exist but now allows outbound.
                if (IsOwn(rule, ownRulePrefix) && ourOld.Contains(rule.Raw)) continue;
                findings.Add(new FirewallFinding(
                    FindingKind.RuleAdded, rule.Store, rule.Id, $"rule added: {rule.Describe()}",
                    Repairable: rule.Store == "local"));
                continue;
            }
            // Own rules were already covered by the previous loop, so they are not reported twice.
            if (IsOwn(previous, ownRulePrefix)) continue;   // handled above
            if (previous.Raw == rule.Raw) continue;

            // The rule existed before and has changed since.
            if (!previous.IsActive)
                findings.Add(new FirewallFinding(FindingKind.RuleEnabled, rule.Store, rule.Id,
                    $"rule switched on: {rule.Describe()}", Repairable: rule.Store == "local"));
            else
                findings.Add(new FirewallFinding(FindingKind.RuleChanged, rule.Store, rule.Id,
                    $"rule edited: {rule.Describe()}", Repairable: false));
        }

        return findings;
    }

    /// <summary>
    /// For example, store "local" and Id "R1" give the key "local/R1".
    /// </summary>
    private static string Key(LiveRule rule) => $"{rule.Store}/{rule.Id}";

    private static bool IsOwn(LiveRule rule, string prefix)
        => rule.Store == "local" && rule.Name.StartsWith(prefix, StringComparison.Ordinal);
}
