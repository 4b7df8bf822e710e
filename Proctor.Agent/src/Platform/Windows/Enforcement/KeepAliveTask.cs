namespace Proctor.Agent.Platform.Windows.Enforcement;

using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System.Globalization;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Principal;
using System.Text;

/// <summary>
/// The scheduled task that launches this binary with <c>--ensure-running</c> every minute, so an
/// agent and guardian that were both killed, or suspended, come back without anyone at the machine.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class KeepAliveTask(ILogger log)
{
    /// <summary>In the root folder, which a standard user may write to for their own tasks.</summary>
    private const string TaskName = "ProctorAgent-KeepAlive";

    /// <summary>Where the Task Scheduler service keeps a key for each registered task by its path.</summary>
    private const string TaskCacheTree = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Schedule\\TaskCache\\Tree\\";

    private static readonly string Schtasks = Path.Combine(Environment.SystemDirectory, "schtasks.exe");

    /// <summary>
    /// Registers the task, replacing one already there, to run until <paramref name="until"/>.
    /// Throws with schtasks' own words when it refuses.
    /// </summary>
    public async Task InstallAsync(DateTimeOffset until, IReadOnlyList<string> overrides, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(overrides);
        var exe = Environment.ProcessPath
            ?? throw new InvalidOperationException("The agent's own path is not known, so the task would have nothing to start.");

        string user;
        using (var identity = WindowsIdentity.GetCurrent())
        {
            // The SID rather than DOMAIN\name, which a rename would break.
            user = identity.User?.Value ?? identity.Name;
        }

        var xml = KeepAliveTaskXml.Build(exe, overrides, user, DateTimeOffset.Now, until);
        var file = Path.Combine(Path.GetTempPath(), "ProctorAgent-KeepAlive-" + Guid.NewGuid().ToString("N") + ".xml");
        try
        {
            // UTF-16 with its byte order mark, as the XML declaration says.
            await File.WriteAllTextAsync(file, xml, Encoding.Unicode, ct);
            var (exitCode, output) = await SystemTool.RunAsync(Schtasks, ["/Create", "/TN", TaskName, "/XML", file, "/F"], ct);
            if (exitCode != 0)
            {
                throw new InvalidOperationException(
                    "schtasks exited with " + exitCode.ToString(CultureInfo.InvariantCulture) + ": " + output);
            }

            log.LogInformation("Keep-alive task registered until {Until}", until.ToString("O", CultureInfo.InvariantCulture));
        }
        finally
        {
            // The definition holds the binary's path and options and has no use once registered.
            try
            {
                File.Delete(file);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                log.LogDebug(e, "Could not delete {File}", file);
            }
        }
    }

    /// <summary>
    /// Deletes the task. Throws with schtasks' own words when it refuses and the task is still
    /// there; a task already gone is what was asked for.
    /// </summary>
    public async Task RemoveAsync(CancellationToken ct)
    {
        var (exitCode, output) = await SystemTool.RunAsync(Schtasks, ["/Delete", "/TN", TaskName, "/F"], ct);
        if (exitCode == 0 || IsPresent() == false)
        {
            log.LogInformation("Keep-alive task removed");
            return;
        }

        throw new InvalidOperationException(
            "schtasks exited with " + exitCode.ToString(CultureInfo.InvariantCulture) + ": " + output);
    }

    /// <summary>
    /// Whether the task is registered, read from the Task Scheduler's own registry cache rather
    /// than by running schtasks, because AgentSession asks every second. Null when the cache cannot
    /// be read.
    /// </summary>
    public static bool? IsPresent()
    {
        try
        {
            // The 64-bit view, so a 32-bit process does not look in the redirected SOFTWARE key.
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hklm.OpenSubKey(TaskCacheTree + TaskName);
            return key is not null;
        }
        catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }
}
