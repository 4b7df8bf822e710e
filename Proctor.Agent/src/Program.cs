using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Themes.Fluent;
using Proctor.Agent.Core;
using Proctor.Agent.Platform;
using Proctor.Agent.Platform.Windows;
using Proctor.Shared;

namespace Proctor.Agent;

internal static class Program
{
    /// <summary>
    /// One binary, two roles: the guardian supervises the agent process and
    /// relaunches it when it exits, and the agent runs the UI. A launch with
    /// <c>--ensure-running</c> only checks that the pair is alive.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // Pin our own image against deletion while we are running.
        OwnBinaryGuard.HoldOpen(Environment.ProcessPath);

        // The role is computed up front so the crash handler below can label crash files even
        // before the role branches run.
        var role = RunsTheAgentItself(args) ? "agent"
            : args.Contains("--ensure-running") ? "scheduledCheck"
            : "guardian";
        AppDomain.CurrentDomain.UnhandledException += (_, ex) => CrashFiles.Write(role, ex.ExceptionObject as Exception);

        if (RunsTheAgentItself(args))
        {
            // --preview is a dev tool: it bypasses enrolment and must never run
            // alongside, or steal the pipe from, a real supervised agent.
            var preview = args.Any(a => a.StartsWith("--preview", StringComparison.Ordinal));
            // Preview skips the single-instance claim, so it never holds the agent slot that a
            // supervised agent needs.
            if (!preview && !SingleInstance.TryClaim("Local\\ProctorAgent.Agent"))
            {
                // Another agent is already running. Ask it to bring its window
                // forward, unless this launch was asked to stay quiet.
                if (!args.Contains("--quiet")) SingleInstance.AskRunningToShow();
                // The duplicate exits with 0 so a launcher does not treat the hand-off as a
                // failure.
                return 0;
            }

            // Disposed at the end of this block; the cancel below stops the guardian watch before
            // that happens.
            using var watching = new CancellationTokenSource();
            if (!preview)
            {
                var exe = Environment.ProcessPath;
                if (exe is not null)
                {
                    // The watch ends when the agent does.
                    _ = Task.Run(() => Supervisor.WatchGuardianAsync(exe, args, watching.Token));

                    // See <see cref="Liveness"/>.
                    Liveness.StartAsAgent(exe);
                }
            }

            var status = BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

            // Reaching here is the agent's clean end. A crash throws instead and
            // is recorded by the handler above.
            Supervisor.SignalCleanExit();
            Liveness.AgentExiting();
            watching.Cancel();
            return status;
        }

        // A launch that is here to close somebody else's suspension is not the
        // guardian and must not count as one.
        if (args.Contains("--ensure-running"))
        {
            // If either process is still there, resuming whatever is suspended
            // is all this launch has to do.
            var reachable = SingleInstance.IsHeld("Local\\ProctorAgent.Agent")
                         || SingleInstance.IsHeld("Local\\ProctorAgent.Supervisor");
            // Holding either named slot counts as alive. Relaunching here would start a second
            // pair alongside a live one.
            if (reachable)
            {
                // This launch only resumes; it never claims a slot, so it is never counted as the
                // guardian.
                Liveness.ResumeAnySuspended(Environment.ProcessPath!);
                return 0;
            }

            // Both processes are gone. Put the guardian back with the same
            // overrides, launched --quiet because nobody asked this to open a
            // window, and detached so it outlives this process.
            var launch = Supervisor.Overrides(args).Append("--quiet").ToList();
            // A detached process outlives this check, which returns immediately.
            Supervisor.StartDetached(Environment.ProcessPath!, launch);
            return 0;
        }

        // An update asked this guardian to wait for the old one to close.
        if (args.Contains("--restart")) Supervisor.WaitForClose(TimeSpan.FromSeconds(30));

