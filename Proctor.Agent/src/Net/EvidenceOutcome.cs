namespace Proctor.Agent.Net;

using Proctor.Shared;

/// <summary>
/// What the evidence upload produced. <see cref="EvidenceOutcome.Ack"/> is meaningful only when
/// <see cref="EvidenceOutcome.Outcome"/> is <see cref="EvidenceResult.Accepted"/>.
/// </summary>
public enum EvidenceResult
{
    Accepted,
    ChainBroken,
    Unauthorized,
    Retry
}

public sealed record EvidenceOutcome(EvidenceResult Outcome, EvidenceAck? Ack);
