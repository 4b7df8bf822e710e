using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Proctor.Agent.Core;
using Proctor.Agent.Platform.Windows;

namespace Proctor.Agent.Ui;

public partial class BannerWindow : Window
{
    private readonly DispatcherTimer _topmostTimer;
    private PixelPoint? _home;

    public bool AllowClose { get; set; }

    public BannerWindow()
    {
        InitializeComponent();
        WindowDecorations = WindowDecorations.None;
        Topmost = true;
        ShowInTaskbar = false;
        CanResize = false;

        // Bring it back if anything pushes it behind, and pin it where the strip belongs.
        _topmostTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _topmostTimer.Tick += (_, _) =>
        {
            // Toggling off then on re-asserts topmost; setting true alone is a no-op when it is
            // already true.
            Topmost = false;
            Topmost = true;
            // Only after ReserveStrip has succeeded is there a home to snap back to; before that
            // the strip can still move.
            if (_home is { } h && Position != h) Position = h;
        };
        _topmostTimer.Start();

        Closing += (_, e) =>
        {
            // Stopping the timer here keeps its ticks from touching a closed window. The strip is
            // given back here too, while the window still has its handle; by Closed it is gone.
            if (AllowClose) { _topmostTimer.Stop(); ReleaseStrip(); }
            else e.Cancel = true;  // locked until the agent explicitly closes it
        };

        PositionAndSize();

        // Reserve the strip once there's a real window handle to register the appbar with.
        Opened += (_, _) => ReserveStrip();
    }

    private void ReserveStrip()
    {
        if (TryGetPlatformHandle()?.Handle is not { } hwnd) return;
        // Falls back to a 1920x1080 area at scale 1 when no primary screen is reported.
        var screen = Screens.Primary?.Bounds ?? new PixelRect(0, 0, 1920, 1080);
        var scale  = Screens.Primary?.Scaling ?? 1;
        if (DesktopAppBar.Reserve(hwnd, screen.X, screen.Y, screen.Width,
                                  (int)Math.Ceiling(Height * scale)) is not (var x, var y, var w, var h)) return;
        _home = new PixelPoint(x, y);
        Position = _home.Value;
        // For example, a 1.5 scale turns a 1920-pixel reservation into a 1280-wide window.
        Width = w / scale;    // AppBar sizes are in physical pixels; Avalonia wants DIPs
        Height = h / scale;
    }

    private void ReleaseStrip()
    {
        if (TryGetPlatformHandle()?.Handle is not { } hwnd) return;
        DesktopAppBar.Release(hwnd);
    }

    private void PositionAndSize()
    {
        var screen = Screens.Primary?.Bounds ?? new PixelRect(0, 0, 1920, 1080);
        var scale = Screens.Primary?.Scaling ?? 1;
        var (width, height, fontSize) = BannerGeometry.Compute(screen.Width / scale, screen.Height / scale);

        Width = width;
        Height = height;
        Position = new PixelPoint(screen.X, screen.Y);
        LabelText.FontSize = fontSize;
    }

    public void Update(BannerView view)
    {
        ArgumentNullException.ThrowIfNull(view);
        LabelText.Text = view.Label;
        // Color.Parse throws on a colour string it cannot read.
        Background = new SolidColorBrush(Color.Parse(view.Colour));
    }
}
