using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using Proctor.Agent.Core;

namespace Proctor.Agent;

/// <summary>
/// The guardian role, and the agent's half of it: the guardian keeps an agent running and starts
/// it again when it ends without saying it ended cleanly; the agent puts a new guardian in place
/// when its guardian is gone.
/// </summary>
public static class Supervisor
{
    private const string AgentSlot = "Local\\ProctorAgent.Agent";
    private const string SupervisorSlot = "Local\\ProctorAgent.Supervisor";

    /// <summary>Between relaunches, so an agent that crashes at start does not spin the machine.</summary>
    private static readonly TimeSpan RelaunchPause = TimeSpan.FromSeconds(2);

    private static readonly TimeSpan SlotPoll = TimeSpan.FromMilliseconds(500);

    /// <summary>The options that carry a value and travel with every relaunch.</summary>
    private static readonly string[] Carried = ["--server", "--config-key", "--bundle", "--tool-volume"];

    /// <summary>This agent's guardians by pid: the first and each replacement.</summary>
    private static readonly ConcurrentDictionary<int, byte> Guardians = new();

    /// <summary>Raised in the agent when its guardian was gone and a new one was started.</summary>
    public static event EventHandler? GuardianReplaced;

    /// <summary>
    /// Where an agent leaves word that it ended cleanly, one file per agent pid, for its guardian
    /// to take after the exit. A crash or a kill leaves nothing here.
    /// </summary>
    private static string CleanExits => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ProctorAgent", "clean-exit");

    /// <summary>
    /// The options a relaunch carries over: the server, key, bundle and tool volume with their
    /// values, and <c>--log-file</c>. Role flags and one-off switches stay behind.
    /// </summary>
    public static IReadOnlyList<string> Overrides(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);
        var kept = new List<string>();
        for (var i = 0; i < args.Count; i++)
        {
            if (Carried.Contains(args[i], StringComparer.OrdinalIgnoreCase) && i + 1 < args.Count)
            {
                kept.Add(args[i]);
                kept.Add(args[++i]);
            }
            else if (string.Equals(args[i], "--log-file", StringComparison.OrdinalIgnoreCase))
            {
                kept.Add(args[i]);
            }
        }
        return kept;
    }

    /// <summary>The number after <c>--supervisor-pid</c>, null when absent or not a number.</summary>
    public static int? SupervisorPid(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);
        for (var i = 0; i < args.Count - 1; i++)
        {
            if (string.Equals(args[i], "--supervisor-pid", StringComparison.OrdinalIgnoreCase))
            {
                return int.TryParse(args[i + 1], NumberStyles.None, CultureInfo.InvariantCulture, out var pid) ? pid : null;
            }
        }
        return null;
    }

    /// <summary>
    /// Starts <paramref name="exe"/> without waiting on it; it outlives this process. Returns its
    /// pid, null when it did not start.
    /// </summary>
    public static int? StartDetached(string exe, IReadOnlyList<string> args)
    {
        using var process = Start(exe, args);
        return process?.Id;
    }

    /// <summary>
    /// The guardian: runs the agent, and runs it again whenever it ends without a clean exit.
    /// Returns 0 once an agent has signalled its clean exit.
    /// </summary>
    public static async Task<int> RunAsync(string exe, IReadOnlyList<string> args, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(args);
        Liveness.StartAsGuardian(exe);
        var quiet = args.Contains("--quiet");
        var first = true;
        while (!ct.IsCancellationRequested)
        {
            List<string> launch = ["--agent", "--supervisor-pid", Environment.ProcessId.ToString(CultureInfo.InvariantCulture), .. Overrides(args)];
            // Nobody asked a relaunch to open a window, so only a first launch may bring one forward.
            if (quiet || !first) launch.Add("--quiet");
            first = false;

            using (var agent = Start(exe, launch))
            {
                if (agent is not null)
                {
                    await agent.WaitForExitAsync(ct);
                    if (TakeCleanExit(agent.Id)) return 0;
                }
            }

            // The agent stood down because another holds the slot: adopt that one and wait for it.
            if (SingleInstance.IsHeld(AgentSlot))
            {
                // Words already there are some earlier agent's, not the adopted one's.
                TakeCleanExit(pid: null);
                while (SingleInstance.IsHeld(AgentSlot)) await Task.Delay(SlotPoll, ct);
                if (TakeCleanExit(pid: null)) return 0;
            }
            await Task.Delay(RelaunchPause, ct);
        }
        return 0;
    }

    /// <summary>The agent's word, at the end of Main, that it ended cleanly.</summary>
    public static void SignalCleanExit()
    {
        try
        {
            Directory.CreateDirectory(CleanExits);
            File.WriteAllText(Path.Combine(CleanExits, Environment.ProcessId.ToString(CultureInfo.InvariantCulture)), "");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Without the word the guardian starts the agent again: a nuisance, never a lost session.
        }
    }

    /// <summary>
    /// Runs in the agent until <paramref name="ct"/> ends: when its guardian is gone, starts a new
    /// one that adopts this agent, reports it, and watches that one in turn.
    /// </summary>
    public static async Task WatchGuardianAsync(string exe, IReadOnlyList<string> args, CancellationToken ct)
    {
        var pid = SupervisorPid(args);
        while (pid is { } guardian && !ct.IsCancellationRequested)
        {
            Guardians.TryAdd(guardian, 0);
            await WaitForExitAsync(guardian, ct);
            if (ct.IsCancellationRequested) return;
            pid = StartDetached(exe, [.. Overrides(args), "--watch", "--quiet"]);
            GuardianReplaced?.Invoke(null, EventArgs.Empty);
        }
    }

    /// <summary>True for this agent's guardian, the first or a replacement.</summary>
    public static bool IsGuardian(int pid) => Guardians.ContainsKey(pid);

    /// <summary>Waits until neither the agent nor the supervisor slot is held, at most <paramref name="timeout"/>.</summary>
    public static void WaitForClose(TimeSpan timeout)
    {
        var until = DateTime.UtcNow + timeout;
        while ((SingleInstance.IsHeld(AgentSlot) || SingleInstance.IsHeld(SupervisorSlot)) && DateTime.UtcNow < until)
        {
            Thread.Sleep(SlotPoll);
        }
    }

    private static Process? Start(string exe, IReadOnlyList<string> args)
    {
        var info = new ProcessStartInfo(exe) { UseShellExecute = false };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        try
        {
            var process = Process.Start(info);
            if (process is not null) AgentChildren.Add(process.Id);
            return process;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }

    private static async Task WaitForExitAsync(int pid, CancellationToken ct)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            await process.WaitForExitAsync(ct);
        }
        catch (ArgumentException)
        {
            // Already gone.
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Takes the clean-exit word left by that agent, or by any agent when <paramref name="pid"/>
    /// is null (one adopted, whose pid the guardian never knew).
    /// </summary>
    private static bool TakeCleanExit(int? pid)
    {
        try
        {
            if (!Directory.Exists(CleanExits)) return false;
            var found = false;
            foreach (var file in Directory.GetFiles(CleanExits))
            {
                if (pid is not null && Path.GetFileName(file) != pid.Value.ToString(CultureInfo.InvariantCulture)) continue;
                File.Delete(file);
                found = true;
            }
            return found;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
