using System;
using System.Globalization;
using Proctor.Shared;

namespace Proctor.Agent.Core;

/// <summary>Where a tool stands, as the panel shows it.</summary>
public enum ToolStatus
{
    Absent,
    Locked,
    Corrupt,
    Fetching,
    Verifying,
    Running,
    Ready
}

/// <summary>
/// One tool as the control window draws it. Flat strings and primitives, so there
/// is nothing for whoever draws it to switch on but <see cref="Status"/>.
/// </summary>
public sealed record ToolView(
    string Id,
    string Label,
    ToolStatus Status,
    long Size,
    double Progress,
    string Detail);

/// <summary>
/// What the control window shows for a tool, as a pure function of its inputs.
/// </summary>
/// <remarks>
/// <c>progress</c> is a fraction from 0 to 1 while a download runs, and null
/// otherwise.
/// </remarks>
public static class ToolState
{
    public static ToolView Derive(ToolEntry entry, bool onDisk, bool corrupt, bool running, double? progress)
    {
        ArgumentNullException.ThrowIfNull(entry);

        // Derive works out the status first, so detail and status cannot disagree.
        var status = Status(entry, onDisk, corrupt, running, progress);
        var detail = status switch
        {
            ToolStatus.Absent => HumanSize(entry.Size),
            ToolStatus.Locked => "Locked by your lecturer",
            ToolStatus.Corrupt => "Download did not verify. Tell your invigilator.",
            ToolStatus.Fetching => string.Create(
                CultureInfo.InvariantCulture, $"{progress!.GetValueOrDefault() * 100:F0}%"),
            ToolStatus.Verifying => "Checking",
            ToolStatus.Running => "Open",
            _ => "Ready",
        };

        // When nothing is downloading, Progress is given as 0, never null.
        return new ToolView(entry.Id, entry.Label, status, entry.Size, progress ?? 0, detail);
    }

    private static ToolStatus Status(ToolEntry entry, bool onDisk, bool corrupt, bool running, double? progress)
    {
        // Running outranks everything, including Locked, so a tool turned off
        // while it runs still shows as open.
        if (running)
        {
            return ToolStatus.Running;
        }

        if (!entry.Enabled)
        {
            return ToolStatus.Locked;
        }

        if (corrupt)
        {
            return ToolStatus.Corrupt;
        }

        // Fetching is checked before onDisk, so a download that replaces a copy already present
        // shows progress, not Ready.
        if (progress is not null)
        {
            return ToolStatus.Fetching;
        }

        if (!onDisk)
        {
            return ToolStatus.Absent;
        }

        return ToolStatus.Ready;
    }

    /// <summary>
    /// Base 1024, one decimal place from KB up, and nothing fractional for
    /// bytes themselves. Invariant culture throughout, so a French Windows box
    /// shows "2.5 GB" rather than "2,5 GB".
    /// </summary>
    public static string HumanSize(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        var size = (double)bytes;
        var unit = 0;

        // The unit stops at TB, so larger sizes stay in TB, e.g. 2048 TB shows "2048.0 TB".
        // Math.Abs lets a negative size scale too.
        while (Math.Abs(size) >= 1024 && unit < units.Length - 1)
        {
            size /= 1024;
            unit++;
        }

        // Bytes are printed from the original long, e.g. 1023 gives "1023 B", while 1536 gives
        // "1.5 KB".
        return unit == 0
            ? string.Create(CultureInfo.InvariantCulture, $"{bytes} B")
            : string.Create(CultureInfo.InvariantCulture, $"{size:F1} {units[unit]}");
    }
}
