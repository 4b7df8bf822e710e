using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Proctor.Agent.Core;
using Proctor.Agent.Tools;
using Proctor.Shared;

namespace Proctor.Agent.Ui;

/// <summary>
/// The browser's tool panel: the way back to the challenges, Back and Reload,
/// the journal, the work folder and the rows for the challenge being taken.
/// </summary>
public partial class ToolPanel : UserControl
{
    private static readonly IBrush Muted = new SolidColorBrush(Color.Parse("#9aa0a6"), 1);
    private static readonly IBrush OpenAccent = new SolidColorBrush(Color.Parse("#81c995"), 1);

    public event EventHandler<string>? ItemClicked;
    public event EventHandler? HomeClicked;
    public event EventHandler? BackClicked;
    public event EventHandler? ReloadClicked;
    public event EventHandler? RestartClicked;
    public event EventHandler? JournalClicked;

    public ToolPanel()
    {
        InitializeComponent();

        // The panel only raises events here. Whoever hosts it decides what Home, Back, Reload,
        // Restart and the journal actually do.
        HomeButton.Click += (_, _) => HomeClicked?.Invoke(this, EventArgs.Empty);
        BackButton.Click += (_, _) => BackClicked?.Invoke(this, EventArgs.Empty);
        ReloadButton.Click += (_, _) => ReloadClicked?.Invoke(this, EventArgs.Empty);
        RestartButton.Click += (_, _) => RestartClicked?.Invoke(this, EventArgs.Empty);
        JournalButton.Click += (_, _) => JournalClicked?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Show how the journal is doing: not at all when there is no journal, then
    /// what is happening and what the student should do about it.
    /// </summary>
    public void ShowJournal(JournalState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        // Only the None stage hides the whole area. The button's visibility and enabled state are
        // decided separately by ToolPanelLayout, so it can show while it is disabled.
        JournalArea.IsVisible = state.Stage != JournalStage.None;
        JournalButton.IsVisible = ToolPanelLayout.ShowsJournalButton(state);
        JournalButton.IsEnabled = ToolPanelLayout.CanOpenJournal(state);

        // Missing and NoSpace need the invigilator, so they read amber. Every other stage stays in
        // the muted grey.
        bool problem = state.Stage is JournalStage.Missing or JournalStage.NoSpace;
        JournalText.Foreground = new SolidColorBrush(Color.Parse(problem ? "#f9ab00" : "#9aa0a6"), 1);
        // Ready with exactly one file names no count; any other count, zero included, takes the
        // plural wording. Stages not listed here leave the text empty.
        JournalText.Text = state.Stage switch
        {
            JournalStage.Downloading => string.Create(CultureInfo.InvariantCulture,
                $"Downloading your journal... {Math.Round(state.Progress * 100):0}%"),
            JournalStage.Ready when state.Files.Count == 1 =>
                $"Your journal is in {state.Folder}.",
            JournalStage.Ready =>
                $"Your journal ({state.Files.Count} files) is in {state.Folder}.",
            JournalStage.Missing => "No journal was found for you. Tell your invigilator.",
            JournalStage.NoSpace => "There is not enough disk space for your journal. Tell your invigilator.",
            JournalStage.Failed => "Your journal has not downloaded yet. It will keep trying.",
            _ => ""
        };
    }

    /// <summary>Show the folder the student saves their work into.</summary>
    public void ShowWorkFolder(string path) => WorkFolderText.Text = path;

    /// <summary>Show a message under the work folder. Empty means there is nothing to show.</summary>
    public void ShowWorkMessage(string message)
    {
        WorkMessageText.Text = message;
        // Null or empty hides the line. Whitespace still counts as a message and stays visible.
        WorkMessageText.IsVisible = !string.IsNullOrEmpty(message);
    }

    /// <summary>
    /// Name the button that goes back to the challenges list. A blank label
    /// falls back to "Challenges".
    /// </summary>
    public void ShowHomeLabel(string label) =>
        HomeLabel.Text = string.IsNullOrWhiteSpace(label) ? "Challenges" : label;

    /// <summary>
    /// Replace the list with the given rows: headings and items. No rows
    /// shows a note instead.
    /// </summary>
    public void Render(IReadOnlyList<PanelRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);

        // Every call rebuilds the list from scratch. Rows from an earlier challenge never stay
        // behind.
        ItemList.Children.Clear();

        if (rows.Count == 0)
        {
            ItemList.Children.Add(Note("Nothing else is available yet."));
            return;
        }

        // Only the first row is told it is first, whatever its kind. A heading that comes after a
        // leading item still gets the top gap.
        bool first = true;
        foreach (PanelRow row in rows)
        {
            ItemList.Children.Add(row.Kind == PanelItemKind.Heading
                ? Heading(row.Label, first)
                : Item(row));
            first = false;
        }
    }

