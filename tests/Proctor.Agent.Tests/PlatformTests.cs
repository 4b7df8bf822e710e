/*
 * Checks the parts of the Windows hardening that need no real firewall or task scheduler: the rule
 * set the lockdown installs, drift found between two firewall snapshots, the digests reported to
 * the server, the keep-alive task XML, crash hand-off files and the banner text. It also checks
 * how staff commands are routed to actions. Each test builds its inputs in memory or in a
 * temporary folder. The command test uses the private Actions stub, which records every call in
 * order and fails two of them.
 */
using System.Net;
using System.Xml.Linq;
using Proctor.Agent.Core;
using Proctor.Agent.Platform;
using Proctor.Shared;
using Xunit;

namespace Proctor.Agent.Tests;

/// <summary>The parts of the Windows lockdown, integrity and crash jobs that run anywhere, and the command routing.</summary>
public class PlatformTests
{
    [Fact]
    public void The_lockdown_lets_the_agent_out_on_443_and_the_browser_only_to_the_filter()
    {
        // 50123 is the filter's local port as passed in. The browser may reach only loopback on
        // that port, while the agent may reach any address on 443 and some rule covers port 53.
        var rules = LockdownRules.For(@"C:\Tool\Proctor.Agent.exe", @"C:\WebView\msedgewebview2.exe", 50123);
        Assert.All(rules, r => Assert.StartsWith(LockdownRules.Prefix, r.Name, StringComparison.Ordinal));
        Assert.Contains(rules, r => r is { ProgramPath: @"C:\Tool\Proctor.Agent.exe", RemoteAddress: "any", RemotePort: 443 });
        Assert.Contains(rules, r => r.RemotePort == 53);
        var browser = Assert.Single(rules, r => r.ProgramPath == @"C:\WebView\msedgewebview2.exe");
        Assert.Equal(("127.0.0.1", 50123), (browser.RemoteAddress, browser.RemotePort));
    }

    [Fact]
    public void Firewall_drift_is_found_and_only_what_is_ours_or_local_is_repaired()
    {
        // A live rule is a store, an id and a pipe-separated description. Only the prefixed agent
        // rule and rules in the local store can be repaired; the rule in the policy store is
        // reported but never repairable.
        var own = new LiveRule("local", "{1}", "Name=ProctorAgent-Agent|Dir=Out|Action=Allow|Active=TRUE|App=C:\\a.exe");
        var old = new LiveRule("local", "{2}", "Name=Printer|Dir=Out|Action=Allow|Active=FALSE");
        var gpo = new LiveRule("policy", "{3}", "Name=School|Dir=Out|Action=Allow|Active=TRUE|RPort=80");
        var baseline = new FirewallSnapshot(
            [new ProfilePolicy("Domain", true, true, false), new ProfilePolicy("Public", true, true, true), new ProfilePolicy("Private", true, false, false)],
            [own, old, gpo]);
        // Domain's first flag drops to false and Public's second flag drops to false, while
        // Private is unchanged. The own rule gains a remote address, the printer rule turns active
        // and the policy rule gains a port. Two new local rules appear, one outbound and one
        // inbound.
        var now = new FirewallSnapshot(
            [new ProfilePolicy("Domain", false, true, false), new ProfilePolicy("Public", true, false, true), new ProfilePolicy("Private", true, false, false)],
            [
                own with { Raw = own.Raw + "|RA4=1.2.3.4" },
                old with { Raw = "Name=Printer|Dir=Out|Action=Allow|Active=TRUE" },
                gpo with { Raw = gpo.Raw + "|RPort2=8080" },
                new LiveRule("local", "{4}", "Name=python|Dir=Out|Action=Allow|Active=TRUE|App=C:\\py.exe"),
                new LiveRule("local", "{5}", "Name=inbound|Dir=In|Action=Allow|Active=TRUE"),
            ]);

        var found = FirewallDrift.Find(baseline, now, LockdownRules.Prefix)
            .Select(f => (f.Kind, f.Id, f.Repairable)).ToList();

        // Assert.Equal compares the whole ordered list, so profile findings come first and rules
        // keep snapshot order. The new inbound rule {5} gives no finding, and Public is weakened
        // but not repairable.
        Assert.Equal(
        [
            (FindingKind.PolicyWeakened, "Domain", true),
            (FindingKind.PolicyWeakened, "Public", false),
            (FindingKind.OwnRuleChanged, "{1}", true),
            (FindingKind.RuleEnabled, "{2}", true),
            (FindingKind.RuleChanged, "{3}", false),
            (FindingKind.RuleAdded, "{4}", true),
        ], found);
        Assert.Empty(FirewallDrift.Find(baseline, baseline, LockdownRules.Prefix));
    }

