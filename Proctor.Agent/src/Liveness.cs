using System.Runtime.Versioning;
using Proctor.Agent.Core;
using Proctor.Agent.Platform.Windows;

namespace Proctor.Agent;

/// <summary>
/// Two-way keep-alive between the agent and its guardian.
///
/// <para>
/// Each side heartbeats into the board and reads its partner's heartbeat each
/// beat. When the partner stops beating, the survivor confirms it is a
/// suspended copy of this binary and resumes it.
/// </para>
/// <para>
/// The agent hosts this watch itself, so a suspended guardian is resumed on the
/// first beat after the agent notices, without waiting for a scheduled task.
/// </para>
/// </summary>
public static class Liveness
{
    /// <summary>
    /// This is the beat interval. The gaps that PeerWatch and SelfFreeze judge are measured against
    /// it.
    /// </summary>
    private static readonly TimeSpan Loop = TimeSpan.FromMilliseconds(250);

    /// <summary>Set by <see cref="AgentExiting"/>, which only the agent calls.</summary>
    private static volatile bool _exiting;

    /// <summary>
    /// Raised on the agent when a new resume note shows that another process
    /// resumed it. Carries who resumed it and how long it was away.
    /// </summary>
    public static event EventHandler<(string By, TimeSpan Frozen)>? AgentSuspended;

    /// <summary>
    /// Raised on the agent when the gap between its own beats is long enough for
    /// <see cref="SelfFreeze"/> to call it a freeze and no resume note explains it.
    /// </summary>
    public static event EventHandler<TimeSpan>? AgentFrozen;

    /// <summary>Raised on the agent when it was the process that found the guardian suspended.</summary>
    public static event EventHandler<TimeSpan>? GuardianSuspended;

    /// <summary>Runs on the agent.</summary>
    public static void StartAsAgent(string exePath) => Start(exePath, agent: true);

    /// <summary>Runs on the guardian.</summary>
    public static void StartAsGuardian(string exePath) => Start(exePath, agent: false);

    /// <summary>
    /// The agent is about to leave. Clear its pid slot so leaving reads as a
    /// change rather than as a hang.
    /// </summary>
    public static void AgentExiting()
    {
        using var board = LivenessBoard.Open();
        if (board is null) return;
        // A zero pid never passes IsSuspendedCopy, so a partner reading this slot will not try to
        // resume an agent that has gone. The beat loop no longer writes the pid back.
        _exiting = true;
        board.Write(LivenessBoard.AgentPid, 0);
    }

    /// <summary>
    /// Resume every suspended binary that answers to <paramref name="exePath"/>,
    /// for a launch that is closing somebody else's suspension rather than
    /// arranging one.
    /// </summary>
    /// <remarks>
    /// A resumed agent is also noted on the board, so the agent learns it was
    /// suspended and who resumed it.
    /// </remarks>
    public static void ResumeAnySuspended(string exePath)
    {
        using var board = LivenessBoard.Open();
        if (board is null) return;
        var now = Environment.TickCount64;

        // Take the agent first.
        var agent = board.Read(LivenessBoard.AgentPid);
        if (LivenessBoard.IsSuspendedCopy(agent, exePath))
        {
            var away = now - board.Read(LivenessBoard.AgentHeartbeat);
            // The note is written only when the resume succeeded. Caller code 2 tells the agent it
            // was resumed by this path and not by the guardian.
            if (LivenessBoard.Resume(agent)) board.NoteAgentResumed(away, 2);
        }

        var guardian = board.Read(LivenessBoard.GuardianPid);
        // The guardian is only resumed, with no note, because no process reports guardian
        // suspensions from this path.
        if (LivenessBoard.IsSuspendedCopy(guardian, exePath)) LivenessBoard.Resume(guardian);
    }

    private static void Start(string exePath, bool agent)
    {
        // This is a background thread, so it never keeps the process alive after Main returns.
        // Highest priority keeps the beat regular under load.
        var thread = new Thread(() => Run(exePath, agent))
        {
            IsBackground = true,
            Priority = ThreadPriority.Highest,
            Name = agent ? "Liveness (agent)" : "Liveness (guardian)"
        };
        thread.Start();
    }

