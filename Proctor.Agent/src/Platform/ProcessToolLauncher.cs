using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using Proctor.Agent.Core;
using Proctor.Agent.Tools;

namespace Proctor.Agent.Platform;

/// <summary>
/// Starts tools as processes through the shell, so a Desktop\Tools shortcut opens as it would
/// from Explorer, and remembers each by its tool id for the panel's running mark.
/// </summary>
public sealed class ProcessToolLauncher : IToolLauncher
{
    private readonly ConcurrentDictionary<string, Process> _started = new(StringComparer.Ordinal);

    public Task<bool> LaunchAsync(string toolId, string path, string workingDirectory, CancellationToken ct)
    {
        if (!TryStart(new ProcessStartInfo(path) { UseShellExecute = true, WorkingDirectory = workingDirectory }, out var process)
            || process is null)
        {
            return Task.FromResult(false);
        }
        // Registered at once, so the process watch never takes a tool the student opened for an
        // intruder.
        AgentChildren.Add(process.Id);
        _started[toolId] = process;
        return Task.FromResult(true);
    }

    public bool IsRunning(string toolId)
    {
        if (!_started.TryGetValue(toolId, out var process)) return false;
        try
        {
            return !process.HasExited;
        }
        catch (Exception e) when (e is InvalidOperationException or Win32Exception)
        {
            return false;
        }
    }

    public bool OpenFile(string path)
    {
        // The shell may hand the file to a program that is already running, which gives no
        // process back; the file is open all the same.
        if (!TryStart(new ProcessStartInfo(path) { UseShellExecute = true }, out var process)) return false;
        process?.Dispose();
        return true;
    }

    /// <summary>False when nothing could be started for the file.</summary>
    private static bool TryStart(ProcessStartInfo info, out Process? process)
    {
        try
        {
            process = Process.Start(info);
            return true;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or FileNotFoundException or PlatformNotSupportedException)
        {
            process = null;
            return false;
        }
    }
}