    [Fact]
    public void The_rule_digest_follows_what_the_rules_permit_and_the_tamper_count()
    {
        FirewallRule[] rules = [new("a", "x.exe", "any", 443), new("b", "y.exe", "10.0.0.1", 53)];
        var digest = FirewallDigest.Of(rules);
        // The digest ignores rule order, and changing only a rule's remote address leaves it
        // equal. A changed port changes it. A tamper count of zero matches the call that leaves
        // the count out, and any other count changes the digest.
        Assert.Equal(digest, FirewallDigest.Of([rules[1], rules[0]]));
        Assert.Equal(digest, FirewallDigest.Of([rules[0], rules[1] with { RemoteAddress = "10.0.0.2" }]));
        Assert.NotEqual(digest, FirewallDigest.Of([rules[0], rules[1] with { RemotePort = 54 }]));
        Assert.NotEqual(digest, FirewallDigest.Of(rules, tamperEvents: 1));
        Assert.Equal(digest, FirewallDigest.Of(rules, tamperEvents: 0));
    }

    [Fact]
    public void The_keep_alive_task_reruns_the_check_every_minute_for_the_user_until_after_the_session()
    {
        var start = new DateTimeOffset(2026, 12, 14, 9, 0, 0, TimeSpan.Zero);
        var until = start.AddHours(2) + KeepAliveTaskXml.Margin;
        // The URL holds an ampersand, which must be escaped for the XML to parse. The folder holds
        // a space, so it must be quoted.
        var xml = XDocument.Parse(KeepAliveTaskXml.Build(@"C:\Program Files\Tool\Proctor.Agent.exe",
            ["--server", "https://s/?a=1&b=2", "--tool-volume", @"D:\Lab Tools", "--log-file"], "S-1-5-21-1", start, until));
        XNamespace t = "http://schemas.microsoft.com/windows/2004/02/mit/task";
        string Value(string name) => xml.Descendants(t + name).Single().Value;

        Assert.Equal("\"C:\\Program Files\\Tool\\Proctor.Agent.exe\"", Value("Command"));
        // --ensure-running is put before the given arguments, and only the folder with a space is
        // quoted.
        Assert.Equal("--ensure-running --server https://s/?a=1&b=2 --tool-volume \"D:\\Lab Tools\" --log-file", Value("Arguments"));
        // PT1M is the ISO 8601 duration for one minute. The end boundary reads back as start plus
        // two hours plus Margin.
        Assert.Equal("PT1M", Value("Interval"));
        Assert.Equal(until, DateTimeOffset.Parse(Value("EndBoundary"), System.Globalization.CultureInfo.InvariantCulture));
        Assert.Equal(("S-1-5-21-1", "InteractiveToken"), (Value("UserId"), Value("LogonType")));
        // IgnoreNew keeps the scheduler from starting another copy while one is still running.
        Assert.Equal("IgnoreNew", Value("MultipleInstancesPolicy"));
        Assert.True(KeepAliveTaskXml.Margin > TimeSpan.Zero);
    }

    [Fact]
    public async Task The_integrity_digest_carries_the_binarys_hash_and_a_replaced_binary_shows()
    {
        var binary = Path.Combine(TestKit.TempFolder(), "Proctor.Agent");
        await File.WriteAllTextAsync(binary, "abc");
        // The hash is compared as 64 lowercase hex characters. A missing file gives the fixed text
        // unknown-binary rather than an exception.
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", await IntegrityDigest.HashBinaryAsync(binary, CancellationToken.None));
        Assert.Equal("unknown-binary", await IntegrityDigest.HashBinaryAsync(binary + ".gone", CancellationToken.None));
        Assert.Equal("bin:ab|fw:cd", IntegrityDigest.Of("ab", "cd"));

        // Rewriting the file from three bytes to four must change the stamp, and a missing file
        // gives null.
        var stamp = OwnBinaryGuard.Stamp(binary);
        await File.WriteAllTextAsync(binary, "abcd");
        Assert.NotEqual(stamp, OwnBinaryGuard.Stamp(binary));
        Assert.Null(OwnBinaryGuard.Stamp(binary + ".gone"));
    }

