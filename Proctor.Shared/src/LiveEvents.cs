/*
 * Lists agent command kinds; with no assigned values, each member's number is its zero-based
 * position.
 */
using System.Text.Json;

namespace Proctor.Shared;

public enum AgentCommandKind
{
    Reset,
    MapUpdate,
    LayoutUpdate,
    PickupUpdate,
    DirectoryUpdate,
    RefetchConfig,
    Lock,
    Unlock,
    UploadSecurityLog,
    EndSession,
    ShutdownMachine,
    Restart,
    RefreshConfig
}
