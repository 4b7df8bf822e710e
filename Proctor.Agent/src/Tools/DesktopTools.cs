using Proctor.Shared;

namespace Proctor.Agent.Tools;

// The participant's desktop shortcuts, in the order they are listed.
//
// Kept apart from the Avalonia window: everything here is plain data and file
// probing.
public sealed record DesktopTool(string Id, string Label, string ShortcutPath);

public static class DesktopTools
{
    // The names, in the shared panel order.
    public static IReadOnlyList<string> Names => PanelOrder.InstalledNames;

    // A panel id for a desktop tool carries this prefix, so it can be told
    // apart from anything else.
    public static bool IsDesktopId(string id) =>
        id.StartsWith("desktop:", StringComparison.Ordinal);

    // The Tools folder on the user's Desktop, then the one on the public
    // Desktop.
    public static IReadOnlyList<string> DefaultFolders() => new[]
    {
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Tools"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "Tools"),
    };

    // First folder holding the .lnk wins, and only names in the installed
    // list are taken. The file check is injected so a test names which folders
    // hold a shortcut; File.Exists is the deployed version.
    public static IReadOnlyList<DesktopTool> Find(
        IReadOnlyList<string> folders,
        Func<string, bool> fileExists)
    {
        ArgumentNullException.ThrowIfNull(folders);
        ArgumentNullException.ThrowIfNull(fileExists);

        var tools = new List<DesktopTool>();
        // Output follows the shared panel order, not folder order; a name with no shortcut in any
        // folder is left out, so an empty folder list gives an empty result.
        foreach (var name in Names)
        {
            // With folders user then public, a shortcut in both yields the user Desktop path.
            var path = folders.Select(folder => Path.Combine(folder, name + ".lnk"))
                              .FirstOrDefault(fileExists);
            if (path == null) continue;
            // The id carries the "desktop:" prefix that IsDesktopId checks for.
            tools.Add(new DesktopTool("desktop:" + name, name, path));
        }
        return tools;
    }

    public static IReadOnlyList<DesktopTool> Find() => Find(DefaultFolders(), File.Exists);
}
