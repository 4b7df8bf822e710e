/*
 * Immutable records define the messages for evidence batches and their acknowledgements, restarts,
 * agent commands, heartbeats and journal listings, and one static helper joins two digest strings
 * into a single combined integrity digest.
 */
using System;
using System.Collections.Generic;

namespace Proctor.Shared;

public sealed record EvidenceBatch(
    string SessionToken,
    IReadOnlyList<EvidenceRow> Rows
);

public sealed record EvidenceAck(
    string LastAcceptedChainHash,
    int AcceptedCount
);

public sealed record RestartRequest(
    string SessionToken,
    string By
);

public sealed record AgentCommand(
    AgentCommandKind Kind,
    string? Argument
);

public sealed record HeartbeatRequest(
    string SessionToken,
    string IntegrityDigest,
    int ConfigRev,
    string AgentVersion
);

public sealed record HeartbeatResponse(
    SessionState State,
    int ConfigRev,
    DateTimeOffset EffectiveEnd,
    long SecondsRemaining,
    IReadOnlyList<AgentCommand> Commands
);

public static class IntegrityDigestFormat
{
    /// <summary>
    /// Throws ArgumentNullException if either part is null; otherwise it concatenates both behind
    /// fixed prefixes with a bar between them, so Of("ab", "cd") returns "bin:ab|fw:cd".
    /// </summary>
    public static string Of(
        string binarySha256,
        string firewallRuleDigest
    )
    {
        ArgumentNullException.ThrowIfNull(binarySha256);
        ArgumentNullException.ThrowIfNull(firewallRuleDigest);
        return "bin:" + binarySha256 + "|fw:" + firewallRuleDigest;
    }
}

public sealed record JournalList(
    bool Published,
    IReadOnlyList<JournalFileLink> Files
);
