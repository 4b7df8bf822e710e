using Proctor.Shared;

namespace Proctor.Agent.Core;

// The agent's write-behind buffer for evidence. Event handlers must not wait on network I/O, so they
// Add() and return; the heartbeat loop decides when to flush and carries the rows in that cadence's
// own request.
public sealed class EvidenceBatcher
{
    /// <summary>
    /// A row waits at most 15 seconds before ShouldFlush asks for a flush, even with few rows.
    /// </summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromSeconds(15);

    private readonly List<EvidenceRow> _pending;
    private readonly List<EvidenceRow> _inFlight;
    private readonly Lock _gate;
    private string _head;
    private DateTimeOffset? _oldest;

    public EvidenceBatcher(string startingHead)
    {
        _pending = [];
        _inFlight = [];
        _gate = new Lock();
        _head = startingHead;
    }

    // Set once the server has rejected a batch and never cleared: a client that could not continue
    // the chain it sent cannot continue it honestly, and unsetting this would let it quietly invent
    // a new one. The offline period is then a flagged gap, not a recomputed chain.
    public bool IsChainBroken { get; private set; }

    public string Head
    {
        get { lock (_gate) return _head; }
    }

    public void Add(DateTimeOffset at, EvidenceKind kind, string payloadJson)
    {
        lock (_gate)
        {
            // Once broken, new events are dropped rather than chained onto a head the server did
            // not accept.
            if (IsChainBroken) return;
            var hash = EvidenceChain.ComputeHash(at, kind, payloadJson, _head);
            // Each row records the previous head, then becomes the head, so rows must be added
            // under the lock in order.
            _pending.Add(new EvidenceRow(at, kind, payloadJson, _head, hash));
            _head = hash;
            _oldest ??= at;
        }
    }

    public bool ShouldFlush(DateTimeOffset now)
    {
        lock (_gate)
        {
            if (IsChainBroken) return false;
            var total = _inFlight.Count + _pending.Count;
            if (total == 0) return false;
            // Flushes at 100 rows in total or once the oldest row reaches MaxAge.
            return total >= 100 || (Oldest() is { } o && now - o >= MaxAge);
        }
    }

    public IReadOnlyList<EvidenceRow> Take()
    {
        lock (_gate)
        {
            // Pending rows join any in-flight ones, so a retry after a failed send resends the
            // earlier rows first, in chain order.
            _inFlight.AddRange(_pending);
            _pending.Clear();
            return _inFlight.ToArray();
        }
    }

    public void OnAccepted(string newHead)
    {
        lock (_gate)
        {
            _inFlight.Clear();
            // The head comes from the server's reply, not from the last row sent, unless rows were
            // added during the upload: those already chain on from the rows sent, and so must the next.
            if (_pending.Count == 0) _head = newHead;
            // Rows added during the upload become the age basis for the next flush.
            _oldest = _pending.Count > 0 ? _pending[0].At : null;
        }
    }

    /// <summary>
    /// Nothing is cleared on a transient failure: the in-flight rows stay and the next Take resends
    /// them.
    /// </summary>
    public void OnFailed()
    {
    }

    public void OnRejected()
    {
        lock (_gate) IsChainBroken = true;
    }

    /// <summary>
    /// In-flight rows are older than pending ones, so their first row sets the age when present.
    /// </summary>
    private DateTimeOffset? Oldest() => _inFlight.Count > 0 ? _inFlight[0].At : _oldest;
}
