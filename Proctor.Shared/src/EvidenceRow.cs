using System;

namespace Proctor.Shared;

/// <summary>
/// ChainHash must equal EvidenceChain.ComputeHash of At, Kind, PayloadJson and PrevHash.
/// </summary>
public sealed record EvidenceRow(DateTimeOffset At, EvidenceKind Kind, string PayloadJson,
                                 string PrevHash, string ChainHash);

/// <summary>
/// What a row records. Sent by number on the wire and hashed by name (EvidenceChain), so members
/// are only ever added at the end and never renamed.
/// </summary>
public enum EvidenceKind
{
    ReconciliationMarker,
    Network,
    Activity,
    Tamper,
    Navigation,
    SecurityLog,
    CrashDump,
    ProctorAction,
    Warning,
    Info,
    Event
}
