using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Proctor.Agent.Ui;

/// <summary>A picture with Fit, zoom and pan. <see cref="Show"/> loads the file off the UI thread.</summary>
public sealed class PictureView : DockPanel
    {
        private readonly Image _image;
        private readonly ScrollViewer _scroller;
        private readonly TextBlock _caption;
        private readonly Button _outside;

        private Bitmap? _bitmap;
        private bool _fit;
        private double _zoom;
        private Point? _dragFrom;
        private Vector _dragOffset;

        /// <summary>A load can finish after the user has already chosen another file. Every
        /// <see cref="Show"/> takes a number and the result is discarded if it is no longer the
        /// latest.</summary>
        private int _showing;

        public event EventHandler? OpenOutsideRequested;

        public PictureView()
        {
            _image = new Image { Stretch = Stretch.Uniform };
            _caption = new TextBlock { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Foreground = Brushes.White, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
            _outside = Bar("Open outside the tool");
            _fit = true;
            _zoom = 1;

            // Fixed white: PNG cheatsheets are often transparent.
            _scroller = new ScrollViewer { Background = Brushes.White, Content = _image, Cursor = new Cursor(StandardCursorType.Hand) };

            var fit = Bar("Fit"); var actual = Bar("Actual size"); var zoomOut = Bar("Zoom out"); var zoomIn = Bar("Zoom in");
            fit.Click += (_, _) => Fit();
            actual.Click += (_, _) => ZoomAround(1, Centre());
            zoomIn.Click += (_, _) => ZoomAround(CurrentZoom() * 1.25, Centre());
            zoomOut.Click += (_, _) => ZoomAround(CurrentZoom() / 1.25, Centre());
            _outside.Click += (_, _) => OpenOutsideRequested?.Invoke(this, EventArgs.Empty);

            _scroller.AddHandler(InputElement.PointerWheelChangedEvent, OnWheel, RoutingStrategies.Tunnel);
            _scroller.PointerPressed += OnPressed;
            _scroller.PointerMoved += OnMoved;
            // Ends any drag and lets the pointer go, even if no drag was started.
            _scroller.PointerReleased += (_, e) => { _dragFrom = null; e.Pointer.Capture(null); };
            _scroller.SizeChanged += (_, _) => { if (_fit) Layout(); };

            var bar = new Border { Background = new SolidColorBrush(Color.Parse("#2a2d33")), Padding = new Thickness(8, 6) };
            var topBar = new DockPanel();
            topBar.Children.Add(WithDock(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { fit, actual, zoomOut, zoomIn, _outside } }, Dock.Left));
            topBar.Children.Add(new Border { Padding = new Thickness(12, 0), Child = _caption });
            bar.Child = topBar;

            var help = new Border { Background = new SolidColorBrush(Color.Parse("#2a2d33")), Padding = new Thickness(8, 4),
                Child = new TextBlock { Text = "Scroll to zoom. Drag to move around.", Foreground = new SolidColorBrush(Color.Parse("#c6cfdb")), FontSize = 12 } };

            DockPanel.SetDock(bar, Dock.Top);
            DockPanel.SetDock(help, Dock.Bottom);

            Children.Add(bar);
            Children.Add(help);
            Children.Add(_scroller);

            // Starts empty with a prompt caption; this also runs the first Fit.
            Show(null, "Pick a cheatsheet from the list.");
        }

        public async void Show(string? path, string caption)
        {
            // Take a number first, so a load still running for an earlier call is thrown away
            // even when this call shows nothing.
            var request = ++_showing;
            // Dropping the source before disposing keeps the image from drawing a disposed bitmap;
            // the source is cleared first, then the old bitmap is released.
            _image.Source = null;  // don't leave the agent holding a decoder pointed at it
            _bitmap?.Dispose();
            _bitmap = null;
            _outside.IsEnabled = false;
            _caption.Text = path is null ? caption : "Opening...";
            // Resets to Fit and clears the old picture at once, so the previous file never shows
            // under the new caption while loading.
            Fit();
            if (path is null) return;

            // The read and the decode are off the UI thread. A file that cannot be read or
            // decoded shows a caption instead of the picture.
            Bitmap? loaded = null;
            try
            {
                loaded = await Task.Run(() => new Bitmap(path));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or NotSupportedException)
            {
                caption = "This cheatsheet could not be opened. Tell your invigilator.";
            }
            // A newer Show has started since this load began, so this bitmap is never shown and
            // must be disposed here or it would leak.
            if (request != _showing) { loaded?.Dispose(); return; }

            _bitmap = loaded;
            _image.Source = loaded;
            _caption.Text = caption;
            _outside.IsEnabled = loaded is not null;
            Fit();
        }

        private void Fit() { _fit = true; Layout(); }

        private double CurrentZoom()
        {
            if (!_fit || _bitmap is null) return _zoom;
            var view = _scroller.Bounds.Size;
            // Returning 1 here is harmless because SizeChanged calls Layout again while fitting,
            // once real bounds exist.
            if (view.Width <= 0 || view.Height <= 0) return 1;   // not measured yet; re-fit once it is
            // Fit only ever shrinks: a picture smaller than the view stays at 1. Example: a
            // 2000x1000 picture in an 800x600 view gives min(1, 0.4, 0.6) = 0.4.
            return Math.Min(1, Math.Min(view.Width / _bitmap.Size.Width, view.Height / _bitmap.Size.Height));
        }

        private Point Centre() => new(_scroller.Bounds.Width / 2, _scroller.Bounds.Height / 2);

        /// <summary>Zooms to <paramref name="zoom"/> keeping the picture point under <paramref name="at"/> still.</summary>
        private void ZoomAround(double zoom, Point at)
        {
            if (_bitmap is null) return;

            // Where the picture currently is and how big it is, so the spot under the pointer stays put.
            var current = CurrentZoom();
            // While fitting, the picture is centred and the scroller has no offset, so the
            // picture's top-left sits at a negative origin (the centring margin) instead of the
            // scroll offset.
            var origin = _fit ? FittedOrigin(current) : _scroller.Offset;
            // Converts the view point into picture pixels at the current zoom, so after zooming it
            // can be put back under the same view point.
            var pictureX = (origin.X + at.X) / current;
            var pictureY = (origin.Y + at.Y) / current;

            // Clamped to 5% to 800%, so repeated wheel steps cannot shrink the picture to nothing
            // or grow it without bound.
            _zoom = Math.Clamp(zoom, 0.05, 8);
            _fit = false;
            Layout();
            _scroller.UpdateLayout();

            // Offsets below zero are not allowed; near the left or top edge the point under the
            // pointer may therefore drift.
            _scroller.Offset = new Vector(
                Math.Max(0, pictureX * _zoom - at.X),
                Math.Max(0, pictureY * _zoom - at.Y));
        }

        private Vector FittedOrigin(double zoom)
        {
            if (_bitmap is null) return default;
            // Half the spare space on each side is the centring margin; when the picture is wider
            // than the view there is none, hence the Max with 0.
            var width = Math.Max(0, _scroller.Bounds.Width - _bitmap.Size.Width * zoom) / 2;
            var height = Math.Max(0, _scroller.Bounds.Height - _bitmap.Size.Height * zoom) / 2;
            return new Vector(-width, -height);
        }

        private void Layout()
        {
            // With no bitmap the view is treated as fitting, so scroll bars stay disabled and the
            // image falls back to natural size.
            var fitting = _fit || _bitmap is null;
            _scroller.HorizontalScrollBarVisibility = fitting ? Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled : Avalonia.Controls.Primitives.ScrollBarVisibility.Auto;
            _scroller.VerticalScrollBarVisibility = fitting ? Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled : Avalonia.Controls.Primitives.ScrollBarVisibility.Auto;

            if (fitting || _bitmap is null)
            {
                // Size it ourselves rather than leaning on Stretch.Uniform: ScrollViewer gives its
                // content unbounded space.
                var zoom = CurrentZoom();
                _image.Stretch = Stretch.Fill;
                _image.Width = _bitmap is null ? double.NaN : _bitmap.Size.Width * zoom;
                _image.Height = _bitmap is null ? double.NaN : _bitmap.Size.Height * zoom;
                _image.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
                _image.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            }
            else
            {
                _image.Stretch = Stretch.Fill;
                _image.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
                _image.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top;
                _image.Width = _bitmap.Size.Width * _zoom;
                _image.Height = _bitmap.Size.Height * _zoom;
            }
        }

        private void OnWheel(object? sender, PointerWheelEventArgs e)
        {
            // A sideways-only swipe is left to the scroller to pan.
            if (_bitmap is null || e.Delta.Y == 0) return;
            e.Handled = true;
            // 0.8 is the inverse of 1.25, so one wheel step in and one out return to the same
            // zoom.
            var factor = e.Delta.Y > 0 ? 1.25 : 0.8;
            ZoomAround(CurrentZoom() * factor, e.GetPosition(_scroller));
        }

        private void OnPressed(object? sender, PointerPressedEventArgs e)
        {
            // Dragging only works once zoomed, since a fitted picture has scroll bars disabled and
            // nothing to pan.
            if (_fit || !e.GetCurrentPoint(_scroller).Properties.IsLeftButtonPressed) return;
            _dragFrom = e.GetPosition(_scroller);
            _dragOffset = _scroller.Offset;
            // Capture keeps move events coming while the pointer leaves the scroller mid-drag;
            // release clears it.
            e.Pointer.Capture(_scroller);
        }

        private void OnMoved(object? sender, PointerEventArgs e)
        {
            if (_dragFrom is not { } from) return;

            // Grab-and-drag: the picture moves exactly as far as the pointer.
            var where = e.GetPosition(_scroller);
            // Offsets come from where the drag started, not from the last move, so rounding does
            // not build up over a long drag.
            _scroller.Offset = new Vector(
                Math.Max(0, _dragOffset.X - (where.X - from.X)),
                Math.Max(0, _dragOffset.Y - (where.Y - from.Y)));
        }

        private static Button Bar(string text) => new() { Content = text, Padding = new Thickness(10, 4), Classes = { "dark" } };

        private static Control WithDock(Control control, Dock dock)
        {
            DockPanel.SetDock(control, dock);
            return control;
        }
    }
