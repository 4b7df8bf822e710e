namespace Proctor.Agent.Platform.Windows.Enforcement;

using Core;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;

/// <summary>
/// Watches the process list for the session: what was running at sign-in, what starts later,
/// anything else running from the agent's own path, and Windows Error Reporting catching one of
/// the tool's own processes as it crashes.
/// </summary>
[SupportedOSPlatform("windows")]
public static class ProcessWatcher
{
    private static readonly TimeSpan LookEvery = TimeSpan.FromSeconds(1);

    /// <summary>
    /// PROCESS_QUERY_LIMITED_INFORMATION: enough for the image path and the command line, and
    /// granted for far more processes than full query access.
    /// </summary>
    private const uint QueryLimitedInformation = 0x1000;

    /// <summary>The PROCESSINFOCLASS that returns a process's command line as a UNICODE_STRING.</summary>
    private const int ProcessCommandLineInformation = 60;

    /// <summary>A command line is at most 32767 UTF-16 characters, plus the UNICODE_STRING before it.</summary>
    private const int MaxCommandLineBytes = 32768 * 2 + 64;

    /// <summary>WerFault.exe names the process it is reporting on after <c>-p</c>.</summary>
    private static readonly Regex CrashingPid = new(@"(?:^|\s)-p\s+(\d+)", RegexOptions.CultureInvariant);

    public static async Task RunAsync(
        string owner, Func<int, bool> isGuardian, Action<string, int> killed, Action<ProcessSeen> started,
        Action<IReadOnlyList<string>> runningAtStart, Action<int> crashCopy, ILogger log, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(owner);
        ArgumentNullException.ThrowIfNull(isGuardian);
        ArgumentNullException.ThrowIfNull(killed);
        ArgumentNullException.ThrowIfNull(started);
        ArgumentNullException.ThrowIfNull(runningAtStart);
        ArgumentNullException.ThrowIfNull(crashCopy);
        ArgumentNullException.ThrowIfNull(log);

        var self = Environment.ProcessId;
        bool IsTools(int pid) => pid == self || isGuardian(pid) || AgentChildren.Contains(pid);

        var known = new HashSet<int>();
        // A process is judged one look after it is first seen, not at once: a spawn site registers
        // its child in AgentChildren only after Process.Start returns, and the child is in the
        // process list before that. Judged at first sight, one of the tool's own children could
        // be reported as not the tool's, or killed as an impostor.
        var pending = new Dictionary<int, Sighting>();
        var first = true;
        using var timer = new PeriodicTimer(LookEvery);
        do
        {
            var processes = Process.GetProcesses();
            try
            {
                var byPid = processes.ToDictionary(p => p.Id);
                foreach (var (pid, seen) in pending)
                {
                    if (!seen.AtStart)
                    {
                        started(new ProcessSeen(seen.Name, seen.Path, pid, ByTool: AgentChildren.Contains(pid)));
                    }

                    if (seen.Crashing is { } crashing && IsTools(crashing))
                    {
                        crashCopy(crashing);
                    }

                    if (byPid.TryGetValue(pid, out var process)
                        && string.Equals(seen.Path, owner, StringComparison.OrdinalIgnoreCase)
                        && !IsTools(pid))
                    {
                        KillImpostor(process, owner, killed, log);
                    }
                }

                pending.Clear();

                if (first)
                {
                    runningAtStart(processes
                        .Select(p => p.ProcessName)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .Order(StringComparer.OrdinalIgnoreCase)
                        .ToList());
                }

                foreach (var process in processes)
                {
                    if (!known.Contains(process.Id))
                    {
                        pending[process.Id] = Sight(process, atStart: first);
                    }
                }

                known = [.. byPid.Keys];
                first = false;
            }
            finally
            {
                foreach (var process in processes)
                {
                    process.Dispose();
                }
            }
        }
        while (await timer.WaitForNextTickAsync(ct));
    }

