using System.Text.Json;
using System.Text.Json.Serialization;

namespace Proctor.Shared;

/// <summary>
/// Root of the signed configuration; Version, CacheAheadDays and the site and tool lists are all
/// carried inside SignedConfig's Signature pairing.
/// </summary>
public sealed record ConfigDocument(
    string Version,
    int CacheAheadDays,
    IReadOnlyList<SiteEntry> Sites,
    IReadOnlyList<ToolEntry> Tools);

/// <summary>
/// Signature travels beside Document rather than inside it, so the document can be serialized on
/// its own for signing.
/// </summary>
public sealed record SignedConfig(ConfigDocument Document, string Signature);

/// <summary>
/// UnlockAt and AssetHosts are nullable, so sites may omit both in JSON.
/// </summary>
public sealed record SiteEntry(
    string Id,
    string Url,
    string Label,
    bool Enabled,
    DateTimeOffset? UnlockAt,
    IReadOnlyList<string>? AssetHosts = null);

/// <summary>
/// SizeBytes and AssetSha256 describe the installer asset at InstallerUrl; Pictures may be absent.
/// </summary>
public sealed record ToolEntry(
    string Id,
    string Name,
    string Url,
    string InstallerUrl,
    long SizeBytes,
    string AssetSha256,
    bool Enabled,
    bool CacheAhead,
    IReadOnlyList<PictureTitle>? Pictures = null);

public sealed record PictureTitle(
    string Id,
    string Title,
    IReadOnlyList<PictureEntry> Pictures);

public sealed record PictureEntry(
    string Id,
    string Url,
    string Sha256,
    long SizeBytes,
    string Label,
    int SortOrder);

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
