using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Proctor.Agent.Tools;

namespace Proctor.Agent.Ui;

/// <summary>Sizing and visibility rules for the tools panel.</summary>
public static class ToolPanelLayout
    {
        /// <summary>Sixteen percent of the screen width, kept between 190 and 320 pixels.</summary>
        public static double Width(double screenWidth) => Math.Clamp(screenWidth * 0.16, 190, 320);

        /// <summary>Whether the journal's button is shown: while the journal downloads, or once
        /// there is something to open.</summary>
        public static bool ShowsJournalButton(JournalState state) =>
            state.Stage == JournalStage.Downloading || CanOpenJournal(state);

        /// <summary>Whether pressing the button opens something: the journal is ready and has files.</summary>
        public static bool CanOpenJournal(JournalState state) =>
            state.Stage == JournalStage.Ready && state.Files.Count > 0;
    }
