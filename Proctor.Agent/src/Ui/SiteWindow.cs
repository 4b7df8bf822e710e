/*
 * Opens one site in a maximised window by asking the platform for a browsing surface tied to the
 * session's proxy port, and shows a plain message when no surface is returned. Otherwise the
 * surface sits under a toolbar, and the session attaches its browser to the URL only after the
 * surface raises Ready. A failure in that attach, or a Failed event from the surface, is logged
 * and replaces the whole window content with the same message.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Microsoft.Extensions.Logging;
using Proctor.Agent.Platform;

namespace Proctor.Agent.Ui;

/// <summary>Each approved site opens in its own window, through the session's browsing proxy,
/// with a way back to the challenge list.</summary>
public sealed class SiteWindow : Window
    {
        public SiteWindow(string title, string url, AgentSession session, IPlatformServices platform, Action showChallenges)
        {
            ArgumentNullException.ThrowIfNull(showChallenges);
            ArgumentNullException.ThrowIfNull(session);
            ArgumentNullException.ThrowIfNull(platform);

            Title = title;
            Width = 1280; Height = 800;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            WindowState = WindowState.Maximized;

            // A null surface means this platform cannot host the browser, and the constructor
            // stops before any handlers are wired.
            var surface = platform.CreateBrowsingSurface(session.BrowsingProxyPort);
            if (surface is null)
            {
                Content = Message("The browser only runs on Windows. This is the development build.");
                return;
            }

            Content = WithToolbar(title, surface, showChallenges);

            // This lambda is async void, so the try/catch is all that keeps a failed attach from
            // escaping the event handler. CancellationToken.None means closing the window does not
            // cancel an attach in progress.
            surface.Ready += async (_, _) =>
            {
                try { await session.AttachSiteBrowserAsync(surface.Browser, url, CancellationToken.None); }
                catch (Exception ex)
                {
                    session.Log.LogError(ex, "Opening {Url} in its own window failed.", url);
                    // Replacing Content removes both the toolbar and the surface, so the user is
                    // left with only the message.
                    Content = Message("This site did not open. Tell your invigilator.");
                }
            };
            surface.Failed += (_, e) =>
            {
                session.Log.LogError(e, "The window for {Url} could not start WebView2.", url);
                Content = Message("This site did not open. Tell your invigilator.");
            };
        }

        /// <summary>
        /// The bar is docked to the top, and the surface control, added last, fills the remaining
        /// space because a DockPanel fills with its last child by default.
        /// </summary>
        private static DockPanel WithToolbar(string title, IBrowsingSurface surface, Action showChallenges)
        {
            var back = new Button { Content = "Back", Padding = new Avalonia.Thickness(10, 4), Classes = { "dark" } };
            var reload = new Button { Content = "Reload", Padding = new Avalonia.Thickness(10, 4), Classes = { "dark" } };
            var challenges = new Button { Content = "Back to the CTF challenges", Padding = new Avalonia.Thickness(10, 4), Classes = { "accent" } };
            back.Click += (_, _) => surface.Browser.GoBack();
            reload.Click += (_, _) => surface.Browser.Reload();
            challenges.Click += (_, _) => showChallenges();

            var label = new TextBlock { Text = title, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeight.SemiBold, Margin = new Avalonia.Thickness(8, 0) };
            var bar = new Border
            {
                Background = new SolidColorBrush(Color.Parse("#1f1f23")),
                Padding = new Avalonia.Thickness(10, 6),
                Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { challenges, back, reload, label } },
            };
            DockPanel.SetDock(bar, Dock.Top);

            var panel = new DockPanel();
            panel.Children.Add(bar);
            panel.Children.Add(surface.Control);
            return panel;
        }

        /// <summary>
        /// This centred, wrapped text is used for the no-browser case and for both failure paths.
        /// </summary>
        private static TextBlock Message(string text) => new()
        {
            Text = text, FontSize = 18, Foreground = Brushes.Black,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        };
    }
