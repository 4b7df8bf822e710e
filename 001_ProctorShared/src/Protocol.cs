using System.Text.Json;
using System.Text.Json.Serialization;

namespace Proctor.Shared;

/// <summary>
/// Serialized by numeric value, so agents and server must share this exact member order; add new
/// states only at the end.
/// </summary>
public enum SessionState
{
    Bootstrap,
    WaitingForGame,
    Active,
    InMeasurementGap,
    WindowedOrMinimized,
    SecondInstance,
    Terminated
}

public sealed record LoginRequest(
    string AgentVersion,
    string DeviceFingerprint,
    string? Hostname,
    string? Owner,
    string WindowsUser,
    string Arrangement,
    string GdiArrangement,
    IReadOnlyList<string> Resolutions,
    long? GameRegFileTimeUtc,
    long? McqLogFileTimeUtc,
    ulong MachineId);

/// <summary>
/// LockedMachines defaults to null, so a response without that property still deserializes.
/// </summary>
public sealed record LoginResponse(
    string SessionToken,
    int AgentProtocolVersion,
    int MachineId,
    string Room,
    int ConfigRev,
    DateTimeOffset ServerUtc,
    string? FrozenLatestBuild,
    IReadOnlyList<string>? LockedMachines = null);

public sealed record ResumeRequest(string SessionToken, string AgentVersion);

/// <summary>
/// GapSeconds is a long count of seconds, separate from EffectiveEnd.
/// </summary>
public sealed record ResumeResponse(
    SessionState State,
    int ConfigRev,
    DateTimeOffset EffectiveEnd,
    long GapSeconds);

public sealed record HeartbeatRequest(
    string SessionToken,
    bool GameRunning,
    bool GameFocused,
    bool GameWindowed,
    bool GameMinimized,
    bool LauncherRunning,
    int GameInstances,
    double? GameWindowWidth,
    double? GameWindowHeight,
    double? GameClientWidth,
    double? GameClientHeight,
    double Dpi,
    string Arrangement,
    string GdiArrangement);

public sealed record HeartbeatResponse(
    bool Submit,
    bool HardBlock,
    string? HardBlockDetail,
    string? AnnounceText,
    string? AnnounceSeverity,
    long? AcknowledgementId);

public sealed record RestartRequest(string SessionToken, string By);

public sealed record EvidenceRow(string Source, string SourceKey, string Kind,
    string? ProcessName, string? WindowTitle, string? Detail,
    long? Seq, string? PrevHash, string? Mac, long? AgentCreatedMs);

public sealed record EvidenceBatch(string SessionToken, IReadOnlyList<EvidenceRow> Rows, string? AgentVersion);

public sealed record ConfigDocument(int Version, SigningPolicy Policy, IReadOnlyList<LabRoom> Rooms);

/// <summary>
/// CachedIp elements are typed as object, so deserialization yields JsonElement values rather than
/// concrete types; an absent property leaves null.
/// </summary>
public sealed record LabRoom(string RoomId, string Name, bool Active,
    IReadOnlyList<object>? CachedIp = null);

public sealed record SigningPolicy(bool Enabled, int GraceHours, int HeartbeatFloorSeconds);

public sealed record SignedConfig(string Payload, string Sig, int ExpiresInDays);

public sealed record AlertMarker(string Hive, string SubKey);
