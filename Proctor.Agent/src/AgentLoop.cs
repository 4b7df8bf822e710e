using Proctor.Agent.Core;
using Proctor.Agent.Net;
using Proctor.Shared;

namespace Proctor.Agent;

/// <summary>Heartbeat every 10 s and flush the rate-limited evidence batch on the same beat — one
/// POST each, so an idle agent costs one small request.</summary>
public sealed class AgentLoop
{
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(10);
    /// <summary>
    /// An assembly without a version reports "0.0.0".
    /// </summary>
    private static readonly string AgentVersion = typeof(AgentLoop).Assembly.GetName().Version?.ToString() ?? "0.0.0";

    private readonly IAgentTransport transport;
    private readonly EvidenceBatcher batcher;
    private readonly string username, displayName, room;
    private string integrityDigest;

    public AgentLoop(IAgentTransport transport, EvidenceBatcher batcher, string username, string displayName, string room)
    {
        this.transport = transport; this.batcher = batcher; this.username = username; this.displayName = displayName; this.room = room; integrityDigest = "";
    }

    /// <summary>The digest reported in a heartbeat when no <see cref="IntegrityProvider"/> is set; empty.</summary>
    public string IntegrityDigest => integrityDigest;

    /// <summary>Computes the integrity digest reported in every heartbeat.</summary>
    public Func<CancellationToken, Task<string>>? IntegrityProvider { get; set; }

    /// <summary>The configuration revision reported in every heartbeat (<c>configRev</c>).</summary>
    public int ConfigRev { get; set; }

    /// <summary>Executes commands from the heartbeat responses; absent, they are ignored.</summary>
    public IAgentActions? Actions { get; set; }

    /// <summary>Refreshes the configuration when a heartbeat reports a newer <c>configRev</c> than the held
    /// one. The delegate owns applying the result; absent, a newer revision is ignored. A failure is
    /// recorded in evidence.</summary>
    public Func<int, CancellationToken, Task>? RefreshConfig { get; set; }

    /// <summary>The effective session end from every heartbeat response (<c>effectiveEnd</c>).</summary>
    public Action<DateTimeOffset>? EffectiveEndSeen { get; set; }

    /// <summary>Pushed after every heartbeat — the countdown and the state word on screen.</summary>
    public event EventHandler<BannerView>? BannerChanged;

    /// <summary>Beats on every interval until cancelled or a beat fails.</summary>
    public async Task RunAsync(string sessionToken, CancellationToken ct)
    {
        // The first beat comes one interval after start. Ticks that fall due while a beat is still
        // running are merged into one, and cancellation surfaces as OperationCanceledException.
        using var timer = new PeriodicTimer(Interval);
        while (await timer.WaitForNextTickAsync(ct)) await TickAsync(sessionToken, ct);
    }

    /// <summary>One beat + (when due) one evidence batch.</summary>
    public async Task TickAsync(string sessionToken, CancellationToken ct)
    {
        // An exception from the provider or the transport is not caught here and ends RunAsync.
        var digest = IntegrityProvider is { } provider ? await provider(ct) : IntegrityDigest;
        var response = await transport.HeartbeatAsync(new HeartbeatRequest(sessionToken, digest, ConfigRev, AgentVersion), ct);
        if (response is not null)
        {
            BannerChanged?.Invoke(this, BannerState.From(response.State, response.SecondsRemaining, username, displayName, room));
            EffectiveEndSeen?.Invoke(response.EffectiveEnd);
            if (Actions is { } actions)
                await CommandDispatcher.DispatchAsync(response.Commands, actions, RecordFailure, ct);
            // Only a strictly newer revision triggers a refresh. This loop never raises ConfigRev
            // itself, so every beat calls refresh again until the delegate or its caller stores
            // the new value.
            if (response.ConfigRev > ConfigRev && RefreshConfig is { } refresh)
            {
                // The loop's cancellation propagates out of the beat. Any other refresh error, a
                // timeout included, is recorded as evidence and the beat goes on to the flush.
                try { await refresh(response.ConfigRev, ct); }
                catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
                { RecordFailure(new AgentCommand(AgentCommandKind.RefreshConfig, null), ex); }
            }
        }
        // The evidence flush runs whether or not the heartbeat produced a response, so evidence
        // can still be sent when a beat's response is null.
        if (!batcher.ShouldFlush(DateTimeOffset.UtcNow)) return;
        var batch = batcher.Take();
        var outcome = await transport.SendEvidenceAsync(new EvidenceBatch(sessionToken, batch), ct);
        switch (outcome.Outcome)
        {
            case EvidenceResult.Accepted:
                // An Accepted outcome without an acknowledgement is handled as a failure, because
                // there is no chain hash to confirm up to.
                if (outcome.Ack is { } ack) batcher.OnAccepted(ack.LastAcceptedChainHash);
                else batcher.OnFailed();
                break;
            // A broken chain goes to OnRejected, which is kept separate from the ordinary failure
            // path used for every other outcome.
            case EvidenceResult.ChainBroken: batcher.OnRejected(); break;
            default: batcher.OnFailed(); break;
        }
    }

    /// <summary>A command that raised is recorded in evidence.</summary>
    private void RecordFailure(AgentCommand command, Exception error) => batcher.Add(
        DateTimeOffset.UtcNow, EvidenceKind.ProctorAction,
        EvidencePayload.Of(("event", "commandFailed"), ("command", command.Kind.ToString()), ("error", error.Message)));
}
