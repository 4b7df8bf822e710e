using Avalonia.Controls;
using Microsoft.Extensions.Logging;
using Proctor.Agent.Tools;

namespace Proctor.Agent.Platform;

/// <summary>
/// What the session needs from the machine it runs on. Resolved once after sign-in
/// (<see cref="PlatformServices.Resolve"/>) and handed to everything that touches the machine.
/// </summary>
public interface IPlatformServices
{
    IFirewall Firewall { get; }

    ISecurityLog SecurityLog { get; }

    IToolLauncher ToolLauncher { get; }

    /// <summary>False where the machine cannot be locked down; no rules and no keep-alive task then.</summary>
    bool CanLockDown { get; }

    Task InstallKeepAliveAsync(DateTimeOffset until, IReadOnlyList<string> overrides, CancellationToken ct);

    Task RemoveKeepAliveAsync(CancellationToken ct);

    /// <summary>Null when it cannot be told whether the task is there.</summary>
    bool? KeepAlivePresent();

    Task WatchProcessesAsync(
        Func<int, bool> isGuardian, Action<string, int> killed, Action<ProcessSeen> started,
        Action<IReadOnlyList<string>> runningAtStart, Action<int> crashCopy, ILogger log, CancellationToken ct);

    Task ShutDownMachineAsync(CancellationToken ct);

    /// <summary>Null where there is no embedded browser.</summary>
    IBrowsingSurface? CreateBrowsingSurface(int filterPort);
}

/// <summary>The machine's firewall as the lockdown uses it.</summary>
public interface IFirewall
{
    Task EnableConnectionAuditingAsync(CancellationToken ct);

    Task ApplyLockdownAsync(IReadOnlyList<FirewallRule> rules, CancellationToken ct);

    /// <summary>The digest reported in every heartbeat.</summary>
    Task<string> CurrentRuleDigestAsync(CancellationToken ct);

    /// <summary>What has drifted since the lockdown, with what was repaired marked.</summary>
    Task<IReadOnlyList<FirewallFinding>> EnforceAsync(CancellationToken ct);

    Task RemoveLockdownAsync(CancellationToken ct);
}

/// <summary>The blocked connections the machine logged.</summary>
public interface ISecurityLog
{
    Task<string> ExportAsync(DateTimeOffset from, DateTimeOffset to, CancellationToken ct);
}

/// <summary>Reads what the OS holds about the firewall right now.</summary>
public interface IFirewallReader
{
    FirewallSnapshot Read();
}

/// <summary>An embedded browser: the control that shows it and the browser behind it.</summary>
public interface IBrowsingSurface
{
    Control Control { get; }

    IWebBrowser Browser { get; }

    event EventHandler? Ready;

    event EventHandler<Exception>? Failed;
}

/// <summary>The browser as the session governs it.</summary>
public interface IWebBrowser
{
    /// <summary>Asked before every navigation; false cancels it.</summary>
    Func<string, bool>? NavigationFilter { get; set; }

    event EventHandler<NavigationAttempt>? NavigationAttempted;

    event EventHandler<DownloadResult>? DownloadFinished;

    event EventHandler? PageLoaded;

    Task NavigateAsync(string url, CancellationToken ct);

    void GoBack();

    void Reload();

    /// <summary>A plain page that says <paramref name="message"/>.</summary>
    Task BlankAsync(string message, CancellationToken ct);

    Task SetSessionCookieAsync(string name, string value, string host, CancellationToken ct);
}
