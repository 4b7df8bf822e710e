using Avalonia.Controls;

namespace Proctor.Agent.Ui;

/// <summary>Shows one picture on its own, maximised, with a way to open it outside the tool.</summary>
public sealed class PictureWindow : Window
    {
        /// <param name="path">The picture to show; also what <paramref name="openOutside"/> is given.</param>
        public PictureWindow(string label, string path, string? folder, Action<string> openOutside)
        {
            // The path is shown and also handed to openOutside, so it must be non-blank before
            // anything is built.
            ArgumentException.ThrowIfNullOrWhiteSpace(path);
            ArgumentNullException.ThrowIfNull(openOutside);

            Title = label;
            Width = 1280;
            Height = 800;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            WindowState = WindowState.Maximized;

            var view = new PictureView();
            // The outside action always gets the path given here, not whatever the view last
            // loaded.
            view.OpenOutsideRequested += (_, _) => openOutside(path);
            view.Show(path, label);
            Content = view;
        }
    }
