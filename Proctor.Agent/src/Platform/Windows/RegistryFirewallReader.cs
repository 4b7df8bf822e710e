namespace Proctor.Agent.Platform.Windows;

using Microsoft.Win32;
using System.Runtime.Versioning;

/// <summary>Reads the three profiles' settings and the rule stores, from the registry rather than from netsh's display text.</summary>
[SupportedOSPlatform("windows")]
public sealed class RegistryFirewallReader : IFirewallReader
{
    // The same three profiles NetshFirewall.ProfileFor maps, kept beside each other so the two
    // cannot drift apart, the key paths are taken from netsh's own dump.
    private static readonly (string Name, string Local, string Policy)[] ProfileKeys =
    [
        ("Domain", "DomainProfile", "DomainProfile"),
        ("Private", "StandardProfile", "PrivateProfile"),
        ("Public", "PublicProfile", "PublicProfile"),
    ];

    public FirewallSnapshot Read()
    {
        // The 64-bit view is opened explicitly so a 32-bit process reads the same keys rather than
        // redirected ones.
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        var profiles = ProfileKeys.Select(p => Profile(hklm, p.Name, p.Local, p.Policy)).ToList();

        // Local rules are where a python.exe listener or an explorer.exe -> powershell.exe rule
        // created at the lab computer would sit. Policy rules are what the Application-Firewall
        // GPO shipped with the image wrote, kept apart so the server can tell "the school
        // allowed this" from "someone alt-tabbed into netsh at lab 3".
        var rules = new List<LiveRule>();
        Rules(hklm, "SYSTEM\\CurrentControlSet\\Services\\SharedAccess\\Parameters\\FirewallPolicy\\FirewallRules", "local", rules);
        // The local store is read first, so local rules always precede policy rules in the list.
        Rules(hklm, "SOFTWARE\\Policies\\Microsoft\\WindowsFirewall\\FirewallRules", "policy", rules);
        return new FirewallSnapshot(profiles, rules);
    }

    /// <summary>
    /// Policy values take precedence over local ones, the same direction Windows merges them: a policy that
    /// says on wins even if the local store says off, so a machine the GPO covers is never
    /// reported as unenforced merely because the store under it is empty.
    /// </summary>
    private static ProfilePolicy Profile(RegistryKey hklm, string name, string local, string policy)
    {
        using var localKey = hklm.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\SharedAccess\\Parameters\\FirewallPolicy\\" + local);
        using var policyKey = hklm.OpenSubKey("SOFTWARE\\Policies\\Microsoft\\WindowsFirewall\\" + policy);
        var policyEnable = Dword(policyKey, "EnableFirewall");
        var policyOutbound = Dword(policyKey, "DefaultOutboundAction");

        // Windows defaults EnableFirewall to on and DefaultOutboundAction to allow, so a profile
        // with neither value present is reported as enabled but not block-capable, true of every
        // machine that has never been provisioned. SetByPolicy says which case this is, so
        // the presentation can state it rather than implying someone adjusted the settings.
        var enabled = policyEnable ?? Dword(localKey, "EnableFirewall") ?? 1;
        // Only an outbound action of 1 counts as block-capable; a missing value falls back to 0,
        // i.e. allow.
        var blockCapable = (policyOutbound ?? Dword(localKey, "DefaultOutboundAction") ?? 0) == 1;
        // SetByPolicy depends only on the policy values: local values alone never mark a profile
        // as provisioned.
        return new ProfilePolicy(name, enabled != 0, blockCapable, SetByPolicy: policyEnable is not null || policyOutbound is not null);
    }

    private static int? Dword(RegistryKey? key, string value)
    {
        // Only DWORD values come back as int; a value of any other kind reads as absent and falls
        // through to the next source.
        return key?.GetValue(value) is int i ? i : null;
    }

    private static void Rules(RegistryKey hklm, string path, string store, List<LiveRule> into)
    {
        using var key = hklm.OpenSubKey(path);
        // A missing store adds no rules rather than failing the whole snapshot.
        if (key is null)
        {
            return;
        }
        foreach (var id in key.GetValueNames())
        {
            // Non-string values are skipped, so only string-valued rules are reported.
            if (key.GetValue(id) is string v)
            {
                into.Add(new LiveRule(store, id, v));
            }
        }
    }
}
