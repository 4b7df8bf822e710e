namespace Proctor.Shared;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Source-generated <see cref="JsonSerializerContext"/> covering the shared
/// contracts. Centralised here so every consumer shares one set of type info
/// instead of relying on reflection-based serialization at runtime.
/// </summary>
[JsonSourceGenerationOptions(
    WriteIndented = false,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    PropertyNameCaseInsensitive = true)]

// Top-level envelopes and contracts.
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

// Collection types serialized directly as top-level values. Without these,
// the generator won't emit metadata for `List<T>` and runtime calls to
// `JsonSerializer.Serialize<List<SiteEntry>>` (and friends) throw
// System.NotSupportedException.
[JsonSerializable(typeof(List<SiteEntry>))]
[JsonSerializable(typeof(List<ToolEntry>))]
[JsonSerializable(typeof(List<LabRoom>))]
public sealed partial class ProctorJsonContext : JsonSerializerContext;