    [SupportedOSPlatform("windows")]
    private static void Run(string exePath, bool agent)
    {
        var board = LivenessBoard.Open();
        if (board is null) return;

        // Role is decided at startup and never changes, so the slots are picked
        // once here rather than on every beat.
        int myBeat, myPid, peerBeat, peerPid;
        if (!agent) (myBeat, myPid, peerBeat, peerPid) = (LivenessBoard.GuardianHeartbeat, LivenessBoard.GuardianPid, LivenessBoard.AgentHeartbeat, LivenessBoard.AgentPid);
        else (myBeat, myPid, peerBeat, peerPid) = (LivenessBoard.AgentHeartbeat, LivenessBoard.AgentPid, LivenessBoard.GuardianHeartbeat, LivenessBoard.GuardianPid);

        var peer = new PeerWatch();

        var last = Environment.TickCount64;
        // This starts from the current note id, so notes written before this process started are
        // never reported as its own suspension.
        var notesSeen = board.Read(LivenessBoard.ResumeNoteId);
        // The beat and pid are written before the first sleep, so the partner sees this process as
        // soon as the thread starts.
        board.Write(myBeat, last);
        board.Write(myPid, Environment.ProcessId);

        while (true)
        {
            Thread.Sleep(Loop);
            var now = Environment.TickCount64;
            // Elapsed time since the previous beat, measured with the monotonic tick count. It is
            // normally about Loop; a much larger value means this thread itself was stopped.
            var gap = now - last;
            last = now;

            board.Write(myBeat, now);
            // The pid is rewritten every beat, not only at startup, so a slot taken by a relaunch
            // is restored on the next beat; a slot cleared by AgentExiting stays cleared.
            if (!_exiting) board.Write(myPid, Environment.ProcessId);

            try
            {
                // Only the agent checks itself, because only the agent raises the self-suspension
                // events.
                if (agent) notesSeen = CheckSelf(board, gap, notesSeen);
                CheckPeer(board, peer, now, gap, peerBeat, peerPid, exePath, agent);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Missing one beat is preferable to the watchdog dying.
            }
        }
    }

    /// <remarks>
    /// A fresh resume note says directly that this process was suspended and by
    /// whom. Without one, a gap too long for the loop to explain is reported as
    /// a freeze.
    /// </remarks>
    [SupportedOSPlatform("windows")]
    private static long CheckSelf(LivenessBoard board, long gap, long notesSeen)
    {
        var note = board.Read(LivenessBoard.ResumeNoteId);
        // The note id changes whenever someone records a resume. Comparing it with the last id
        // seen makes each note raise AgentSuspended once, and a note takes precedence over the
        // freeze check.
        if (note != notesSeen)
        {
            // The loop's own gap and the resumer's measured absence can differ, so the larger of
            // the two is reported. A 250 ms beat after a 40 s suspension still reports at least 40
            // s.
            var away = TimeSpan.FromMilliseconds(Math.Max(gap, board.Read(LivenessBoard.ResumeNoteAway)));
            // Only ResumeAnySuspended writes 2 here. The guardian's watch writes 1, so any value
            // other than 2 is attributed to the guardian.
            var caller = board.Read(LivenessBoard.ResumeNoteCaller) == 2 ? "keepAliveTask" : "guardian";
            AgentSuspended?.Invoke(null, (caller, away));
        }
        else if (SelfFreeze.IsFreeze(gap))
        {
            AgentFrozen?.Invoke(null, TimeSpan.FromMilliseconds(gap));
        }
        // The caller keeps this id as notesSeen, so the same note is not reported again on the
        // next beat.
        return note;
    }

    /// <summary>
    /// One beat on the question "is my partner gone, and if so is it the kind of
    /// gone I can do something about". The confirmation window and the question of
    /// whether the loop itself just went cold are <see cref="PeerWatch"/>'s to get
    /// right; here only the acting on its answer lives.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static void CheckPeer(LivenessBoard board, PeerWatch peer, long now, long gap, int peerBeat, int peerPid, string exePath, bool agent)
    {
        var peerLastBeat = board.Read(peerBeat);
        // PeerWatch decides from the stale heartbeat and this loop's own gap whether the partner
        // has been quiet long enough to act on.
        if (!peer.Observe(now, gap, peerLastBeat)) return;

        var pid = board.Read(peerPid);
        // This acts only on a pid that is a suspended copy of this binary. A cleared slot (0) or
        // an unrelated process is left alone.
        if (!LivenessBoard.IsSuspendedCopy(pid, exePath)) return;

        // Time since the partner's last beat, taken before resuming while its heartbeat is still
        // stale.
        var away = now - peerLastBeat;
        if (!LivenessBoard.Resume(pid)) return;

        // The window closing is not enough on its own to report the resume:
        // see <see cref="PeerWatch.Confirmed"/>.
        if (!peer.Confirmed()) return;

        if (agent) GuardianSuspended?.Invoke(null, TimeSpan.FromMilliseconds(away));
        else board.NoteAgentResumed(away, 1);
    }
}
