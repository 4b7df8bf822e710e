using System.Globalization;
using Proctor.Agent.Core;
using Proctor.Agent.Tools;
using Proctor.Shared;

namespace Proctor.Agent.Ui;

/// <summary>
/// One line of the tools panel, flat enough that <see cref="ToolPanel.Render"/> only draws it.
/// </summary>
/// <param name="Progress">A fraction from 0 to 1 while something downloads, null otherwise.</param>
public sealed record PanelRow(
    PanelItemKind Kind,
    string Key,
    string Label,
    string Detail,
    bool IsLocked,
    bool IsOpen,
    bool IsProblem,
    double? Progress,
    bool CanClick);

/// <summary>
/// The panel's rows from the configuration in force, in the saved or default order
/// (<see cref="PanelOrder.Arrange"/>). Pure, so the panel can be built off the UI thread.
/// </summary>
public static class PanelRows
{
    /// <summary>The site the panel pins as its Home button, null when none is on the proctor host.</summary>
    public static SiteEntry? Home(ConfigDocument config, string proctorHost)
    {
        ArgumentNullException.ThrowIfNull(config);
        return config.Sites.FirstOrDefault(s => PanelOrder.IsHome(s, proctorHost));
    }

    /// <param name="open">Keys of the rows whose window is open.</param>
    public static IReadOnlyList<PanelRow> Build(
        ConfigDocument config,
        string proctorHost,
        IReadOnlyList<ToolView> views,
        IReadOnlyList<DesktopTool> installed,
        Func<string, bool> isRunning,
        IReadOnlyCollection<string> open)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(views);
        ArgumentNullException.ThrowIfNull(installed);
        ArgumentNullException.ThrowIfNull(isRunning);
        ArgumentNullException.ThrowIfNull(open);

        // The home is the Home button, so it gets no row of its own.
        var home = Home(config, proctorHost);
        // The picture tools stand together as the Cheatsheets card, so the card shows their state.
        var pictures = views.Where(v => config.Tools.Any(t => t.Id == v.Id && ToolKinds.IsPicture(t.Exec))).ToList();
        var rows = new List<PanelRow>();
        foreach (var slot in PanelOrder.Arrange(config, s => s == home))
        {
            var row = slot.Kind switch
            {
                PanelItemKind.Heading => new PanelRow(slot.Kind, slot.Key, slot.Id, "", false, false, false, null, false),
                PanelItemKind.Site => config.Sites.FirstOrDefault(s => s.Id == slot.Id) is { } site
                    ? Site(slot, site, open.Contains(slot.Key)) : null,
                PanelItemKind.Tool => views.FirstOrDefault(v => v.Id == slot.Id) is { } view ? Tool(slot, view) : null,
                // Only the desktop tools that were found on this machine get a row.
                PanelItemKind.Installed => installed.FirstOrDefault(t => t.Id == slot.Key) is { } tool
                    ? Open(slot, tool.Label, "On this computer", isRunning(tool.Id)) : null,
                PanelItemKind.Picture => Cheatsheets(slot, pictures, open.Contains(slot.Key)),
                _ => null,
            };
            if (row is not null) rows.Add(row);
        }
        // Dropped after the rows are known, so a heading over tools that have no view goes too.
        return PanelOrder.DropEmptyHeadings(rows, r => r.Kind == PanelItemKind.Heading);
    }

    private static PanelRow Site(PanelSlot slot, SiteEntry site, bool isOpen)
    {
        if (site.Enabled) return Open(slot, site.Label, "Website", isOpen);
        var detail = site.UnlockAt is { } at
            ? "Opens at " + at.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture)
            : "Locked by your lecturer";
        return new PanelRow(slot.Kind, slot.Key, site.Label, detail, true, false, false, null, false);
    }

    private static PanelRow Tool(PanelSlot slot, ToolView view) => new(
        slot.Kind, slot.Key, view.Label, view.Detail,
        IsLocked: view.Status == ToolStatus.Locked,
        IsOpen: view.Status == ToolStatus.Running,
        IsProblem: view.Status == ToolStatus.Corrupt,
        Progress: view.Status == ToolStatus.Fetching ? view.Progress : null,
        CanClick: view.Status != ToolStatus.Locked);

    /// <summary>The gallery's card: open, downloading a group, or ready once one is here.</summary>
    private static PanelRow Cheatsheets(PanelSlot slot, IReadOnlyList<ToolView> pictures, bool isOpen)
    {
        var fetching = pictures.FirstOrDefault(v => v.Status == ToolStatus.Fetching);
        var detail = isOpen ? "Open"
            : fetching?.Detail ?? (pictures.Any(v => v.Status == ToolStatus.Ready) ? "Ready" : "Pictures to read during the exam");
        return new PanelRow(slot.Kind, slot.Key, "Cheatsheets", detail, false, isOpen, false, fetching?.Progress, true);
    }

    /// <summary>A row that can always be clicked, reading "Open" while its window or program is.</summary>
    private static PanelRow Open(PanelSlot slot, string label, string detail, bool isOpen)
        => new(slot.Kind, slot.Key, label, isOpen ? "Open" : detail, false, isOpen, false, null, true);
}
