namespace Proctor.Agent.Platform.Windows.Enforcement;

using Microsoft.Extensions.Logging;
using System.Globalization;
using System.Runtime.Versioning;
using System.Text;

/// <summary>
/// The connections the lockdown blocked, as the Security log recorded them: the Filtering
/// Platform's "connection blocked" event (5157), which NetshFirewall's auditing switches on.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class EventLogReader(ILogger log) : ISecurityLog
{
    private static readonly string Wevtutil = Path.Combine(Environment.SystemDirectory, "wevtutil.exe");

    /// <summary>
    /// The events from <paramref name="from"/> up to, not including, <paramref name="to"/>, as
    /// text; empty when there are none. A log that could not be read throws, so the caller keeps
    /// its window for the next upload.
    /// </summary>
    public async Task<string> ExportAsync(DateTimeOffset from, DateTimeOffset to, CancellationToken ct)
    {
        if (to <= from)
        {
            return "";
        }

        // The window is half-open, so back-to-back exports never carry the same event twice.
        var query = string.Create(CultureInfo.InvariantCulture,
            $"*[System[Provider[@Name='Microsoft-Windows-Security-Auditing'] and (EventID=5157) and TimeCreated[@SystemTime>='{Utc(from)}' and @SystemTime<'{Utc(to)}']]]");

        // /uni:true has wevtutil write UTF-16, so an application path with letters outside the
        // console code page survives.
        var (exitCode, text) = await SystemTool.RunAsync(
            Wevtutil, ["qe", "Security", "/q:" + query, "/f:text", "/uni:true"], ct, Encoding.Unicode);

        // Reading the Security log takes an administrator or the Event Log Readers group; a
        // refusal fails the upload, which the command's failure records.
        if (exitCode != 0)
        {
            log.LogWarning("wevtutil could not read the Security log ({ExitCode}): {Error}", exitCode, text);
            throw new IOException(string.Create(CultureInfo.InvariantCulture, $"wevtutil could not read the Security log ({exitCode})"));
        }

        return text;
    }

    /// <summary>The form the event log's XPath compares SystemTime with: UTC, milliseconds.</summary>
    private static string Utc(DateTimeOffset at)
        => at.UtcDateTime.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'", CultureInfo.InvariantCulture);
}
