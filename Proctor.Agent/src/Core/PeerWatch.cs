namespace Proctor.Agent.Core;

// Watches a companion process's heartbeat counter. A beat that has not changed for two seconds
// while this process's own loop is running on time means the peer has stalled; a late loop of our
// own restarts the wait, so our own hiccup is never blamed on the peer.
public sealed class PeerWatch
{
    private long _lastBeat = -1;
    private long _unchangedSince = -1;

    // True from a confirmed stall until the peer's beat moves again, so one stall is one incident.
    public bool InIncident { get; private set; }

    public bool Observe(long nowMs, long ownLoopGapMs, long peerBeatMs)
    {
        // A zero or negative beat, a changed beat, our own loop gap over one second, or the first
        // sample restarts the two-second wait.
        if (peerBeatMs <= 0 || peerBeatMs != _lastBeat || ownLoopGapMs > 1000 || _unchangedSince < 0)
        {
            // Only a moving beat ends an incident; our own late loop restarts the wait but keeps
            // the incident.
            if (peerBeatMs != _lastBeat) InIncident = false;
            _lastBeat = peerBeatMs;
            _unchangedSince = nowMs;
            return false;
        }
        // Example: the beat stays the same from 10000 ms and our loop stays on time, so this first
        // returns true at 12000 ms.
        return nowMs - _unchangedSince >= 2000;
    }

    // True only for the first confirmation of an incident.
    public bool Confirmed()
    {
        if (InIncident) return false;
        InIncident = true;
        return true;
    }
}
