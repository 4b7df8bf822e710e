/*
 * Shows a fixed-width confirmation dialog and hands its answer back through Close: Restart closes
 * it with true and Cancel with false, so whoever shows it as a dialog reads that value to decide
 * whether to restart.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Proctor.Agent.Ui;

/// <summary>Asks before restarting, since restarting ends the session.</summary>
public sealed class RestartPrompt : Window
    {
        public RestartPrompt()
        {
            Title = "Restart the tool";
            Width = 440;
            // Width stays at 440 while the height follows the content, so the wrapped message
            // decides how tall the window is.
            SizeToContent = SizeToContent.Height;
            CanResize = false;
            // CenterOwner places the prompt over the window that owns it.
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var restart = new Button { Content = "Restart", Classes = { "accent" }, Padding = new Avalonia.Thickness(16, 6) };
            // IsCancel makes the Escape key press this button, so Escape also closes the prompt
            // with false.
            var cancel = new Button { Content = "Cancel", Padding = new Avalonia.Thickness(16, 6), IsCancel = true };
            restart.Click += (_, _) => Close(true);
            cancel.Click += (_, _) => Close(false);

            Content = new StackPanel
            {
                Margin = new Avalonia.Thickness(24),
                Spacing = 14,
                Children =
                {
                    new TextBlock { Text = "Restart the tool?", FontSize = 18, FontWeight = FontWeight.SemiBold },
                    new TextBlock
                    {
                        Text = "Use this if the tool or its browser has stopped working. The tool will close and open again. Your saved work is kept.\n\nYou will need to sign in again, and then put your hand up: an invigilator has to let you back in.",
                        TextWrapping = TextWrapping.Wrap,
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 10,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Children = { cancel, restart },
                    },
                },
            };
        }
    }
