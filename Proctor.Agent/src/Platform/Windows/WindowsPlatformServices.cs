namespace Proctor.Agent.Platform.Windows;

using Core;
using Enforcement;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Runtime.Versioning;

/// <summary>
/// The Windows platform services.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsPlatformServices : IPlatformServices
{
    private readonly KeepAliveTask _keepAlive;

    public WindowsPlatformServices(ILoggerFactory loggers)
    {
        ArgumentNullException.ThrowIfNull(loggers);
        Firewall = new NetshFirewall(loggers.CreateLogger<NetshFirewall>(), new RegistryFirewallReader());
        SecurityLog = new EventLogReader(loggers.CreateLogger<EventLogReader>());
        ToolLauncher = new ProcessToolLauncher();
        _keepAlive = new KeepAliveTask(loggers.CreateLogger<KeepAliveTask>());
    }

    public Task InstallKeepAliveAsync(DateTimeOffset until, IReadOnlyList<string> overrides, CancellationToken ct)
    {
        return _keepAlive.InstallAsync(until, overrides, ct);
    }

    public Task RemoveKeepAliveAsync(CancellationToken ct)
    {
        return _keepAlive.RemoveAsync(ct);
    }

    public bool? KeepAlivePresent() => KeepAliveTask.IsPresent();

    public IFirewall Firewall { get; }

    public ISecurityLog SecurityLog { get; }

    public Proctor.Agent.Tools.IToolLauncher ToolLauncher { get; }

    public bool CanLockDown => true;

    public Task WatchProcessesAsync(Func<int, bool> isGuardian, Action<string, int> killed, Action<ProcessSeen> started, Action<IReadOnlyList<string>> runningAtStart, Action<int> crashCopy, ILogger log, CancellationToken ct)
    {
        // Without a known executable path there is no owner to watch for, so watching is skipped
        // rather than started.
        var owner = Environment.ProcessPath;
        return owner is null
            ? Task.CompletedTask
            : ProcessWatcher.RunAsync(owner, isGuardian, killed, started, runningAtStart, crashCopy, log, ct);
    }

    /// <summary>
    /// Shuts the machine down through shutdown.exe after a five-second notice to the candidate.
    /// </summary>
    public Task ShutDownMachineAsync(CancellationToken ct)
    {
        var startInfo = new ProcessStartInfo("shutdown.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList rather than an Arguments string, so the notice's commas and spaces
        // cannot be mangled by quoting rules the agent author did not write.
        foreach (var argument in new[] { "/s", "/f", "/t", "5", "/c", "An invigilator has stopped your exam. Put your hand up." })
        {
            startInfo.ArgumentList.Add(argument);
        }
        // Registered the moment it spawns rather than once it exits, so the guardian never
        // closes it.
        using var process = Process.Start(startInfo);
        if (process is not null)
        {
            // If Process.Start returns null, nothing is registered and the method still completes
            // as if it had started.
            AgentChildren.Add(process.Id);
        }
        return Task.CompletedTask;
    }

    public IBrowsingSurface CreateBrowsingSurface(int filterPort)
    {
        return new WindowsBrowsingSurface(filterPort);
    }
}