    [Fact]
    public void A_crash_is_written_by_the_dying_process_and_read_once_by_the_next()
    {
        // Draining first clears reports left by earlier runs, so the Single below sees only this
        // one. Reading also removes the files, which is why the second TakeAll is empty.
        CrashFiles.TakeAll();
        CrashFiles.Write("guardian", new InvalidOperationException("outer", new IOException("inner")));
        var report = Assert.Single(CrashFiles.TakeAll());
        Assert.Equal("guardian", report.Role);
        Assert.Contains("System.InvalidOperationException: outer", report.Summary, StringComparison.Ordinal);
        Assert.Contains("Caused by:", report.Summary, StringComparison.Ordinal);
        Assert.Empty(CrashFiles.TakeAll());
        Assert.Equal("Unknown error (no exception was given).", CrashFiles.Describe(null));
    }

    [Fact]
    public async Task Staff_commands_reach_their_actions_in_order_and_a_failing_one_does_not_stop_the_rest()
    {
        var actions = new Actions();
        var failed = new List<AgentCommandKind>();
        // One payload-free command of each kind, in enum order. The callback collects the kinds
        // whose action failed.
        AgentCommand[] commands = [.. Enum.GetValues<AgentCommandKind>().Select(k => new AgentCommand(k, null))];
        await CommandDispatcher.DispatchAsync(commands, actions, (c, _) => failed.Add(c.Kind), CancellationToken.None);

        // Every action still runs in order. Both failures reach the callback: an HTTP error, and a
        // TaskCanceledException thrown while the token was not cancelled.
        Assert.Equal(["RefetchConfig", "Lock", "Unlock", "UploadSecurityLog", "EndSession", "ShutdownMachine", "Restart"], actions.Done);
        Assert.Equal([AgentCommandKind.Lock, AgentCommandKind.Unlock], failed);
        using var cancelled = new CancellationTokenSource();
        await cancelled.CancelAsync();
        // With a token that is already cancelled, dispatch throws, even with no failure callback.
        await Assert.ThrowsAsync<OperationCanceledException>(() => CommandDispatcher.DispatchAsync(commands, actions, null, cancelled.Token));
    }

    [Fact]
    public void The_banner_is_green_only_while_secure_and_counts_down_in_hours_and_minutes()
    {
        // 90 061 seconds is 25 h 1 min 1 s. The countdown drops the seconds, so it reads 25:01.
        Assert.Equal(new BannerView("● SECURE   a1  Sam   Rm B2   25:01 left", "#1e8e3e", "25:01"), BannerState.From(SessionState.Secure, 90_061, "a1", "Sam", "B2"));
        Assert.Equal("#f9ab00", BannerState.From(SessionState.Reconnecting, 60, "a1", "Sam", "B2").Colour);
        // A negative time left is shown as 0:00.
        var ended = BannerState.From(SessionState.Terminated, -5, "a1", "Sam", "B2");
        Assert.Equal(("#c5221f", "0:00"), (ended.Colour, ended.TimeRemaining));
        Assert.StartsWith("● NOT SECURE", ended.Label, StringComparison.Ordinal);
    }

    /// <summary>
    /// Fails Lock with a 502 HTTP error and Unlock with a timeout-style cancellation, so the
    /// dispatcher meets two distinct exception types.
    /// </summary>
    private sealed class Actions : IAgentActions
    {
        public List<string> Done { get; } = [];

        private Task Do(string what)
        {
            Done.Add(what);
            return what == "Lock" ? Task.FromException(new HttpRequestException("down", null, HttpStatusCode.BadGateway))
                : what == "Unlock" ? Task.FromException(new TaskCanceledException("timed out")) : Task.CompletedTask;
        }

        public Task RefetchConfigAsync(CancellationToken ct) => Do("RefetchConfig");
        public Task LockAsync(CancellationToken ct) => Do("Lock");
        public Task UnlockAsync(CancellationToken ct) => Do("Unlock");
        public Task UploadSecurityLogAsync(CancellationToken ct) => Do("UploadSecurityLog");
        public Task EndSessionAsync(CancellationToken ct) => Do("EndSession");
        public Task ShutdownMachineAsync(CancellationToken ct) => Do("ShutdownMachine");
        public Task RestartAsync(CancellationToken ct) => Do("Restart");
    }
}
