using Avalonia.Controls;
using Microsoft.Extensions.Logging;
using Proctor.Agent.Tools;

namespace Proctor.Agent.Platform;

/// <summary>
/// The development build: the platform off Windows. Nothing is locked down, there is no keep-alive
/// task, no process watch and no embedded browser; tools still launch, so the workbench can be
/// used and tried.
/// </summary>
internal sealed class DevelopmentPlatformServices(ILoggerFactory loggers) : IPlatformServices
{
    private readonly ILogger _log = loggers.CreateLogger<DevelopmentPlatformServices>();

    public IFirewall Firewall { get; } = new OpenFirewall();

    public ISecurityLog SecurityLog { get; } = new NoSecurityLog();

    public IToolLauncher ToolLauncher { get; } = new ProcessToolLauncher();

    public bool CanLockDown => false;

    public Task InstallKeepAliveAsync(DateTimeOffset until, IReadOnlyList<string> overrides, CancellationToken ct) => Task.CompletedTask;

    public Task RemoveKeepAliveAsync(CancellationToken ct) => Task.CompletedTask;

    public bool? KeepAlivePresent() => null;

    public Task WatchProcessesAsync(
        Func<int, bool> isGuardian, Action<string, int> killed, Action<ProcessSeen> started,
        Action<IReadOnlyList<string>> runningAtStart, Action<int> crashCopy, ILogger log, CancellationToken ct)
        => Task.CompletedTask;

    public Task ShutDownMachineAsync(CancellationToken ct)
    {
        _log.LogWarning("The development build does not shut the machine down.");
        return Task.CompletedTask;
    }

    public IBrowsingSurface? CreateBrowsingSurface(int filterPort) => null;

    /// <summary>Locks nothing, so there is nothing to find or to remove.</summary>
    private sealed class OpenFirewall : IFirewall
    {
        public Task EnableConnectionAuditingAsync(CancellationToken ct) => Task.CompletedTask;

        public Task ApplyLockdownAsync(IReadOnlyList<FirewallRule> rules, CancellationToken ct) => Task.CompletedTask;

        public Task<string> CurrentRuleDigestAsync(CancellationToken ct) => Task.FromResult(FirewallDigest.Of([]));

        public Task<IReadOnlyList<FirewallFinding>> EnforceAsync(CancellationToken ct)
            => Task.FromResult<IReadOnlyList<FirewallFinding>>([]);

        public Task RemoveLockdownAsync(CancellationToken ct) => Task.CompletedTask;
    }

    /// <summary>There is no Security log to read here.</summary>
    private sealed class NoSecurityLog : ISecurityLog
    {
        public Task<string> ExportAsync(DateTimeOffset from, DateTimeOffset to, CancellationToken ct) => Task.FromResult("");
    }
}
