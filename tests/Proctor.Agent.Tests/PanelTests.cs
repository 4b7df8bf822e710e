/*
 * Checks how the workbench panel turns a config and its tool states into rows, the default and
 * saved panel orders, which window each start flag opens, and the file logger. The shared Config
 * mixes in an empty heading, a tool with no view, a desktop key with no installed tool, a stale
 * key and the home site, so one Build call shows everything that gets dropped. Tests marked
 * AvaloniaFact or AvaloniaTheory run on Avalonia's headless platform.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.Logging;
using Proctor.Agent.Core;
using Proctor.Agent.Tools;
using Proctor.Agent.Ui;
using Proctor.Shared;
using Xunit;

namespace Proctor.Agent.Tests;

/// <summary>The workbench panel, its order, the previews and the log file.</summary>
public class PanelTests
{
    /// <summary>
    /// A fixed unlock time in UTC. The expected text converts it to local time, so the test holds
    /// in any time zone.
    /// </summary>
    private static readonly DateTimeOffset Opens = new(2026, 12, 14, 13, 30, 0, TimeSpan.Zero);

    private static readonly ConfigDocument Config = new(Guid.Empty, 4,
        [
            new SiteEntry("ctfd", "https://proctor.test/", "CTFd", true, null),
            new SiteEntry("godbolt", "https://godbolt.org/", "Compiler Explorer", true, null),
            new SiteEntry("dcode", "https://www.dcode.fr/", "dCode", false, Opens),
            new SiteEntry("gdb", "https://onlinegdb.com/", "OnlineGDB", false, null),
        ],
        [
            new ToolEntry("ghidra", "Ghidra", "g.zip", "", 1, "ghidraRun.bat", true, false),
            new ToolEntry("chef", "CyberChef", "c.zip", "", 1, "CyberChef.exe", true, false),
            new ToolEntry("ascii", "ASCII", "a.zip", "", 1, "ascii.png", true, false),
            new ToolEntry("gone", "Gone", "x.zip", "", 1, "x.exe", true, false),
        ],
        ["heading:Compilers", "site:godbolt", "site:ctfd", "heading:Empty", "heading:Reversing", "tool:ghidra", "tool:chef",
         "desktop:HxD", "desktop:Ghidra", "tool:gone", "heading:Later", "site:dcode", "site:gdb", "tool:ascii", "stale:key"]);

    private static readonly ToolView[] Views =
    [
        new("ghidra", "Ghidra", ToolStatus.Running, 0, 0, "Open"),
        new("chef", "CyberChef", ToolStatus.Fetching, 0, 0.4, "40%"),
        new("ascii", "ASCII", ToolStatus.Ready, 0, 0, "Ready"),
    ];

    [AvaloniaFact]
    public void The_panel_shows_headings_sites_tools_and_cards_in_the_saved_order_with_the_home_as_its_button()
    {
        // Expected drops: site:ctfd as the home, heading:Empty, desktop:Ghidra, tool:gone and
        // stale:key. ascii, whose exec is a picture, comes back only inside the closing
        // Cheatsheets row.
        var rows = PanelRows.Build(Config, "proctor.test", Views, [new DesktopTool("desktop:HxD", "HxD", "/d/HxD.lnk")],
            id => id == "desktop:HxD", ["site:godbolt"]);

        Assert.Equal(
        [
            (PanelItemKind.Heading, "Compilers", ""),
            (PanelItemKind.Site, "Compiler Explorer", "Open"),
            (PanelItemKind.Heading, "Reversing", ""),
            (PanelItemKind.Tool, "Ghidra", "Open"),
            (PanelItemKind.Tool, "CyberChef", "40%"),
            (PanelItemKind.Installed, "HxD", "Open"),
            (PanelItemKind.Heading, "Later", ""),
            (PanelItemKind.Site, "dCode", "Opens at " + Opens.ToLocalTime().ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture)),
            (PanelItemKind.Site, "OnlineGDB", "Locked by your lecturer"),
            (PanelItemKind.Picture, "Cheatsheets", "Ready"),
        ], rows.Select(r => (r.Kind, r.Label, r.Detail)));
        // Row 4 is CyberChef, and row 7 is the locked dCode.
        Assert.Equal(0.4, rows[4].Progress);
        Assert.False(rows[7].CanClick);
        // The home site is found whatever the case of the host.
        Assert.Equal("CTFd", PanelRows.Home(Config, "PROCTOR.test")?.Label);

        var panel = new ToolPanel();
        panel.ShowHomeLabel(PanelRows.Home(Config, "proctor.test")!.Label);
        panel.Render(rows);
        var shown = panel.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("CTFd", shown);
        // Headings render in upper case, and the list holds one child per row.
        Assert.Contains("REVERSING", shown);
        Assert.Equal(rows.Count, panel.FindControl<StackPanel>("ItemList")!.Children.Count);
    }

    [Fact]
    public void The_default_order_lists_sites_then_desktop_tools_then_tools_then_the_cheatsheets()
    {
        // With no saved order, the result is a Websites heading over the sites minus the home,
        // then a Tools heading over the desktop tools, including four that are not in the config,
        // then the config's tools. ascii is replaced by the pictures card.
        var keys = PanelOrder.Arrange(Config with { Order = null }, s => s.Id == "ctfd").Select(s => s.Key);
        Assert.Equal(
            ["heading:Websites", "site:godbolt", "site:dcode", "site:gdb", "heading:Tools",
             "desktop:HxD", "desktop:Ghidra", "desktop:pestudio", "desktop:PE-bear", "tool:ghidra", "tool:chef", "tool:gone", "pictures"],
            keys);
    }

    [Fact]
    public void A_saved_order_places_each_card_once_and_appends_what_it_lacks_without_its_headings()
    {
        // tool:ascii gives way to pictures, the repeated site:godbolt is kept once, both
        // heading:Mine entries stay, and the cards the saved order lacks follow after them.
        var config = Config with { Order = ["tool:ascii", "pictures", "site:godbolt", "site:godbolt", "heading:Mine", "heading:Mine"] };
        var keys = PanelOrder.Arrange(config).Select(s => s.Key).ToList();
        Assert.Equal(["pictures", "site:godbolt", "heading:Mine", "heading:Mine", "site:ctfd", "site:dcode"], keys.Take(6));
        Assert.DoesNotContain("heading:Websites", keys);
        Assert.Single(keys, "pictures");

        // A heading directly before another heading, or at the end, is dropped.
        Assert.Equal(["H1", "a", "H2", "b"], PanelOrder.DropEmptyHeadings(["H1", "a", "H3", "H2", "b", "H4"], k => k.StartsWith('H')));
        Assert.Null(PanelOrder.Heading("heading:   "));
        // A blank name gives null, and a long name is cut to 40 characters.
        Assert.Equal(40, PanelOrder.Heading("heading:" + new string('x', 45))!.Length);
    }

    [AvaloniaTheory]
    [InlineData("--preview-banner", typeof(BannerWindow))]
    [InlineData("--preview-login", typeof(LoginWindow))]
    [InlineData("--preview-panel", typeof(WorkbenchWindow))]
    [InlineData("--quiet", typeof(LoginWindow))]
    public void Each_start_opens_its_window(string flag, Type expected)
    {
        // A start of its own: the lifetime carries the command line, as StartWithClassicDesktopLifetime hands it in.
        var lifetime = new ClassicDesktopStyleApplicationLifetime { Args = [flag] };
        new App { ApplicationLifetime = lifetime }.OnFrameworkInitializationCompleted();
        Assert.IsType(expected, lifetime.MainWindow);
        // Showing the window checks that it can actually open on the headless platform.
        lifetime.MainWindow!.Show();
    }

    [Fact]
    public void The_log_file_takes_information_and_up_and_rolls_a_large_file_over()
    {
        var path = Path.Combine(TestKit.TempFolder(), "logs", "agent.log");
        using (var loggers = new FileLoggerFactory(new FileLogProvider(path)))
        {
            var log = loggers.CreateLogger("Proctor.Agent.AgentSession");
            log.LogDebug("not kept");
            log.LogWarning("Opened {Tool}", "HxD");
        }
        var line = Assert.Single(File.ReadAllLines(path));
        // The Debug line is not written; the category keeps only its last segment, and the level
        // is padded before it.
        Assert.EndsWith("Warning     AgentSession Opened HxD", line, StringComparison.Ordinal);

        File.AppendAllText(path, new string('x', 4 * 1024 * 1024));
        // A new provider that finds the file past 4 MiB moves it to agent.log.1, and with nothing
        // logged, no new agent.log appears.
        using (new FileLogProvider(path)) { }
        Assert.False(File.Exists(path));
        Assert.True(File.Exists(path + ".1"));
    }
}
