/*
 * Declares the session states and two positional records for signing policy and alert markers;
 * records compare by value, so matching fields mean equal instances.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Proctor.Shared;

public enum SessionState
{
    Bootstrap,
    WaitingForGame,
    Active,
    InMeasurementGap,
    WindowedOrMinimized,
    SecondInstance,
    Terminated,
    Secure,
    Reconnecting
}

public sealed record SigningPolicy(bool Enabled, int GraceHours, int HeartbeatFloorSeconds);

public sealed record AlertMarker(string Hive, string SubKey);
