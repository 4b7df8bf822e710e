using System;

namespace Proctor.Shared;

/// <summary>Login payload sent by the agent.</summary>
public sealed record LoginRequest(
    string Username,
    string Password,
    string Campus,
    string Room,
    string AgentVersion,
    string? WindowsUser = null,
    string? BuildSha256 = null);

/// <summary>Server response to a login.</summary>
public sealed record LoginResponse(
    string SessionToken,
    int ConfigRev,
    DateTimeOffset EffectiveEnd,
    string DisplayName,
    Guid EventId);
