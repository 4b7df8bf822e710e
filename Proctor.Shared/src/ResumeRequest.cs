using System;

namespace Proctor.Shared;

/// <summary>
/// Request to resume an existing session, identified by the token from a prior login.
/// </summary>
public sealed record ResumeRequest(string SessionToken, string AgentVersion);

/// <summary>Server response to a resume request.</summary>
public sealed record ResumeResponse(
    SessionState State,
    int ConfigRev,
    DateTimeOffset EffectiveEnd,
    long GapSeconds);
