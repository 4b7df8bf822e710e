using System;
using System.Text.Json;

namespace Proctor.Agent.Platform;

/// <summary>A firewall rule: which program it governs, and where that program
/// may talk to.</summary>
public sealed record FirewallRule(
    string Name,
    string ProgramPath,
    string RemoteAddress,
    int    RemotePort);

/// <summary>One process, as the watchdog saw it.</summary>
public sealed record ProcessSeen(string Name, string Path, int Pid, bool ByTool);

/// <summary>
/// At, Url and Allowed together record one page navigation and whether it went through.
/// </summary>
public sealed record NavigationAttempt(DateTimeOffset At, string Url, bool Allowed);
public sealed record ResourceRequest(DateTimeOffset At, string Url, string Method);
/// <summary>
/// Reason is null when nothing needs explaining; MarkRemoved records whether the mark was taken off
/// the saved file.
/// </summary>
public sealed record DownloadResult(
    DateTimeOffset At, string Url, string Path, bool Completed, string? Reason, bool MarkRemoved);
