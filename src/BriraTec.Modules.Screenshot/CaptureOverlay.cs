using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using BriraTec.Core.Modules;

namespace BriraTec.Modules.Screenshot;

/// <summary>
/// 全屏框选层：铺满虚拟屏，底图是刚截下的整屏静帧，选区外压暗。自由模式拖出选区，
/// 固定尺寸模式下选框跟着鼠标、单击确定；Esc 或右键取消。
/// </summary>
internal sealed class CaptureOverlay : Window
{
    /// <summary>
    /// The selection is cropped from this still, so it shows the screen as it was when the overlay
    /// opened.
    /// </summary>
    private readonly BitmapSource _still;
    private readonly Size? _fixedPixels;
    private readonly double _scaleX, _scaleY;   // 静帧像素 / 窗口单位
    private readonly RectangleGeometry _hole = new(Rect.Empty);
    private readonly Rectangle _frame;
    private Point _start;
    private bool _dragging;
    private Rect _selection = Rect.Empty;
    private CapturedImage? _result;

    private CaptureOverlay(BitmapSource still, Size? fixedPixels)
    {
        _still = still;
        _fixedPixels = fixedPixels;
        // The overlay is placed and sized from the virtual screen in WPF units, so it spans every
        // monitor.
        var screen = ScreenCapture.VirtualScreen;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        Left = screen.Left;
        Top = screen.Top;
        Width = screen.Width;
        Height = screen.Height;
        Cursor = Cursors.Cross;
        // Both scales map window units to still pixels: a 3840px still over 2560 units gives 1.5.
        _scaleX = still.PixelWidth / screen.Width;
        _scaleY = still.PixelHeight / screen.Height;

        var dim = new System.Windows.Shapes.Path
        {
            Fill = new SolidColorBrush(Color.FromArgb(110, 0, 0, 0)),
            Data = new CombinedGeometry(GeometryCombineMode.Exclude,
                new RectangleGeometry(new Rect(0, 0, screen.Width, screen.Height)), _hole),
        };
        _frame = new Rectangle
        {
            Stroke = new SolidColorBrush(Color.FromRgb(59, 158, 255)),
            StrokeThickness = 1,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Visibility = Visibility.Collapsed,
        };
        // Stretch.Fill makes the still cover the window exactly, so window coordinates times the
        // scales give still coordinates. The frame is added last and draws on top.
        Content = new Grid { Children = { new Image { Source = still, Stretch = Stretch.Fill }, dim, _frame } };

        MouseLeftButtonDown += OnLeftDown;
        MouseMove += OnMove;
        MouseLeftButtonUp += OnLeftUp;
        // Closing without Finish leaves _result null, which RunAsync hands back as a cancel.
        MouseRightButtonDown += (_, _) => Close();
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) Close();
        };
    }

    /// <summary>
    /// Takes a still of the whole virtual screen and lets the user pick a region on it: dragged
    /// out freely, or of fixedPixels (physical pixels) placed with a click. Gives null when cancelled.
    /// </summary>
    public static Task<CapturedImage?> RunAsync(Size? fixedPixels)
    {
        var overlay = new CaptureOverlay(ScreenCapture.GrabVirtualScreen(), fixedPixels);
        // Continuations run asynchronously, so the awaiting code does not execute inside the
        // Closed handler.
        var done = new TaskCompletionSource<CapturedImage?>(TaskCreationOptions.RunContinuationsAsynchronously);
        overlay.Closed += (_, _) => done.TrySetResult(overlay._result);
        overlay.Show();
        overlay.Activate();
        return done.Task;
    }

    private void OnLeftDown(object sender, MouseButtonEventArgs e)
    {
        var point = e.GetPosition(this);
        // In fixed mode one click places the frame and finishes at once; no drag starts.
        if (_fixedPixels is not null)
        {
            PlaceFixed(point);
            Finish();
            return;
        }

        _start = point;
        _dragging = true;
        // Capturing the mouse keeps move and up events arriving when the drag leaves the window.
        CaptureMouse();
    }

    private void OnMove(object sender, MouseEventArgs e)
    {
        var point = e.GetPosition(this);
        if (_fixedPixels is not null) PlaceFixed(point);
        else if (_dragging) ShowSelection(new Rect(_start, point));
    }

    private void OnLeftUp(object sender, MouseButtonEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        ReleaseMouseCapture();
        // 几乎没拖动（误点）不算选区，可以重新拖。
        if (_selection.Width >= 2 && _selection.Height >= 2) Finish();
        else ShowSelection(Rect.Empty);
    }

    /// <summary>
    /// Centres the fixed-size frame on point, kept inside the screen.
    /// </summary>
    private void PlaceFixed(Point point)
    {
        // The fixed size is converted from still pixels to window units and capped at the window:
        // 800px at scale 1.5 is about 533 units. Since w and h never exceed the window, the clamp
        // ranges below stay valid.
        var w = Math.Min(Width, _fixedPixels!.Value.Width / _scaleX);
        var h = Math.Min(Height, _fixedPixels.Value.Height / _scaleY);
        ShowSelection(new Rect(Math.Clamp(point.X - w / 2, 0, Width - w), Math.Clamp(point.Y - h / 2, 0, Height - h), w, h));
    }

    private void ShowSelection(Rect selection)
    {
        _selection = selection;
        _hole.Rect = selection;
        _frame.Visibility = selection.IsEmpty ? Visibility.Collapsed : Visibility.Visible;
        if (selection.IsEmpty) return;
        _frame.Margin = new Thickness(selection.X, selection.Y, 0, 0);
        _frame.Width = selection.Width;
        _frame.Height = selection.Height;
    }

    /// <summary>
    /// Crops the still to the selection (exactly fixedPixels in the fixed mode) and closes.
    /// </summary>
    private void Finish()
    {
        // Fixed mode takes the requested pixel size directly, while freehand mode scales the
        // selection. Both are kept between 1 and the still's size.
        var w = Math.Clamp((int)Math.Round(_fixedPixels?.Width ?? _selection.Width * _scaleX), 1, _still.PixelWidth);
        var h = Math.Clamp((int)Math.Round(_fixedPixels?.Height ?? _selection.Height * _scaleY), 1, _still.PixelHeight);
        // The origin is clamped after the size is known, so rounding cannot push the crop past the
        // still's edge.
        var x = Math.Clamp((int)Math.Round(_selection.X * _scaleX), 0, _still.PixelWidth - w);
        var y = Math.Clamp((int)Math.Round(_selection.Y * _scaleY), 0, _still.PixelHeight - h);
        var image = new CroppedBitmap(_still, new Int32Rect(x, y, w, h));
        // Freezing makes the cropped image unchangeable and usable from other threads.
        image.Freeze();
        _result = new CapturedImage
        {
            Image = image,
            ScreenBounds = new Rect(Left + x / _scaleX, Top + y / _scaleY, w / _scaleX, h / _scaleY),
        };
        Close();
    }
}