    private static TextBlock Note(string text) => new()
    {
        Text = text,
        Foreground = Muted,
        FontSize = 12,
        TextWrapping = Avalonia.Media.TextWrapping.Wrap
    };

    private static TextBlock Heading(string text, bool first) => new()
    {
        Text = text.ToUpperInvariant(),
        Foreground = Muted,
        FontSize = 12,
        FontWeight = FontWeight.Bold,
        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        // Breathing room above a heading, none above the first.
        Margin = new Avalonia.Thickness(2, first ? 0 : 14, 0, 6)
    };

    private Control Item(PanelRow row)
    {
        // Locked rows are still on the list, faded.
        var content = new StackPanel { Spacing = 2 };
        content.Children.Add(new TextBlock
        {
            Text = row.Label,
            // The open row is bolder, so the student sees where they are.
            Foreground = new SolidColorBrush(Color.Parse(row.IsLocked ? "#7c8085" : "#e8eaed"), 1),
            FontSize = 13,
            FontWeight = row.IsOpen ? FontWeight.SemiBold : FontWeight.Normal,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
        });

        // The detail reads red for a row with a problem.
        content.Children.Add(new TextBlock
        {
            Text = row.Detail,
            Foreground = row.IsProblem ? new SolidColorBrush(Color.Parse("#f28b82"), 1)
                : row.IsOpen ? OpenAccent
                : Muted,
            FontSize = 11,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        });

        // How far along this row is, when it has progress.
        if (row.Progress is double progress)
        {
            // The bar runs from 0 to 1, so Progress is a fraction like the journal's. A row whose
            // Progress is null gets no bar at all.
            content.Children.Add(new ProgressBar
            {
                Minimum = 0,
                Maximum = 1,
                Value = progress,
                Height = 3,
                Margin = new Avalonia.Thickness(0, 2, 0, 0)
            });
        }

        // An open row is marked by its own left edge.
        var edge = new Border
        {
            BorderBrush = row.IsOpen ? OpenAccent : Avalonia.Media.Brushes.Transparent,
            BorderThickness = new Avalonia.Thickness(3, 0, 0, 0),
            Padding = new Avalonia.Thickness(6, 0, 0, 0),
            Child = content
        };

        // A row that cannot be clicked is shown without a button.
        if (!row.CanClick)
        {
            // This plain border uses the same padding as the button below, so clickable and
            // unclickable rows line up.
            return new Border
            {
                Child = edge,
                Padding = new Avalonia.Thickness(4, 6, 8, 6),
                Opacity = row.IsLocked ? 0.8 : 1
            };
        }

        var button = new Button
        {
            Content = edge,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            Padding = new Avalonia.Thickness(4, 6, 8, 6)
        };
        button.Classes.Add("item");
        // The open class lets styles tell the current row apart from the other item buttons.
        if (row.IsOpen) button.Classes.Add("open");
        // The lambda captures this row's key, so each button reports the row it was built for.
        button.Click += (_, _) => ItemClicked?.Invoke(this, row.Key);
        return button;
    }
}