    /// <summary>
    /// What is needed later, taken while the process is there: WerFault in particular has often
    /// exited by the next look.
    /// </summary>
    private static Sighting Sight(Process process, bool atStart)
    {
        // The name comes from the process list itself and needs no access; the path does, and is
        // left empty where it is refused or the process has already gone.
        var name = process.ProcessName;
        var path = ImagePath(process.Id) ?? "";
        int? crashing = null;
        if (string.Equals(name, "WerFault", StringComparison.OrdinalIgnoreCase)
            && CommandLine(process.Id) is { } commandLine
            && CrashingPid.Match(commandLine) is { Success: true } match
            && int.TryParse(match.Groups[1].ValueSpan, NumberStyles.None, CultureInfo.InvariantCulture, out var pid))
        {
            crashing = pid;
        }

        return new Sighting(name, path, crashing, atStart);
    }

    private static void KillImpostor(Process process, string owner, Action<string, int> killed, ILogger log)
    {
        // Read again, so a pid reused since the first look is never killed for what its previous
        // owner was.
        var path = ImagePath(process.Id);
        if (path is null || !string.Equals(path, owner, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            process.Kill();
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or NotSupportedException)
        {
            // Refused, or gone by itself.
            log.LogDebug(e, "Could not kill {Pid} running from the tool's own path", process.Id);
            return;
        }

        log.LogWarning("Killed {Pid}: another program running from the tool's own path", process.Id);
        killed(path, process.Id);
    }

    /// <summary>The full Win32 path of the process's image; null where access is refused or it has gone.</summary>
    private static string? ImagePath(int pid)
    {
        using var handle = OpenProcess(QueryLimitedInformation, inheritHandle: false, pid);
        if (handle.IsInvalid)
        {
            return null;
        }

        // MAX_PATH covers nearly every image; a long-path one gets the most Windows allows.
        foreach (var capacity in new[] { 1024, 32768 })
        {
            var buffer = new char[capacity];
            var size = buffer.Length;
            if (QueryFullProcessImageName(handle, 0, buffer, ref size))
            {
                return new string(buffer, 0, size);
            }
        }

        return null;
    }

    /// <summary>
    /// Another process's command line, which .NET does not expose: ntdll hands it over with limited
    /// query access, where reading it out of the process's memory would need far more.
    /// </summary>
    private static string? CommandLine(int pid)
    {
        using var handle = OpenProcess(QueryLimitedInformation, inheritHandle: false, pid);
        if (handle.IsInvalid)
        {
            return null;
        }

        // The first call, with no buffer, only says how large one has to be.
        _ = NtQueryInformationProcess(handle, ProcessCommandLineInformation, IntPtr.Zero, 0, out var needed);
        if (needed <= 0 || needed > MaxCommandLineBytes)
        {
            return null;
        }

        var buffer = Marshal.AllocHGlobal(needed);
        try
        {
            if (NtQueryInformationProcess(handle, ProcessCommandLineInformation, buffer, needed, out _) < 0)
            {
                return null;
            }

            // UNICODE_STRING: a length in bytes, then, aligned to pointer size, a pointer to the
            // text, which sits in the same buffer.
            var length = (ushort)Marshal.ReadInt16(buffer);
            var text = Marshal.ReadIntPtr(buffer, IntPtr.Size);
            return text == IntPtr.Zero ? null : Marshal.PtrToStringUni(text, length / 2);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern SafeProcessHandle OpenProcess(uint desiredAccess, bool inheritHandle, int processId);

    [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern bool QueryFullProcessImageName(SafeProcessHandle process, uint flags, [Out] char[] exeName, ref int size);

    [DllImport("ntdll.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int NtQueryInformationProcess(
        SafeProcessHandle process, int processInformationClass, IntPtr processInformation, int processInformationLength, out int returnLength);

    /// <summary>A process as first seen, kept until the next look judges it.</summary>
    /// <param name="Crashing">For a WerFault, the pid of the process it reports on.</param>
    private sealed record Sighting(string Name, string Path, int? Crashing, bool AtStart);
}
