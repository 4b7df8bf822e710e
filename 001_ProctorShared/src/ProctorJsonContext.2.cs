using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Proctor.Shared;

// AOT-friendly source-generated JSON metadata covering every type
// Proctor puts on the wire.
[JsonSourceGenerationOptions(
    WriteIndented = false,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(ConfigDocument))]
[JsonSerializable(typeof(SignedConfig))]
[JsonSerializable(typeof(SiteEntry))]
[JsonSerializable(typeof(ToolEntry))]
[JsonSerializable(typeof(LoginRequest))]
[JsonSerializable(typeof(LoginResponse))]
[JsonSerializable(typeof(ResumeRequest))]
[JsonSerializable(typeof(ResumeResponse))]
[JsonSerializable(typeof(HeartbeatRequest))]
[JsonSerializable(typeof(HeartbeatResponse))]
[JsonSerializable(typeof(AgentCommand))]
[JsonSerializable(typeof(RestartRequest))]
[JsonSerializable(typeof(JournalList))]
[JsonSerializable(typeof(EvidenceRow))]
[JsonSerializable(typeof(EvidenceBatch))]
[JsonSerializable(typeof(EvidenceAck))]
[JsonSerializable(typeof(List<SiteEntry>))]
[JsonSerializable(typeof(List<ToolEntry>))]
[JsonSerializable(typeof(List<LabRoom>))]
public sealed partial class ProctorJsonContext : JsonSerializerContext;
