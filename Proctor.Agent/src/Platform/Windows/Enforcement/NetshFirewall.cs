namespace Proctor.Agent.Platform.Windows.Enforcement;

using Microsoft.Extensions.Logging;
using System.Globalization;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;

/// <summary>
/// The lockdown through netsh.exe: the agent's own allow rules, every profile on and blocking
/// outbound, and each change to that since put back where it can be, once a second.
/// </summary>
/// <remarks>
/// Writes go through netsh rather than the registry because only the firewall service applies a
/// change; reads come from <see cref="IFirewallReader"/>, whose snapshots are what the drift is
/// measured on.
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class NetshFirewall(ILogger log, IFirewallReader reader) : IFirewall
{
    /// <summary>By full path, so a netsh.exe dropped in the working folder is never the one run.</summary>
    private static readonly string Netsh = Path.Combine(Environment.SystemDirectory, "netsh.exe");

    private static readonly string Auditpol = Path.Combine(Environment.SystemDirectory, "auditpol.exe");

    /// <summary>
    /// "Filtering Platform Connection" by its GUID: the name is translated on a Windows installed
    /// in another language, and auditpol matches the name as displayed.
    /// </summary>
    private const string FilteringPlatformConnection = "{0CCE9226-69AE-11D9-BED3-505054503030}";

    /// <summary>
    /// The inbound and outbound halves of a profile's policy as netsh shows them. They are the
    /// keywords netsh itself takes, which is why they can be written back as read.
    /// </summary>
    private static readonly Regex PolicyText = new(
        @"\b(BlockInboundAlways|BlockInbound|AllowInbound|NotConfigured)\s*,\s*(AllowOutbound|BlockOutbound|NotConfigured)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The profiles as the exam's first lockdown found them, one "profile, on, policy" line each.
    /// A restart, a relaunch or the keep-alive task locks down again in a new process, over a
    /// firewall that is already locked; the removal must still put back the machine's own.
    /// </summary>
    private static readonly string BeforeFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ProctorAgent", "firewall-before.txt");

    /// <summary>Keeps a repair from running into the removal at the end of the session.</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>Null until a lockdown is applied and again once it is removed.</summary>
    private IReadOnlyList<FirewallRule>? _applied;

    /// <summary>Each profile as the lockdown found it, for the removal to put back.</summary>
    private IReadOnlyList<ProfileBefore> _before = [];

    /// <summary>What the next drift is measured from.</summary>
    private FirewallSnapshot? _baseline;

    private int _tamperFindings;

    public async Task EnableConnectionAuditingAsync(CancellationToken ct)
    {
        // Failures only: a blocked connection is what the Security log is read for, and auditing
        // every permitted one would fill it within the hour.
        var (exitCode, output) = await SystemTool.RunAsync(
            Auditpol, ["/set", "/subcategory:" + FilteringPlatformConnection, "/failure:enable"], ct);
        if (exitCode != 0)
        {
            // The lockdown holds without it; only the record of what it blocked is missing, so
            // this is logged rather than thrown.
            log.LogWarning("Could not switch on auditing of blocked connections ({ExitCode}): {Output}", exitCode, output);
            return;
        }

        log.LogInformation("Blocked connections are audited to the Security log");
    }

    public async Task ApplyLockdownAsync(IReadOnlyList<FirewallRule> rules, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(rules);
        await _gate.WaitAsync(ct);
        try
        {
            // A second lockdown, in this run or a later one of the same exam, must not take the
            // first one's blocking for the way the machine was.
            if (_applied is null)
            {
                _before = ReadSavedProfiles();
                if (_before.Count == 0)
                {
                    _before = await ReadProfilesAsync(reader.Read(), ct);
                    SaveProfiles(_before);
                }
            }

            // Set before anything is written, so a lockdown that fails halfway is still undone by
            // RemoveLockdownAsync.
            var previous = _applied ?? [];
            _applied = rules.ToList();

            // Rules left by a session that crashed, or by the previous lockdown, would otherwise be
            // doubled by the same name.
            foreach (var name in previous.Concat(rules).Select(r => r.Name).Distinct(StringComparer.Ordinal))
            {
                await DeleteRuleAsync(name, ct);
            }

            // The allow rules go in before outbound is blocked, so the agent never loses its server.
            foreach (var rule in rules)
            {
                await RequireAsync(AddRuleAsync(rule, ct), "add the rule " + rule.Name);
            }

            foreach (var profile in _before)
            {
                await RequireAsync(BlockOutboundAsync(profile, ct), "block outbound traffic in the " + profile.Profile + " profile");
            }

            _baseline = reader.Read();
            log.LogInformation("Lockdown applied: {Count} allow rule(s), outbound blocked in every profile", rules.Count);
        }
        finally
        {
            _gate.Release();
        }
    }

    public Task<string> CurrentRuleDigestAsync(CancellationToken ct)
    {
        return Task.FromResult(FirewallDigest.Of(Volatile.Read(ref _applied) ?? [], Volatile.Read(ref _tamperFindings)));
    }

    public async Task<IReadOnlyList<FirewallFinding>> EnforceAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            if (_applied is null || _baseline is null)
            {
                return [];
            }

            var now = reader.Read();
            var found = FirewallDrift.Find(_baseline, now, LockdownRules.Prefix);
            if (found.Count == 0)
            {
                return [];
            }

            var reported = new List<FirewallFinding>(found.Count);
            foreach (var finding in found)
            {
                var repaired = finding.Repairable && await RepairAsync(finding, _baseline, now, ct);
                reported.Add(finding with { Repaired = repaired });
            }

            Interlocked.Add(ref _tamperFindings, found.Count);

            // Measured from here on, so a change is reported once, whether it was put back or
            // could not be, rather than every second until the session ends.
            _baseline = reader.Read();
            return reported;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task RemoveLockdownAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            if (_applied is null)
            {
                return;
            }

            // The profiles first, so the agent keeps its way out until the machine has its own back.
            foreach (var profile in _before)
            {
                var netshProfile = ProfileFor(profile.Profile);
                await NetshAsync(["advfirewall", "set", netshProfile, "firewallpolicy", profile.Inbound + "," + profile.Outbound], ct);
                if (!profile.FirewallOn)
                {
                    await NetshAsync(["advfirewall", "set", netshProfile, "state", "off"], ct);
                }
            }

            foreach (var name in _applied.Select(r => r.Name).Distinct(StringComparer.Ordinal))
            {
                await DeleteRuleAsync(name, ct);
            }

            // The machine has its own back, so the next exam's lockdown reads it afresh.
            try
            {
                File.Delete(BeforeFile);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                log.LogWarning("Could not delete {File}: {Message}", BeforeFile, e.Message);
            }

            _applied = null;
            _baseline = null;
            log.LogInformation("Lockdown removed");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>The reader's profile names (Domain, Private, Public) as netsh names them.</summary>
    public static string ProfileFor(string profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return profile.ToUpperInvariant() switch
        {
            "DOMAIN" => "domainprofile",
            "PRIVATE" => "privateprofile",
            "PUBLIC" => "publicprofile",
            _ => throw new ArgumentOutOfRangeException(nameof(profile), profile, "Not a firewall profile."),
        };
    }

    /// <summary>
    /// The reader says whether each profile is on; netsh says the exact inbound and outbound
    /// policy, which the removal writes back as it was, not as "allow".
    /// </summary>
    private async Task<IReadOnlyList<ProfileBefore>> ReadProfilesAsync(FirewallSnapshot snapshot, CancellationToken ct)
    {
        var profiles = new List<ProfileBefore>();
        foreach (var profile in snapshot.Profiles)
        {
            var (exitCode, output) = await SystemTool.RunAsync(Netsh, ["advfirewall", "show", ProfileFor(profile.Profile), "firewallpolicy"], ct);
            var policy = exitCode == 0 ? PolicyText.Match(output) : Match.Empty;
            // Unreadable, it falls back to Windows' default inbound and to what the reader saw of
            // outbound.
            var inbound = policy.Success ? policy.Groups[1].Value.ToLowerInvariant() : "blockinbound";
            var outbound = policy.Success ? policy.Groups[2].Value.ToLowerInvariant()
                : profile.BlocksOutbound ? "blockoutbound" : "allowoutbound";
            profiles.Add(new ProfileBefore(profile.Profile, profile.FirewallOn, inbound, outbound));
        }

        return profiles;
    }

    /// <summary>Absent, unreadable or not in netsh's words, the file counts as no saved state.</summary>
    private static IReadOnlyList<ProfileBefore> ReadSavedProfiles()
    {
        try
        {
            var profiles = new List<ProfileBefore>();
            foreach (var line in File.Exists(BeforeFile) ? File.ReadAllLines(BeforeFile) : [])
            {
                var parts = line.Split('\t');
                var policy = parts.Length == 3 ? PolicyText.Match(parts[2]) : Match.Empty;
                if (!policy.Success || !bool.TryParse(parts[1], out var on))
                {
                    return [];
                }

                profiles.Add(new ProfileBefore(parts[0], on, policy.Groups[1].Value.ToLowerInvariant(), policy.Groups[2].Value.ToLowerInvariant()));
            }

            return profiles;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    private void SaveProfiles(IReadOnlyList<ProfileBefore> profiles)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(BeforeFile)!);
            File.WriteAllLines(BeforeFile, profiles.Select(p => string.Join('\t', p.Profile, p.FirewallOn.ToString(CultureInfo.InvariantCulture), p.Inbound + "," + p.Outbound)));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // This process still puts the profiles back; only a later one would not know them.
            log.LogWarning("Could not save the firewall profiles to {File}: {Message}", BeforeFile, e.Message);
        }
    }

    private async Task<bool> RepairAsync(FirewallFinding finding, FirewallSnapshot baseline, FirewallSnapshot now, CancellationToken ct)
    {
        switch (finding.Kind)
        {
            case FindingKind.PolicyWeakened:
                var profile = _before.FirstOrDefault(p => string.Equals(p.Profile, finding.Id, StringComparison.OrdinalIgnoreCase))
                    ?? new ProfileBefore(finding.Id, FirewallOn: true, "blockinbound", "allowoutbound");
                return await BlockOutboundAsync(profile, ct);

            case FindingKind.OwnRuleChanged:
                var was = Find(baseline, finding);
                if (was is null)
                {
                    return false;
                }

                var restored = await RestoreOwnRuleAsync(was.Name, ct);
                // An own rule renamed away from the prefix is gone by its old name but still open
                // by its new one, so that one is switched off as well.
                var current = Find(now, finding);
                if (current is not null && !string.Equals(current.Name, was.Name, StringComparison.Ordinal))
                {
                    restored &= await SwitchOffAsync(current, ct);
                }

                return restored;

            case FindingKind.RuleAdded:
            case FindingKind.RuleEnabled:
                var opened = Find(now, finding);
                return opened is not null && await SwitchOffAsync(opened, ct);

            default:
                return false;
        }
    }

    private static LiveRule? Find(FirewallSnapshot snapshot, FirewallFinding finding)
        => snapshot.Rules.FirstOrDefault(r => r.Store == finding.Store && string.Equals(r.Id, finding.Id, StringComparison.OrdinalIgnoreCase));

    /// <summary>Deletes whatever now goes by the name and adds the rule back as it was applied.</summary>
    private async Task<bool> RestoreOwnRuleAsync(string name, CancellationToken ct)
    {
        var wanted = (_applied ?? []).Where(r => string.Equals(r.Name, name, StringComparison.Ordinal)).ToList();
        if (wanted.Count == 0)
        {
            return false;
        }

        // An edited rule has to go before the original is added, or both would be there. A deleted
        // one is already gone, so this failing says nothing.
        await DeleteRuleAsync(name, ct);
        var restored = true;
        foreach (var rule in wanted)
        {
            restored &= await AddRuleAsync(rule, ct);
        }

        return restored;
    }

    /// <summary>
    /// Switched off rather than deleted, so whoever owns the rule can see what it was. netsh finds
    /// rules by name, not by the id the drift is keyed on; the direction and the program narrow it
    /// to the rule that opened something rather than every rule that shares its name.
    /// </summary>
    private Task<bool> SwitchOffAsync(LiveRule rule, CancellationToken ct)
    {
        if (rule.Name.Length == 0)
        {
            return Task.FromResult(false);
        }

        List<string> arguments = ["advfirewall", "firewall", "set", "rule", "name=" + rule.Name, "dir=out"];
        if (rule.App.Length > 0)
        {
            arguments.Add("program=" + rule.App);
        }

        arguments.AddRange(["new", "enable=no"]);
        return NetshAsync(arguments, ct);
    }

    private async Task<bool> BlockOutboundAsync(ProfileBefore profile, CancellationToken ct)
    {
        var netshProfile = ProfileFor(profile.Profile);
        var on = await NetshAsync(["advfirewall", "set", netshProfile, "state", "on"], ct);
        // netsh sets both halves of the policy at once; the inbound half is kept as it was found.
        var blocked = await NetshAsync(["advfirewall", "set", netshProfile, "firewallpolicy", profile.Inbound + ",blockoutbound"], ct);
        return on && blocked;
    }

    private async Task<bool> AddRuleAsync(FirewallRule rule, CancellationToken ct)
    {
        var added = true;
        foreach (var protocol in Protocols(rule))
        {
            added &= await NetshAsync(
            [
                "advfirewall", "firewall", "add", "rule",
                "name=" + rule.Name,
                "dir=out",
                "action=allow",
                "program=" + rule.ProgramPath,
                "remoteip=" + rule.RemoteAddress,
                "remoteport=" + rule.RemotePort.ToString(CultureInfo.InvariantCulture),
                "protocol=" + protocol,
            ], ct);
        }

        return added;
    }

    /// <summary>
    /// netsh takes a port only together with one protocol. DNS answers over UDP and falls back to
    /// TCP for a long answer, so it becomes two netsh rules under one name, deleted and restored
    /// together by that name; everything else the lockdown allows is a TCP connection.
    /// </summary>
    private static string[] Protocols(FirewallRule rule) => rule.RemotePort == 53 ? ["UDP", "TCP"] : ["TCP"];

    /// <summary>Every rule by that name. netsh fails when there is none, which is not a failure here.</summary>
    private async Task DeleteRuleAsync(string name, CancellationToken ct)
    {
        var (exitCode, output) = await SystemTool.RunAsync(Netsh, ["advfirewall", "firewall", "delete", "rule", "name=" + name], ct);
        log.LogDebug("netsh delete rule {Name} ({ExitCode}): {Output}", name, exitCode, output);
    }

    private async Task<bool> NetshAsync(IReadOnlyList<string> arguments, CancellationToken ct)
    {
        var (exitCode, output) = await SystemTool.RunAsync(Netsh, arguments, ct);
        if (exitCode != 0)
        {
            log.LogWarning("netsh {Arguments} failed ({ExitCode}): {Output}", string.Join(' ', arguments), exitCode, output);
            return false;
        }

        log.LogDebug("netsh {Arguments}: {Output}", string.Join(' ', arguments), output);
        return true;
    }

    /// <summary>
    /// A lockdown that is only partly in place must not pass for one, so the session hears of it;
    /// netsh's own words are already in the log.
    /// </summary>
    private static async Task RequireAsync(Task<bool> step, string what)
    {
        if (!await step)
        {
            throw new InvalidOperationException("Could not " + what + "; netsh refused (see the agent log).");
        }
    }

    /// <param name="Inbound">The inbound half of the policy, as netsh takes it.</param>
    /// <param name="Outbound">The outbound half, as netsh takes it.</param>
    private sealed record ProfileBefore(string Profile, bool FirewallOn, string Inbound, string Outbound);
}