        // Stand down if an agent is already running (unless watching), or if
        // another guardian already holds the supervisor slot.
        var watchMode = args.Contains("--watch");
        // && binds tighter than ||. The check reads as (no --watch and an agent running) or the
        // supervisor slot is already taken. When the first part is true, TryClaim is skipped and
        // no slot is claimed.
        if (!watchMode && SingleInstance.IsHeld("Local\\ProctorAgent.Agent")
            || !SingleInstance.TryClaim("Local\\ProctorAgent.Supervisor"))
        {
            // In watch mode nothing is shown, because a watching guardian standing down is not a
            // user request.
            if (!watchMode && !args.Contains("--quiet")) SingleInstance.AskRunningToShow();
            return 0;
        }
        // Main blocks here synchronously for the guardian's whole life. Its result becomes the
        // process exit code.
        return Supervisor.RunAsync(Environment.ProcessPath!, args, CancellationToken.None)
                         .GetAwaiter().GetResult();
    }

    /// <summary>
    /// The same binary serves both roles: the guardian is this process started
    /// without the agent flag. <c>--preview</c> is the agent's too, and a launch
    /// through <c>dotnet</c> gets the agent's role without anyone choosing it.
    /// </summary>
    private static bool RunsTheAgentItself(string[] args)
    {
        if (args.Contains("--agent")) return true;
        if (args.Any(a => a.StartsWith("--preview", StringComparison.Ordinal))) return true;

        // Under the dotnet host the process path names dotnet, not this binary, so the guardian's
        // relaunch logic could not work; such runs go straight to the agent role.
        return string.Equals(Path.GetFileNameWithoutExtension(Environment.ProcessPath), "dotnet", StringComparison.OrdinalIgnoreCase);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<Ui.App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}

/// <summary>
/// Posts a final reconciliation marker when the session ends or the agent exits
/// cleanly, and removes the lockdown on a clean exit.
/// </summary>
public sealed class ShutdownHandler
{
    /// <summary>The marker is one small batch and is not worth holding up the logout for.</summary>
    public static readonly TimeSpan MarkerTimeout = TimeSpan.FromSeconds(3);

    private readonly IFirewall _firewall;
    private readonly IAgentTransport _transport;

    public ShutdownHandler(IFirewall firewall, IAgentTransport transport)
    {
        _firewall = firewall;
        _transport = transport;
    }

    /// <summary>
    /// The OS gives this process little time to stop, so pending rows ride with
    /// the marker in one request.
    /// </summary>
    public Task OnSessionEndingAsync(string sessionToken, string evidenceHead, CancellationToken ct, IReadOnlyList<EvidenceRow>? before = null)
        => PostMarkerAsync(sessionToken, evidenceHead, "SessionEnding", before ?? Array.Empty<EvidenceRow>(), ct);

    public async Task OnCleanExitAsync(string sessionToken, string evidenceHead, CancellationToken ct, IReadOnlyList<EvidenceRow>? before = null)
    {
        // Marker first (a small remote request); the local firewall cleanup
        // happens regardless of whether the network did.
        await PostMarkerAsync(sessionToken, evidenceHead, "CleanExit", before ?? Array.Empty<EvidenceRow>(), ct);
        // PostMarkerAsync swallows its own failures, so the lockdown is removed even when the
        // network is down. Cancellation of ct can still stop it here.
        await _firewall.RemoveLockdownAsync(ct);
    }

    private async Task PostMarkerAsync(string sessionToken, string evidenceHead, string reason, IReadOnlyList<EvidenceRow> before, CancellationToken ct)
    {
        var occurredAt = DateTimeOffset.UtcNow;
        var payload = EvidencePayload.Of(("reason", reason));
        // The marker's hash chains onto evidenceHead, the head the caller supplies. Rows passed in
        // before are sent ahead of the marker in the same batch.
        var hash = EvidenceChain.ComputeHash(occurredAt, EvidenceKind.ReconciliationMarker, payload, evidenceHead);
        var marker = new EvidenceRow(occurredAt, EvidenceKind.ReconciliationMarker, payload, evidenceHead, hash);

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source honours both the caller's token and the three-second cap, whichever
        // fires first.
        timeout.CancelAfter(MarkerTimeout);

        try
        {
            // One request carries the pending rows and the marker. A failure loses both together
            // rather than sending the marker without the rows before it.
            await _transport.SendEvidenceAsync(new EvidenceBatch(sessionToken, before.Concat([marker]).ToList()), timeout.Token);
        }
        catch (Exception)
        {
            // The marker is best effort: it goes if it can, and nothing is
            // waited on when it cannot.
        }
    }
}
