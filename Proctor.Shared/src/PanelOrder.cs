using System.Collections.Generic;
using System.Linq;

namespace Proctor.Shared;

/// <summary>What a panel slot holds.</summary>
public enum PanelItemKind
{
    Site,
    Tool,
    Installed,
    Picture,
    Heading
}

/// <summary>
/// Which slot a panel row fills: a site, a tool, an installed application, the Pictures card
/// or a heading.
/// </summary>
public sealed record PanelSlot(PanelItemKind Kind, string Key, string Id);

/// <summary>
/// Pure panel ordering. Takes explicit orders, defaults to compute from config.
/// </summary>
public static class PanelOrder
{
    /// <summary>
    /// Null sites and relative or unparseable URLs are never the home; the host is compared
    /// ignoring case and port.
    /// </summary>
    public static bool IsHome(SiteEntry site, string proctorHost)
        => System.Uri.TryCreate(site?.Url, System.UriKind.Absolute, out var url)
           && string.Equals(url.Host, proctorHost, System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A site's key into the panel order.
    /// </summary>
    public static string SiteKey(string id) => $"site:{id}";

    public static string ToolKey(string id) => $"tool:{id}";

    public static string InstalledKey(string name) => $"desktop:{name}";

    /// <summary>
    /// Surrounding spaces are trimmed, so " Tools " and "Tools" give the same key.
    /// </summary>
    public static string HeadingKey(string text) => $"heading:{text.Trim()}";

    /// <summary>
    /// The panel with no saved order: the Websites heading and the sites, then the Tools
    /// heading with the installed apps first and the other tools after them, then the
    /// Pictures card when any tool is a picture.
    /// </summary>
    public static IReadOnlyList<string> Default(
        ConfigDocument config, System.Func<SiteEntry, bool>? pinned = null)
    {
        System.ArgumentNullException.ThrowIfNull(config);
        List<string> rows = [HeadingKey("Websites")];
        // A null pinned filter keeps every site.
        rows.AddRange(config.Sites.Where(s => !(pinned?.Invoke(s) ?? false))
                                  .Select(s => SiteKey(s.Id)));
        rows.Add(HeadingKey("Tools"));
        rows.AddRange(InstalledNames.Select(InstalledKey));
        rows.AddRange(config.Tools.Where(t => !ToolKinds.IsPicture(t.Exec)).Select(t => ToolKey(t.Id)));
        if (config.Tools.Any(t => ToolKinds.IsPicture(t.Exec)))
        {
            // Picture tools are left out above and stand here as the single Pictures card, placed
            // last.
            rows.Add("pictures");
        }
        return rows;
    }

    /// <summary>
    /// The home's cards in panel order: the saved order first, cards joined by key, duplicates
    /// and stale keys skipped; then the cards the saved order lacks, in default order.
    /// </summary>
    public static IReadOnlyList<PanelSlot> Arrange(
        ConfigDocument config, System.Func<SiteEntry, bool>? pinned = null)
    {
        System.ArgumentNullException.ThrowIfNull(config);
        // Lookups by key so the saved order can find a card. Pinned sites are excluded.
        Dictionary<string, PanelSlot> cards = new(System.StringComparer.Ordinal);
        foreach (var s in config.Sites.Where(s => !(pinned?.Invoke(s) ?? false)))
        {
            // Pinned sites get no card, so their keys in a saved order are skipped like stale
            // keys.
            cards.TryAdd(SiteKey(s.Id), new PanelSlot(PanelItemKind.Site, SiteKey(s.Id), s.Id));
        }
        var picture = new PanelSlot(PanelItemKind.Picture, "pictures", "pictures");
        foreach (var t in config.Tools)
        {
            // TryAdd keeps the first tool for a duplicate id; a site and a tool with one id never
            // collide because their prefixes differ.
            cards.TryAdd(ToolKey(t.Id),
                ToolKinds.IsPicture(t.Exec) ? picture : new PanelSlot(PanelItemKind.Tool, ToolKey(t.Id), t.Id));
        }
        if (config.Tools.Any(t => ToolKinds.IsPicture(t.Exec)))
        {
            cards.TryAdd("pictures", picture);
        }
        // Installed apps are there whether or not they're installed.
        foreach (var n in InstalledNames)
        {
            cards.TryAdd(InstalledKey(n), new PanelSlot(PanelItemKind.Installed, InstalledKey(n), n));
        }
        // Dedupe by card, not just by key: every picture tool leads to the one Pictures card.
        List<PanelSlot> rows = [];
        HashSet<string> taken = new(System.StringComparer.Ordinal);
        foreach (var key in config.Order ?? System.Array.Empty<string>())
        {
            if (Heading(key) is { } hx)
            {
                // Headings are not deduplicated and need no card, so the same heading may appear
                // more than once.
                rows.Add(new PanelSlot(PanelItemKind.Heading, key, hx));
                continue;
            }
            // The taken set holds card keys, so "pictures" and every picture tool's key share one
            // slot and only the first of them places it.
            if (cards.TryGetValue(key, out var card) && taken.Add(card.Key))
            {
                rows.Add(card);
            }
        }
        // Cards not in the saved order (added or imported since) follow, as a default arrangement would.
        foreach (var key in Default(config, pinned))
        {
            if (Heading(key) is { } hx)
            {
                // With a saved order, default headings are not appended, so headings the user
                // removed stay removed; cards still arrive.
                if (config.Order is null)
                {
                    rows.Add(new PanelSlot(PanelItemKind.Heading, key, hx));
                }
                continue;
            }
            if (cards.TryGetValue(key, out var card) && taken.Add(card.Key))
            {
                rows.Add(card);
            }
        }
        return rows;
    }

    /// <summary>
    /// The panel a user actually sees: every heading that introduces something, nothing else.
    /// A heading addresses all the rows after it down to the next heading, while a heading
    /// left at the end - and one followed straight by another - would point at nothing.
    /// Those are dropped. A panel with no headings keeps its layout.
    /// </summary>
    public static IReadOnlyList<T> DropEmptyHeadings<T>(IReadOnlyList<T> rows, System.Func<T, bool> isHeading)
    {
        System.ArgumentNullException.ThrowIfNull(rows);
        System.ArgumentNullException.ThrowIfNull(isHeading);
        List<T> kept = [];
        for (var i = 0; i < rows.Count; i++)
        {
            // Two headings in a row leave the first empty; a heading last in the list too.
            // Either way it has no cards to address, so it goes.
            if (isHeading(rows[i]) && (i + 1 == rows.Count || isHeading(rows[i + 1])))
            {
                continue;
            }
            kept.Add(rows[i]);
        }
        return kept;
    }

    /// <summary>
    /// The text of a heading key, at most 40 characters, or null when the key is not one or
    /// its text is empty: "heading:Websites" is a heading, a site's key is not.
    /// </summary>
    public static string? Heading(string key)
    {
        // Ordinal prefix match, so "Heading:x" or a key with leading spaces is not a heading; the
        // prefix itself is never trimmed.
        if (!key.StartsWith("heading:", System.StringComparison.Ordinal))
        {
            return null;
        }
        var text = key["heading:".Length..].Trim();
        if (text.Length == 0)
        {
            return null;
        }
        // Text longer than 40 is cut, not rejected: a 45-character heading shows its first 40
        // characters.
        return text.Length <= 40 ? text : text[..40];
    }

    /// <summary>
    /// Install names of the desktop applications we know how to open. Used to build the default
    /// panel order.
    /// </summary>
    public static readonly IReadOnlyList<string> InstalledNames = ["HxD", "Ghidra", "pestudio", "PE-bear"];
}

public static class ToolKinds
{
    /// <summary>
    /// The extension check trims and ignores case, so " Map.PNG " counts as a picture; null or
    /// blank never does.
    /// </summary>
    public static bool IsPicture(string exec)
        => !string.IsNullOrWhiteSpace(exec)
           && PictureExtensions.Any(e => exec.Trim().EndsWith(e, System.StringComparison.OrdinalIgnoreCase));

