using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Proctor.Shared;

namespace Proctor.Agent.Ui;

// The participant's whole screen: the panel list on the left and the browser
// on the right, maximized.
//
// It only shows (XAML) and reports what the participant did. What a panel
// button MEANS is decided by whoever holds this window; here a restart or a
// close attempt is just an event.
public partial class WorkbenchWindow : Window
{
    public bool AllowClose { get; set; }

    public event System.EventHandler? RestartClicked;
    public event System.EventHandler? CloseAttempted;

    public WorkbenchWindow()
    {
        InitializeComponent();

        // The cover's Restart button and the panel's Restart both raise the same window event, so
        // a holder handles one restart path.
        LoadingRestart.Click += (_, _) => RestartClicked?.Invoke(this, System.EventArgs.Empty);
        Tools.RestartClicked += (_, _) => RestartClicked?.Invoke(this, System.EventArgs.Empty);

        Sized();

        // Only a programmatic close sets AllowClose first. Any other close
        // request is refused: the window is minimized and the attempt reported.
        Closing += (_, e) =>
        {
            // A close that sets AllowClose first goes through; without this line the window could
            // never be closed at all.
            if (AllowClose) return;
            e.Cancel = true;
            // Minimizing rather than leaving it as is keeps the refused close visible to the
            // participant as having had an effect.
            WindowState = WindowState.Minimized;
            CloseAttempted?.Invoke(this, System.EventArgs.Empty);
        };
    }

    // The panel list's width follows the primary screen's width, with a
    // 1920-wide screen assumed when there is none to ask.
    void Sized() =>
        Tools.Width = ToolPanelLayout.Width(Screens.Primary?.Bounds.Width ?? 1920);

    public void BringToFront()
    {
        // Show and Activate alone do not undo a minimize, so the maximized state is restored
        // first.
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Maximized;
        Show();
        Activate();
    }

    public ToolPanel ToolPanel => Tools;

    // The browser goes in HERE, beside the panel list.
    public Border BrowserSurface => BrowserHost;

    // The cover says which step the agent is on. Posted to the UI thread, so these calls may come
    // from any thread.
    public void SetLoadingStep(string step) => Dispatcher.UIThread.Post(() => LoadingStep.Text = step);

    // The reassurance is for the slow spell, not for a failure. Once the
    // Restart button is showing, a card that still says to wait is carrying
    // instructions that have stopped being true.
    public void SetLoadingStall(string step) => Dispatcher.UIThread.Post(() =>
    {
        // Posted to the UI thread, so these calls may come from any thread.
        LoadingStep.Text = step;
        LoadingReassurance.IsVisible = false;
        LoadingRestart.IsVisible = true;
    });

    public void HideLoading() => Dispatcher.UIThread.Post(() =>
    {
        LoadingCover.IsVisible = false;
        // Stopping the indeterminate animation once the cover is hidden keeps it from running
        // unseen.
        LoadingProgress.IsIndeterminate = false;
    });

    // The browser is gone. Words where the browser was, so the box shows
    // something rather than a blank panel that reads as a frozen one; the
    // panel list on the left stays usable.
    public void ShowBrowserMessage(string message)
    {
        // Replaces whatever the browser surface held, including the browser itself.
        BrowserHost.Child = new TextBlock
        {
            Text = message,
            Margin = new Avalonia.Thickness(48),
            FontSize = 16,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        // The message must not stay hidden behind the loading cover.
        HideLoading();
    }
}
