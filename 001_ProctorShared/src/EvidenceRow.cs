using System;

namespace Proctor.Shared;

/// <summary>
/// ChainHash must equal EvidenceChain.ComputeHash of At, Kind, PayloadJson and PrevHash.
/// </summary>
public sealed record EvidenceRow(DateTimeOffset At, EvidenceKind Kind, string PayloadJson,
                                 string PrevHash, string ChainHash);
