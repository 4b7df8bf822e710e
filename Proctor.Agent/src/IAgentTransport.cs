using Proctor.Agent.Net;
using Proctor.Shared;

namespace Proctor.Agent;

/// <summary>
/// The two calls the heartbeat loop and the shutdown marker make to the server, kept apart from
/// <see cref="ProctorClient"/> so the loop can be driven without one.
/// </summary>
public interface IAgentTransport
{
    /// <summary>Null when the server could not be reached this beat.</summary>
    Task<HeartbeatResponse?> HeartbeatAsync(HeartbeatRequest request, CancellationToken ct);

    Task<EvidenceOutcome> SendEvidenceAsync(EvidenceBatch batch, CancellationToken ct);
}
