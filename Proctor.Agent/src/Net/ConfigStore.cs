namespace Proctor.Agent.Net;

using Proctor.Shared;

/// <summary>
/// The agent's current config document. Accepts a new one only when its Ed25519 signature
/// is valid under the Server's key and the revision is greater than the current one,
/// an upload rejected silently is no evidence of exam conduct.
/// </summary>
/// <remarks>
/// update may be async, but its body must be synchronous: reviewable as straight-line code,
/// no interleaved read from another thread mid-apply.
/// </remarks>
public sealed class ConfigStore
{
    /// <summary>
    /// The closed posture, current until a config arrives. Nothing is allowed and the launcher
    /// is disabled by design, not merely because the server is unreachable. A monitored machine
    /// that cannot be told what to permit permits nothing.
    /// </summary>
    private static readonly ConfigDocument Closed = new(
        EventId: Guid.Empty,
        Rev: 0,
        Sites: [],
        Tools: [],
        Order: null);

    private readonly string _publicKeyBase64;
    private readonly Guid _eventId;
    private readonly Lock _gate = new();

    public ConfigStore(string publicKeyBase64, Guid eventId)
    {
        _publicKeyBase64 = publicKeyBase64;
        _eventId = eventId;
        // Until a verified config arrives, Current is the closed document with revision 0, so the
        // first accepted config must carry revision 1 or higher.
        Current = Closed;
    }

    /// <summary>The current config document, read by the enforcement threads and the allowlist scanner.</summary>
    public ConfigDocument Current { get; private set; }

    public bool TryAccept(SignedConfig signed)
    {
        ArgumentNullException.ThrowIfNull(signed);
        // The revision check and the assignment run under one lock, so two configs arriving
        // together cannot both pass the check against the same old revision.
        using var _ = _gate.EnterScope();

        // A revision equal to the current one is refused too, so a replay of the config already
        // applied is never re-applied.
        if (signed.Document.Rev <= Current.Rev)
        {
            return false; // an older config replayed by whatever is in the network path
        }
        // The event check runs before the signature check, so a config for another exam is refused
        // without spending a verification on it.
        if (signed.Document.EventId != _eventId)
        {
            return false; // a config signed for a different exam
        }
        if (!ConfigSigner.Verify(signed.Document, signed.Signature, _publicKeyBase64))
        {
            return false; // does not verify against the Server's public key, treated as absent
        }

        // Current changes only after all three checks pass; any refusal leaves the previous
        // document in force.
        Current = signed.Document;
        return true;
    }
}