    public static readonly IReadOnlyList<string> PictureExtensions = [".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp"];
}

/// <summary>
/// The cheatsheets, arranged once for the page that draws them and the search that finds
/// them, so the two can never disagree about what is in the library.
/// </summary>
public static class Cheatsheets
{
    /// <summary>
    /// The library in the order the page shows it: the paths with a stored title first, in the
    /// titles' order and under those titles, the rest behind them, A to Z.
    /// </summary>
    public static IReadOnlyList<Item> Arrange(
        IEnumerable<string> paths, IReadOnlyList<PictureTitle> titles)
    {
        System.ArgumentNullException.ThrowIfNull(paths);
        // Paths equal up to case and slashes collapse to the first one seen, which keeps its own
        // spelling.
        var all = paths.Select(Normalise).Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
        List<Item> items = [];
        HashSet<string> done = new(System.StringComparer.OrdinalIgnoreCase);
        foreach (var title in titles ?? System.Array.Empty<PictureTitle>())
        {
            // A title whose path is not in the library, or whose path already has an item, adds
            // nothing; the first title for a path wins.
            if (all.FirstOrDefault(p => string.Equals(p, Normalise(title.Path), System.StringComparison.OrdinalIgnoreCase)) is { } viewed && done.Add(viewed))
            {
                // A blank stored title falls back to the derived title, so every item has a title.
                items.Add(new Item(viewed, string.IsNullOrWhiteSpace(title.Title) ? DefaultTitle(viewed) : title.Title.Trim()));
            }
        }
        // Untitled paths follow A to Z, ignoring case.
        foreach (var path in all.Order(System.StringComparer.OrdinalIgnoreCase))
        {
            if (done.Add(path))
            {
                items.Add(new Item(path, DefaultTitle(path)));
            }
        }
        return items;
    }

    /// <summary>"exiftool_cheatsheet.md" to "exiftool cheatsheet", underscores and dashes as spaces.</summary>
    public static string DefaultTitle(string path)
    {
        // The path is split on '/' after normalising, so Windows backslashes also separate
        // folders.
        var file = System.IO.Path.GetFileNameWithoutExtension(Normalise(path).Split('/')[^1]);
        return file.Replace('_', ' ').Replace('-', ' ').Trim();
    }

    /// <summary>
    /// Only leading slashes are removed; "a//b" keeps its double slash.
    /// </summary>
    public static string Normalise(string path) => path.Replace('\\', '/').TrimStart('/');

    public sealed record Item(string Path, string Title);
}
