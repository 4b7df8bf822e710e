/*
 * Covers the supervisor that relaunches the agent, how it rebuilds the agent's command line, and
 * the liveness timing both roles rely on. The first test runs a real /bin/sh script as the agent,
 * so it needs a Unix-like system. The rest call static helpers, and drive a PeerWatch with
 * hand-picked millisecond values.
 */
using Proctor.Agent.Core;
using Xunit;

namespace Proctor.Agent.Tests;

/// <summary>The guardian's relaunches and arguments, and the liveness rules both roles rest on.</summary>
public class GuardianTests
{
    [Fact]
    public async Task The_guardian_relaunches_an_agent_that_ends_without_a_clean_exit_and_stops_after_one()
    {
        var folder = TestKit.TempFolder();
        var calls = Path.Combine(folder, "calls.txt");
        var agent = Path.Combine(folder, "agent.sh");
        // The third launch leaves the word a cleanly ending agent leaves (Supervisor.SignalCleanExit).
        await File.WriteAllTextAsync(agent, $$"""
            #!/bin/sh
            echo "$*" >> '{{calls}}'
            if [ "$(wc -l < '{{calls}}')" -ge 3 ]; then
              marks="${XDG_DATA_HOME:-$HOME/.local/share}/ProctorAgent/clean-exit"
              mkdir -p "$marks" && : > "$marks/$$"
            fi
            """.Replace("\r", "", StringComparison.Ordinal));
        File.SetUnixFileMode(agent, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        // --restart is absent from every logged launch, and the 30-second limit turns an endless
        // relaunch loop into a failure.
        var code = await Supervisor.RunAsync(agent, ["--server", "https://proctor.test", "--log-file", "--restart"], CancellationToken.None)
            .WaitAsync(TimeSpan.FromSeconds(30));

        Assert.Equal(0, code);
        var own = Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // There are exactly three launches: the first without --quiet, each relaunch with it, and
        // none after the third, which left the clean-exit mark.
        Assert.Equal(
        [
            $"--agent --supervisor-pid {own} --server https://proctor.test --log-file",
            $"--agent --supervisor-pid {own} --server https://proctor.test --log-file --quiet",
            $"--agent --supervisor-pid {own} --server https://proctor.test --log-file --quiet",
        ], await File.ReadAllLinesAsync(calls));
    }

    [Fact]
    public void A_relaunch_carries_the_deployment_options_and_nothing_else()
    {
        string[] args = ["--agent", "--supervisor-pid", "4242", "--SERVER", "https://s", "--config-key", "k", "--quiet",
                         "--bundle", "https://b/", "--tool-volume", "/v", "--log-file", "--watch", "--restart", "--server"];
        // Kept, in order: --SERVER despite its case, --config-key, --bundle and --tool-volume with
        // their values, and --log-file. Dropped: the role flags, --quiet, --watch, --restart and
        // the trailing --server that has no value.
        Assert.Equal(["--SERVER", "https://s", "--config-key", "k", "--bundle", "https://b/", "--tool-volume", "/v", "--log-file"],
            Supervisor.Overrides(args));
        Assert.Equal(4242, Supervisor.SupervisorPid(args));
        Assert.Null(Supervisor.SupervisorPid(["--supervisor-pid", "x"]));
        Assert.Null(Supervisor.SupervisorPid(["--supervisor-pid"]));

        var options = AgentOptions.FromArgs(args);
        Assert.Equal((4242, "https://s", "/v"), (options.SupervisorPid, options.ServerBaseUrl, options.ToolVolume));
        // A --server with no value leaves the default address in place.
        Assert.Equal("https://overseer.example", AgentOptions.FromArgs(["--server"]).ServerBaseUrl);
    }

    [Fact]
    public void A_peer_is_called_stalled_after_two_quiet_seconds_of_our_own_steady_beat_and_once_per_incident()
    {
        var watch = new PeerWatch();
        Assert.False(watch.Observe(10_000, 250, 500));
        // The beat stays at 500 from the first look at 10 000, so the two quiet seconds count from
        // that look: 12 000 − 10 000 = 2 000 gives true, and Confirmed reports the incident only
        // once.
        Assert.False(watch.Observe(11_000, 250, 500));
        Assert.True(watch.Observe(12_000, 250, 500));
        Assert.True(watch.Confirmed());
        Assert.False(watch.Confirmed());

        // Our own late loop restarts the wait but keeps the incident.
        Assert.False(watch.Observe(12_250, 4_000, 500));
        Assert.True(watch.InIncident);
        // The wait restarted at 12 250, so 14 000 is 1 750 ms in and 14 250 is the full 2 000.
        Assert.False(watch.Observe(14_000, 250, 500));
        Assert.True(watch.Observe(14_250, 250, 500));
        // A moving beat ends it.
        Assert.False(watch.Observe(14_500, 250, 14_400));
        Assert.False(watch.InIncident);
        // The beat changed from 14 400 to 0, which also counts as moving.
        Assert.False(watch.Observe(20_000, 250, 0));

        Assert.True(SelfFreeze.IsFreeze(5_000));
        // 5 000 itself counts as a freeze.
        Assert.False(SelfFreeze.IsFreeze(4_999));
    }
}
