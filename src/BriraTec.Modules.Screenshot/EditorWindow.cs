/*
 * Hosts a screenshot editor. The capture is copied into a Bgra32 WriteableBitmap shown under a
 * shape layer, and a separate toolbar window drives tool choice, colour and commands through the
 * internal handlers. Mouse input on the shape layer is routed by the current EditorTool: vector
 * tools add or stretch shapes, the text tool overlays a TextBox that becomes a TextShape on
 * commit, and the mosaic tool paints straight into the bitmap. Mosaic strokes have their own undo
 * and redo stacks of 64-pixel before-image patches, kept under a byte budget and separate from the
 * shape layer's history. With no tool active, left-drag moves the borderless window. Copy, save
 * and pin all export by rendering the unscaled canvas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.IO;
using Microsoft.Win32;
using BriraTec.Core.Annotate;
using BriraTec.Core.Modules;

namespace BriraTec.Modules.Screenshot;

/// <summary>
/// 截图编辑器。编辑工具栏是独立的工具条窗口，编辑器窗口本身只剩图片和标注层。
/// </summary>
public partial class EditorWindow : Window
{
    /// <summary>
    /// Unconverted original capture. Reset reads its pixels again, so it must stay untouched while
    /// the editable copy is painted over.
    /// </summary>
    private readonly BitmapSource _source;
    private readonly IScreenshotService? _screenshotService;
    private readonly EditorToolbarWindow _toolbar;
    private readonly ISettingsService? _settings;

    /// <summary>
    /// 位图撤销步骤：矩形内原始（操作前）像素。
    /// </summary>
    private readonly record struct BitmapPatch(Int32Rect Rect, byte[] Pixels);

    // 当前工具设置
    private ArrowPreset _arrowPreset;
    /// <summary>
    /// The text style and the shape colour start as the same red but are kept apart: committed text
    /// takes its colour from the style, and every other shape takes it from _color.
    /// </summary>
    private TextStyleOptions _textStyle = new("Microsoft YaHei", 22, false, false, Color.FromRgb(229, 57, 53), "");
    private Color _color = Color.FromRgb(229, 57, 53);
    private double _thickness = 4;
    /// <summary>
    /// Margin around the image in WPF units. The fit calculation reserves it twice in height, and
    /// positioning over the captured region subtracts it once from left and top.
    /// </summary>
    private const double ShadowPad = 16;

    /// <summary>
    /// None is the idle state: left-drag moves the window, and when the toolbar is hidden the wheel
    /// zooms.
    /// </summary>
    private EditorTool _tool = EditorTool.None;
    private Point _dragStart;
    private bool _dragging;
    private PenShape? _penShape;
    /// <summary>
    /// Shape added on mouse down and stretched on each move. On mouse up only this reference is
    /// cleared, and the shape stays in the layer.
    /// </summary>
    private ShapeBase? _previewShape;
    private TextBox? _activeTextInput;
    /// <summary>
    /// Re-entrancy guard for CommitText. Removing the box moves focus away, which raises LostFocus
    /// and calls CommitText a second time.
    /// </summary>
    private bool _committingText;
    /// <summary>
    /// Shape that the open TextBox will replace on commit; null means the box creates a new
    /// TextShape.
    /// </summary>
    private TextShape? _editingShape;
    private TextShape? _draggingText;
    private TextShape? _selectedText;
    /// <summary>
    /// Distance from the text's Position to the grab point, so the text keeps its place under the
    /// cursor instead of jumping its corner to it.
    /// </summary>
    private Point _dragTextOffset;
    private Point _dragTextStart;

    // 马赛克涂抹状态：每次按下-移动-抬起是一个整体，抬起后才压入撤销栈
    private WriteableBitmap? _editable;
    /// <summary>
    /// Stride is always _width * 4, because every pixel is four Bgra32 bytes. All three values are
    /// stored so reset can refill the bitmap without reading it first.
    /// </summary>
    private int _width, _height, _stride;
    private byte[]? _mosaicBase;          // 涂抹开始时的原始像素（笔刷再次经过时从这里采样）
    /// <summary>
    /// During a stroke, MosaicBrush.Paint reads from _mosaicBase and writes into this full-image
    /// copy. Only the dirty rectangle is then copied from it into the visible bitmap.
    /// </summary>
    private byte[] _mosaicWorking = System.Array.Empty<byte>();
    private double _mosaicOpacity = 1;
    private int _mosaicBlock = 8;
    private int _mosaicBrush = 20;

    private double _badgeDiameter = 32;

    // 位图操作（马赛克）的撤销重做：只保存改动过的矩形缓冲区（按 64px 分块），
    // 因此内存与改动面积成正比，而不是与图像面积成正比。
    private readonly Stack<List<BitmapPatch>> _bitmapUndo = new();
    private readonly Stack<List<BitmapPatch>> _bitmapRedo = new();
    /// <summary>
    /// Counts only the bytes held in _bitmapUndo. ApplyPatches moves this total up or down as steps
    /// pass between the two stacks.
    /// </summary>
    private long _bitmapUndoBytes;
    private List<BitmapPatch>? _strokePatches;   // 当前一笔涂抹收到的改动矩形
    private readonly HashSet<long> _strokeBlocks = new(); // 当前一笔走过的 64px 块
    private const int PatchBlock = 64;
    /// <summary>撤销缓冲区累计上限（64 MB）。</summary>
    private const long BitmapUndoBudget = 64L * 1024 * 1024;

    /// <summary>
    /// Both timers work as one-shots, because each Tick handler stops its timer before hiding its
    /// badge.
    /// </summary>
    private readonly DispatcherTimer _toastTimer = new() { Interval = TimeSpan.FromSeconds(1.8) };
    private readonly DispatcherTimer _zoomBadgeTimer = new() { Interval = TimeSpan.FromSeconds(1.4) };
    /// <summary>
    /// Next number for a new badge. Reset sets it back to 1; deleting or undoing badges does not
    /// lower it.
    /// </summary>
    private int _badgeCounter = 1;
    /// <summary>当前显示缩放倍数（1.0 = 按原始大小显示）。</summary>
    private double _zoom = 1;
    private int _pixelWidth, _pixelHeight;
    /// <summary>
    /// Stays default when the caller passes no bounds, and then the window is centred on the
    /// virtual screen instead.
    /// </summary>
    private Rect _screenBounds;                 // 截图覆盖的屏幕区域（WPF 单位，与窗口坐标一致）

    private bool _windowDragging;
    /// <summary>
    /// Window dragging works in physical screen pixels from GetCursorPos, not in WPF mouse
    /// positions, so moving the window under the cursor does not shift the reference point.
    /// </summary>
    private NativePoint _dragCursorStart;
    private Point _dragWindowStart;
    /// <summary>
    /// DPI scale captured once when the drag starts, and used to turn pixel deltas back into WPF
    /// units.
    /// </summary>
    private double _dragScale = 1;

    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Returns the cursor in physical screen pixels; UpdateWindowDrag divides by the DPI scale to
    /// get WPF units.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out NativePoint point);

    public EditorWindow(BitmapSource source, IScreenshotService? screenshotService,
        bool autoCopied = false, Rect screenBounds = default, ISettingsService? settings = null)
    {
        // The timer handlers and Status use controls and the toolbar, so InitializeComponent has
        // to run first.
        InitializeComponent();
        _toastTimer.Tick += (_, _) => { _toastTimer.Stop(); ToastBorder.Visibility = Visibility.Collapsed; };
        _zoomBadgeTimer.Tick += (_, _) => { _zoomBadgeTimer.Stop(); ZoomBadge.Visibility = Visibility.Collapsed; };
        _source = source;
        _screenshotService = screenshotService;

        // 统一转成 Bgra32 可编辑位图
        var converted = source.Format == System.Windows.Media.PixelFormats.Bgra32
            ? source
            : new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        var w = converted.PixelWidth;
        var h = converted.PixelHeight;
        // Four bytes per pixel for Bgra32, so a 1000-pixel-wide image has a 4000-byte row.
        var stride = w * 4;
        var pixels = new byte[stride * h];
        converted.CopyPixels(pixels, stride, 0);
        _width = w;
        _height = h;
        _stride = stride;
        // At 96 DPI one image pixel is one WPF unit. CanvasHost and ShapeLayer are sized to the
        // pixel dimensions, so mouse positions on ShapeLayer can index the pixel buffers directly.
        _editable = new WriteableBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);
        _editable.WritePixels(new Int32Rect(0, 0, w, h), pixels, stride, 0);
        ImageDisplay.Source = _editable;
        FrameShadow.Apply(FrameShadowEffect, _source);

        CanvasHost.Width = w;
        CanvasHost.Height = h;
        ShapeLayer.Width = w;
        ShapeLayer.Height = h;
        ShapeLayer.MouseDown += OnCanvasMouseDown;
        ShapeLayer.MouseMove += OnCanvasMouseMove;
        ShapeLayer.MouseUp += OnCanvasMouseUp;
        MouseWheel += OnEditorMouseWheel;
        MouseMove += OnWindowMouseMove;
        MouseUp += OnWindowMouseUp;

        // The toolbar must exist before Status, SyncMosaicSettings and the size and location
        // handlers are used, since all of them call into it.
        _toolbar = new EditorToolbarWindow(this);
        SizeChanged += (_, _) => _toolbar.FollowEditor();
        LocationChanged += (_, _) => _toolbar.FollowEditor();

        _settings = settings;
        if (settings is not null)
        {
            // Stored settings are clamped to the same ranges the wheel and the settings dialog
            // use, so an edited settings file cannot push block, brush or opacity outside them.
            _mosaicBlock = Math.Clamp(settings.Get("screenshot", "mosaic.block", 8), 4, 24);
            _mosaicBrush = Math.Clamp(settings.Get("screenshot", "mosaic.brush", 20), 8, 80);
            // Opacity is stored as a whole percentage; for example 60 becomes 0.6, and values
            // below 20 are raised to 0.2.
            _mosaicOpacity = Math.Clamp(settings.Get("screenshot", "mosaic.opacity", 100) / 100.0, 0.2, 1.0);
        }
        _toolbar.SyncMosaicSettings(_mosaicBlock, (int)Math.Round(_mosaicOpacity * 100), _mosaicBrush);

        _tool = EditorTool.None;
        Status("左键拖动图片 · 滚轮缩放 · 空格隐藏 / 显示功能区");
        // The size comes from the source, which has the same pixel dimensions as the converted
        // bitmap.
        Title = $"BriraTec 截图编辑器 - {source.PixelWidth} × {source.PixelHeight}";
        ApplyFloatingLayout(source.PixelWidth, source.PixelHeight, screenBounds);

        // Placement waits for Loaded because CenterOnCapturedRegion needs the laid-out ActualWidth
        // and ActualHeight, and the toolbar follows only once the editor's final position is
        // known.
        Loaded += (_, _) =>
        {
            CenterOnCapturedRegion();
            if (!_toolbar.IsVisible)
            {
                _toolbar.Show();
            }

            _toolbar.FollowEditor();
        };

        if (autoCopied)
        {
            Status("已自动复制到剪贴板");
            ShowToast("已复制到剪贴板");
        }
    }

    /// <summary>
    /// All status text goes to the toolbar window, so this works even while the toolbar is hidden.
    /// </summary>
    private void Status(string text) => _toolbar.SetStatus(text);

    #region 缩放 / 窗口定位

    /// <summary>
    /// The zoom is never above 1, so the image is shown at most at native size. Example: a
    /// 2560×1440 capture on a 1920×1080 virtual screen gives min((1920 - 24)/2560, (1080 - 32 -
    /// 48)/1440) = min(0.74, 0.694), so the zoom is 0.694. An 800×600 capture fits above 1 and is
    /// shown at 1.
    /// </summary>
    private void ApplyFloatingLayout(int pixelWidth, int pixelHeight, Rect screenBounds)
    {
        _pixelWidth = pixelWidth;
        _pixelHeight = pixelHeight;
        _screenBounds = screenBounds;
        var area = WorkingArea();
        var fit = Math.Min((area.Width - 24) / Math.Max(1, pixelWidth),
                           (area.Height - ShadowPad * 2 - 48) / Math.Max(1, pixelHeight));
        SetZoom(Math.Clamp(Math.Min(1d, fit), 0.1, 1d), showBadge: false);
    }

    /// <summary>
    /// The virtual screen spans all monitors. Each size is at least 200 so later clamps and
    /// divisions always have room.
    /// </summary>
    private static Rect WorkingArea()
        => new(
            SystemParameters.VirtualScreenLeft,
            SystemParameters.VirtualScreenTop,
            Math.Max(200, SystemParameters.VirtualScreenWidth),
            Math.Max(200, SystemParameters.VirtualScreenHeight));

    /// <summary>
    /// With captured bounds, the window is shifted left and up by ShadowPad, the same margin
    /// reserved in the fit. Without usable bounds it is centred on the virtual screen.
    /// </summary>
    private void CenterOnCapturedRegion()
    {
        var area = WorkingArea();
        var winW = Math.Max(1, ActualWidth);
        var winH = Math.Max(1, ActualHeight);
        double left, top;
        if (_screenBounds.IsEmpty || _screenBounds.Width <= 0 || _screenBounds.Height <= 0)
        {
            left = area.Left + (area.Width - winW) / 2;
            top = area.Top + (area.Height - winH) / 2;
        }
        else
        {
            left = _screenBounds.Left - ShadowPad;
            top = _screenBounds.Top - ShadowPad;
        }
        // Math.Clamp throws when its minimum is above its maximum. Math.Max keeps the maximum at
        // least the left edge when the window is wider than the area, so the window is then pinned
        // to the left edge.
        Left = Math.Clamp(left, area.Left, Math.Max(area.Left, area.Right - winW));
        Top = Math.Clamp(top, area.Top, Math.Max(area.Top, area.Bottom - winH));
    }

    /// <summary>
    /// Zoom is limited to 10%–800%. A LayoutTransform, unlike a RenderTransform, changes the
    /// measured size, so the window grows and shrinks with the zoom.
    /// </summary>
    private void SetZoom(double zoom, bool showBadge = true)
    {
        _zoom = Math.Clamp(zoom, 0.1, 8);
        ZoomHost.LayoutTransform = new ScaleTransform(_zoom, _zoom);
        if (showBadge)
        {
            ZoomText.Text = $"{_zoom * 100:0}%";
            ZoomBadge.Visibility = Visibility.Visible;
            // Restarting the timer keeps the badge up for a full 1.4 seconds after the last wheel
            // step.
            _zoomBadgeTimer.Stop();
            _zoomBadgeTimer.Start();
        }
    }

    private void OnEditorMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (_activeTextInput is not null)
        {
            return; // 输入文字时滚轮留给文本框滚动
        }

        // 工具栏可见时，滚轮用来调当前工具的大小
        // （线宽 / 字号 / 编号大小 / 马赛克笔刷与颗粒）。
        if (_toolbar.IsVisible)
        {
            // Only the sign of Delta is used, so each wheel event is one step whatever its
            // magnitude.
            AdjustToolSize(e.Delta > 0 ? 1 : -1);
            e.Handled = true;
            return;
        }

        // 工具栏没打开时，滚轮是缩放图片的
        var factor = e.Delta > 0 ? 1.1 : 1 / 1.1;
        SetZoom(_zoom * factor);
        // fit 时容器尺寸刚好等于窗口尺寸，缩小后要让窗口贴着收缩，避免出现大块透明区域
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            ClampIntoWorkingArea();
            _toolbar.FollowEditor();
        });
        e.Handled = true;
    }

    /// <summary>
    /// 滚轮调整当前工具的大小：
    /// 线宽 / 字号 / 编号直径 / 马赛克笔刷（按 Shift 调颗粒）。
    /// </summary>
    private void AdjustToolSize(int direction)
    {
        switch (_tool)
        {
            case EditorTool.None:
                ShowToast("先点一个工具，滚轮才能调它的大小");
                Status("滚轮需要先选中工具（画笔 / 箭头 / 文字 / 马赛克…）");
                break;

            case EditorTool.Text:
                // Font size moves by 2 per notch within 10–120. It changes the style used for new
                // text and, when a text is selected, that text as well.
                var newSize = Math.Clamp(_textStyle.FontSize + direction * 2, 10, 120);
                _textStyle = _textStyle with { FontSize = newSize };
                // 正在选中某段文字就直接改它
                if (_selectedText is not null)
                {
                    var index = ShapeLayer.IndexOf(_selectedText);
                    if (index >= 0)
                    {
                        // The selected text is cloned, changed and swapped in at the same index,
                        // and the selection then points at the clone.
                        var resized = _selectedText.Clone();
                        resized.FontSize = newSize;
                        ShapeLayer.Replace(index, resized);
                        _selectedText = resized;
                    }
                }

                ShowToast($"字号 {newSize:0}");
                Status($"滚轮调字号：{newSize:0}");
                break;

            case EditorTool.Mosaic:
                if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
                {
                    // Shift+wheel changes the mosaic block by 1 within 4–24. The plain wheel
                    // changes the brush by 4 within 8–80. Both are saved and pushed back to the
                    // toolbar so its controls match.
                    _mosaicBlock = Math.Clamp(_mosaicBlock + direction, 4, 24);
                    PersistMosaic();
                    _toolbar.SyncMosaicSettings(
                        _mosaicBlock, (int)Math.Round(_mosaicOpacity * 100), _mosaicBrush);
                    ShowToast($"马赛克颗粒 {_mosaicBlock}px");
                    Status($"Shift+滚轮调马赛克颗粒：{_mosaicBlock}px");
                }
                else
                {
                    _mosaicBrush = Math.Clamp(_mosaicBrush + direction * 4, 8, 80);
                    PersistMosaic();
                    _toolbar.SyncMosaicSettings(
                        _mosaicBlock, (int)Math.Round(_mosaicOpacity * 100), _mosaicBrush);
                    ShowToast($"马赛克笔刷 {_mosaicBrush}px");
                    Status($"滚轮调马赛克笔刷：{_mosaicBrush}px（Shift+滚轮调颗粒）");
                }

                break;

            case EditorTool.Number:
                // Changes only the diameter used for badges placed afterwards; existing badges
                // keep theirs.
                _badgeDiameter = Math.Clamp(_badgeDiameter + direction * 2, 16, 96);
                ShowToast($"编号大小 {_badgeDiameter:0}");
                Status($"滚轮调编号大小：{_badgeDiameter:0}");
                break;

            default:
                // Covers pen, arrow, rectangle, ellipse and highlight: 0.5 per notch within 1–40,
                // used by the next shape drawn.
                _thickness = Math.Clamp(_thickness + direction * 0.5, 1, 40);
                ShowToast($"线宽 {(_thickness):0.#}");
                Status($"滚轮调线宽：{_thickness:0.#}");
                break;
        }
    }

    /// <summary>
    /// Same clamp as CenterOnCapturedRegion, applied to the current position after a zoom change.
    /// </summary>
    private void ClampIntoWorkingArea()
    {
        var area = WorkingArea();
        Left = Math.Clamp(Left, area.Left, Math.Max(area.Left, area.Right - ActualWidth));
        Top = Math.Clamp(Top, area.Top, Math.Max(area.Top, area.Bottom - ActualHeight));
    }

    #endregion

    #region 无边框窗口拖动
    internal void BeginWindowDrag()
    {
        GetCursorPos(out _dragCursorStart);
        _dragWindowStart = new Point(Left, Top);
        _dragScale = GetDpiScale();
        _windowDragging = true;
    }

    internal void UpdateWindowDrag()
    {
        if (!_windowDragging)
        {
            return;
        }

        GetCursorPos(out var cursor);
        // Example: at 150% scaling a 150-pixel cursor move moves the window 100 WPF units.
        Left = _dragWindowStart.X + (cursor.X - _dragCursorStart.X) / _dragScale;
        Top = _dragWindowStart.Y + (cursor.Y - _dragCursorStart.Y) / _dragScale;
    }

    internal void EndWindowDrag() => _windowDragging = false;

    /// <summary>
    /// Uses the horizontal device transform for both axes. It falls back to 1 when the window has
    /// no presentation source yet or the transform cannot be read.
    /// </summary>
    private double GetDpiScale()
    {
        try
        {
            var source = PresentationSource.FromVisual(this);
            var scale = source?.CompositionTarget?.TransformToDevice.M11 ?? 1;
            return scale <= 0 ? 1 : scale;
        }
        catch
        {
            return 1;
        }
    }

    private void OnWindowMouseMove(object sender, MouseEventArgs e)
    {
        // A window drag runs only while the left button is held with no tool, no shape drag and no
        // open text box. Any other state ends a drag that is in progress.
        if (Mouse.LeftButton != MouseButtonState.Pressed || _tool != EditorTool.None
            || _dragging || _activeTextInput is not null)
        {
            if (_windowDragging)
            {
                EndWindowDrag();
            }

            return;
        }

        // The drag starts on the first qualifying move and not on button down, so plain clicks do
        // not start it.
        if (!_windowDragging)
        {
            BeginWindowDrag();
        }

        UpdateWindowDrag();
    }

    private void OnWindowMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_windowDragging)
        {
            return;
        }

        EndWindowDrag();
        // Releases the capture taken on the window by OnCanvasMouseDown when it started a drag.
        ReleaseMouseCapture();
    }

    #endregion

    private void ShowToast(string message)
    {
        ToastText.Text = message;
        ToastBorder.Visibility = Visibility.Visible;
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    protected override void OnClosed(EventArgs e)
    {
        _toastTimer.Stop();
        _zoomBadgeTimer.Stop();
        // The toolbar is a separate window and does not close with the editor, so it is hidden and
        // closed here.
        if (_toolbar.IsVisible)
        {
            _toolbar.Hide();
        }

        _toolbar.Close();
        base.OnClosed(e);
    }

    #region 快捷键 / 工具栏事件

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape has two jobs: with a text box open it discards the box, otherwise it closes the
        // editor.
        if (e.Key == Key.Escape)
        {
            if (_activeTextInput is not null)
            {
                CancelTextInput();
            }
            else
            {
                Close();
            }

            e.Handled = true;
            return;
        }

        // 输入文字时不响应普通快捷键，让键盘给文本框用
        // The check happens after Escape, so Escape still cancels text input, while Space and Ctrl
        // shortcuts are left to the text box.
        if (Keyboard.FocusedElement is TextBox or PasswordBox)
        {
            return;
        }

        if (e.Key == Key.Space)
        {
            _toolbar.ToggleVisibility();
            e.Handled = true;
            return;
        }

        // Beyond Escape and Space, only Ctrl combinations are shortcuts here; other keys pass
        // through.
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Z:
                OnUndoClick(sender, e);
                e.Handled = true;
                break;
            case Key.Y:
                OnRedoClick(sender, e);
                e.Handled = true;
                break;
            case Key.C:
                OnCopyClick(sender, e);
                e.Handled = true;
                break;
            case Key.S:
                OnSaveClick(sender, e);
                e.Handled = true;
                break;
            case Key.D0 or Key.NumPad0:
                SetZoom(1);
                e.Handled = true;
                break;
        }
    }

    internal void OnToolChanged(object sender, RoutedEventArgs e)
    {
        // Pending text is committed first, so switching tools does not lose it.
        CommitActiveTextInput();
        // Returns while the toolbar or its pen button is not yet available, for example during
        // initialisation.
        if (_toolbar?.ToolPen == null)
        {
            return;
        }

        // The checked toggle buttons are tested in a fixed order, and the first one checked
        // decides the tool. With none checked the tool is None.
        if (_toolbar.ToolPen.IsChecked == true)
        {
            _tool = EditorTool.Pen;
        }
        else if (_toolbar.ToolArrow.IsChecked == true)
        {
            _tool = EditorTool.Arrow;
        }
        else if (_toolbar.ToolRect.IsChecked == true)
        {
            _tool = EditorTool.Rect;
        }
        else if (_toolbar.ToolEllipse.IsChecked == true)
        {
            _tool = EditorTool.Ellipse;
        }
        else if (_toolbar.ToolHighlight.IsChecked == true)
        {
            _tool = EditorTool.Highlight;
        }
        else if (_toolbar.ToolNumber.IsChecked == true)
        {
            _tool = EditorTool.Number;
        }
        else if (_toolbar.ToolMosaic.IsChecked == true)
        {
            _tool = EditorTool.Mosaic;
        }
        else if (_toolbar.ToolText.IsChecked == true)
        {
            _tool = EditorTool.Text;
        }
        else
        {
            _tool = EditorTool.None;
        }

        // 切换工具时的操作说明：让用户一眼看出"现在能干什么"。
        string toolHint = _tool switch
        {
            EditorTool.Pen => "按住左键自由绘制",
            EditorTool.Arrow => "拖拽绘制箭头",
            EditorTool.Rect => "拖拽绘制矩形",
            EditorTool.Ellipse => "拖拽绘制椭圆",
            EditorTool.Highlight => "拖拽框选需要高亮的区域（半透明）",
            EditorTool.Number => "点击放置编号气泡，双击已有编号可修改",
            EditorTool.Mosaic => "按住左键涂抹打马赛克（可撤销）",
            EditorTool.Text => "点击画面输入文字，双击已有文字可直接改",
            _ => "没有选中工具：左键可以拖动图片；空格打开功能区",
        };
        Status(toolHint);
    }

    private void SetTool(EditorTool tool)
    {
        _tool = tool;
        _toolbar?.SyncFromEditor(tool);
    }

    /// <summary>
    /// Only the editor's tool is reset here; the toolbar's buttons are not changed.
    /// </summary>
    internal void DeactivateTool()
    {
        CommitActiveTextInput();
        _tool = EditorTool.None;
        Status("已取消工具：左键可以拖动图片，空格重新打开功能区");
    }

    internal void OnMosaicSettingsClick(object sender, RoutedEventArgs e)
    {
        var dialog = new MosaicSettingsDialog(
            _mosaicBlock,
            (int)Math.Round(_mosaicOpacity * 100),
            _mosaicBrush)
        {
            Owner = this
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // Block and brush are taken as the dialog returns them; only opacity is clamped here, to
        // 0.2–1.
        _mosaicBlock = dialog.Block;
        _mosaicBrush = dialog.Brush;
        _mosaicOpacity = Math.Clamp(dialog.Opacity / 100.0, 0.2, 1);
        PersistMosaic();
        _toolbar.SyncMosaicSettings(dialog.Block, dialog.Opacity, dialog.Brush);
        Status($"马赛克设置：颗粒 {dialog.Block}px、笔刷 {dialog.Brush}px、透明度 {dialog.Opacity}%");
    }

    /// <summary>
    /// Saves the three mosaic values under the same keys the constructor reads. Opacity is stored
    /// as a whole percentage.
    /// </summary>
    private void PersistMosaic()
    {
        _settings?.Set("screenshot", "mosaic.block", _mosaicBlock);
        _settings?.Set("screenshot", "mosaic.brush", _mosaicBrush);
        _settings?.Set("screenshot", "mosaic.opacity", (int)Math.Round(_mosaicOpacity * 100));
    }

    internal void OnColorClick(object sender, RoutedEventArgs e)
    {
        // The colour swatch button carries its colour in Tag as a string; buttons whose Tag is not
        // a colour string are ignored.
        if (sender is Button { Tag: string hex } && TryParseColor(hex, out var color))
        {
            _color = color;
            Status("颜色已切换");
        }
    }

    internal void OnCustomColorClick(object sender, RoutedEventArgs e)
    {
        var dialog = new BriraTec.Core.Controls.ColorPickerDialog(_color) { Owner = this };
        if (dialog.ShowDialog() == true && dialog.SelectedColor is { } color)
        {
            _color = color;
            Status("颜色已设置");
        }
    }

    internal void OnArrowPresetChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_toolbar == null)
        {
            return;
        }

        // Index 1 means double-headed. Any other index, including -1 with nothing selected, means
        // standard.
        _arrowPreset = _toolbar.ArrowPresetCombo.SelectedIndex == 1
            ? ArrowPreset.DoubleHeaded
            : ArrowPreset.Standard;
    }

    private void OnCanvasMouseDown(object sender, MouseButtonEventArgs e)
    {
        // With no tool, a left press starts a window drag and captures the mouse on the window, so
        // OnWindowMouseMove and OnWindowMouseUp keep getting events when the cursor leaves the
        // image.
        if (e.ChangedButton == MouseButton.Left && _tool == EditorTool.None)
        {
            BeginWindowDrag();
            CaptureMouse();
            e.Handled = true;
            return;
        }
        if (e.ChangedButton != MouseButton.Left)
        {
            return;
        }

        // Pending text is committed before any new action, so a click elsewhere confirms the open
        // box.
        CommitActiveTextInput();
        // ShapeLayer coordinates are image pixels, because the layer is sized to the bitmap and
        // the zoom sits outside it.
        var point = e.GetPosition(ShapeLayer);
        if (e.ClickCount == 2 && _tool != EditorTool.Mosaic)
        {
            // 双击：跳过单击已经踩下的工具，改走"编辑已有标注"——文字和编号气泡都能改。
            // 马赛克工具则必须能再续一笔，所以它跳过这个分支。
            if (HitText(point) is { } textForEdit)
            {
                _dragging = false;
                _draggingText = null;
                ShapeLayer.ReleaseMouseCapture();
                OpenTextEditor(textForEdit.Position, textForEdit.Text, textForEdit);
                return;
            }

            // Text is hit-tested before badges, so a text that overlaps a badge wins the
            // double-click.
            if (HitNumberBadge(point) is { } badgeForEdit)
            {
                _dragging = false;
                _draggingText = null;
                ShapeLayer.ReleaseMouseCapture();
                EditNumberBadge(badgeForEdit);
                return;
            }
        }
        // 编号工具下没命中已有标注的连击不再放新编号。
        if (e.ClickCount > 1 && _tool == EditorTool.Number)
        {
            return;
        }

        // Mouse capture on the layer keeps moves and the final mouse up coming while the pointer
        // is outside the image, so every started drag gets its mouse up.
        _dragStart = point;
        _dragging = true;
        ShapeLayer.CaptureMouse();

        switch (_tool)
        {
            case EditorTool.Pen:
                _penShape = new PenShape { Color = _color, Thickness = _thickness };
                _penShape.Points.Add(point);
                ShapeLayer.Add(_penShape);
                break;
            case EditorTool.Arrow:
                _previewShape = new ArrowShape(_color, _thickness, point, point) { Preset = _arrowPreset };
                ShapeLayer.Add(_previewShape);
                break;
            case EditorTool.Rect:
                _previewShape = new RectShape { Color = _color, Thickness = _thickness, Bounds = new Rect(point, new Size(0, 0)) };
                ShapeLayer.Add(_previewShape);
                break;
            case EditorTool.Ellipse:
                _previewShape = new EllipseShape { Color = _color, Thickness = _thickness, Bounds = new Rect(point, new Size(0, 0)) };
                ShapeLayer.Add(_previewShape);
                break;
            case EditorTool.Highlight:
                _previewShape = new HighlightShape { Color = _color, Bounds = new Rect(point, new Size(0, 0)) };
                ShapeLayer.Add(_previewShape);
                break;
            case EditorTool.Number:
                // The counter is read and then incremented, so the status shows _badgeCounter - 1,
                // the number just placed.
                var badge = new NumberBadgeShape
                {
                    Position = point,
                    Number = _badgeCounter++,
                    Color = _color,
                    Thickness = 2,
                    FillColor = _color,
                    Diameter = _badgeDiameter,
                };
                ShapeLayer.Add(badge);
                Status($"已添加编号 {_badgeCounter - 1}（继续点击添加，双击修改）");
                break;
            case EditorTool.Mosaic:
                // The stroke snapshot must be taken before the first dab, so that the first dab's
                // patches already hold the untouched pixels.
                BeginMosaicStroke();
                PaintMosaicAt(point);
                break;
            case EditorTool.Text:
                // The text tool cancels the generic drag first. Only a hit on existing text starts
                // a drag again, this time for moving that text.
                _dragging = false;
                ShapeLayer.ReleaseMouseCapture();
                if (HitText(point) is { } existing)
                {
                    // 单击已有文字：选中它（可拖动或进行工具栏的样式设置）
                    _selectedText = existing;
                    _draggingText = existing;
                    _dragTextOffset = new Point(point.X - existing.Position.X, point.Y - existing.Position.Y);
                    _dragTextStart = point;
                    _dragging = true;
                    ShapeLayer.CaptureMouse();
                }
                else
                {
                    OpenTextEditor(point, "", null);
                }
                break;
        }
    }

    private void OnCanvasMouseMove(object sender, MouseEventArgs e)
    {
        if (!_dragging)
        {
            return;
        }

        var point = e.GetPosition(ShapeLayer);
        if (_draggingText is not null)
        {
            // 拖动已有文字
            _draggingText.Position = new Point(point.X - _dragTextOffset.X, point.Y - _dragTextOffset.Y);
            ShapeLayer.Refresh();
            return;
        }
        switch (_tool)
        {
            case EditorTool.Pen:
                // Each move adds one point, so fast moves give straight segments between the
                // sampled points.
                _penShape?.Points.Add(point);
                ShapeLayer.Refresh();
                break;
            case EditorTool.Arrow when _previewShape is ArrowShape arrow:
                arrow.End = point;
                ShapeLayer.Refresh();
                break;
            case EditorTool.Rect when _previewShape is RectShape rect:
                // Width and height stay non-negative when the drag goes up or left of its start
                // point.
                rect.Bounds = NormalizeRect(_dragStart, point);
                ShapeLayer.Refresh();
                break;
            case EditorTool.Ellipse when _previewShape is EllipseShape ellipse:
                ellipse.Bounds = NormalizeRect(_dragStart, point);
                ShapeLayer.Refresh();
                break;
            case EditorTool.Highlight when _previewShape is HighlightShape highlight:
                highlight.Bounds = NormalizeRect(_dragStart, point);
                ShapeLayer.Refresh();
                break;
            case EditorTool.Mosaic:
                PaintMosaicAt(point);
                break;
        }
    }

    private void OnCanvasMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_dragging)
        {
            return;
        }

        _dragging = false;
        ShapeLayer.ReleaseMouseCapture();
        if (_draggingText is not null)
        {
            // 区分单击与拖动：几乎没移动就当作编辑文字。
            var endPoint = e.GetPosition(ShapeLayer);
            // Movement is measured as the Manhattan distance. Example: from (100, 50) to (103, 52)
            // gives 3 + 2 = 5, which is below 6, so the text opens for editing instead of being
            // reported as moved.
            var moved = Math.Abs(_dragTextStart.X - endPoint.X) + Math.Abs(_dragTextStart.Y - endPoint.Y);
            var clicked = _draggingText;
            _draggingText = null;
            if (moved < 6)
            {
                OpenTextEditor(clicked.Position, clicked.Text, clicked);
            }
            else
            {
                Status("文字已移动");
            }

            return;
        }

        if (_tool == EditorTool.Mosaic)
        {
            // 本地预览已经在涂抹时写入；一笔结束才进撤销栈，保证一次按住打码可一次撤销。
            EndMosaicStroke();
            Status("已打马赛克（可继续涂抹，或点撤销恢复）");
        }

        // The previewed shape stays in the layer; clearing these references ends its live updates.
        _previewShape = null;
        _penShape = null;
    }

    internal void OnTextStyleClick(object sender, RoutedEventArgs e)
    {
        // With a text selected, the dialog starts from that text's style instead of the tool's.
        var initial = _selectedText is null
            ? _textStyle
            : new TextStyleOptions(
                _selectedText.FontFamily,
                _selectedText.FontSize,
                _selectedText.Weight >= FontWeights.Bold,
                _selectedText.Style == FontStyles.Italic,
                _selectedText.Color,
                "");
        var dialog = new TextStyleDialog(
            initial.FontFamily, initial.FontSize, initial.Bold, initial.Italic, initial.Color, null) { Owner = this };
        if (dialog.ShowDialog() != true || dialog.Result is not { } style)
        {
            return;
        }

        _textStyle = style;
        // Choosing a text style also sets the colour used by the other tools.
        _color = style.Color;
        // 如果选中了已有文字，直接改它
        if (_selectedText is not null)
        {
            var index = ShapeLayer.IndexOf(_selectedText);
            if (index >= 0)
            {
                var updated = _selectedText.Clone();
                updated.FontFamily = style.FontFamily;
                updated.FontSize = style.FontSize;
                updated.Weight = style.Bold ? FontWeights.Bold : FontWeights.Normal;
                updated.Style = style.Italic ? FontStyles.Italic : FontStyles.Normal;
                updated.Color = style.Color;
                ShapeLayer.Replace(index, updated);
                _selectedText = updated;
                Status("选中文字已改样式");
                return;
            }
        }

        Status("文字样式已设置，点击画面即可输入文字");
    }

    #endregion

    #region 文字工具

    private void OpenTextEditor(Point position, string text, TextShape? existing)
    {
        // 切换文字框前先确认上一个：切走时文字也要落盘
        CommitActiveTextInput();
        // Existing text is edited with its own style, and new text uses the current tool style.
        var initial = existing is null
            ? _textStyle
            : new TextStyleOptions(existing.FontFamily, existing.FontSize, existing.Weight >= FontWeights.Bold, existing.Style == FontStyles.Italic, existing.Color, "");

        var box = new TextBox
        {
            Text = text,
            FontFamily = new FontFamily(initial.FontFamily),
            FontSize = initial.FontSize,
            FontWeight = initial.Bold ? FontWeights.Bold : FontWeights.Normal,
            FontStyle = initial.Italic ? FontStyles.Italic : FontStyles.Normal,
            Foreground = new SolidColorBrush(initial.Color),
            Background = new SolidColorBrush(Color.FromArgb(40, 0, 0, 0)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(190, 59, 158, 255)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(3, 1, 3, 1),
            MinWidth = 40,
            MaxWidth = Math.Max(80, _width - position.X),
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = false,
        };
        Canvas.SetLeft(box, position.X);
        Canvas.SetTop(box, position.Y);
        TextHost.Children.Add(box);
        box.Focus();
        box.SelectAll();

        box.KeyDown += (_, ev) =>
        {
            if (ev.Key == Key.Enter)
            {
                // 回车确认
                CommitText(box);
                ev.Handled = true;
            }
            else if (ev.Key == Key.Escape)
            {
                // ESC 取消，不提交。
                CancelTextInput();
                ev.Handled = true;
            }
        };
        // Leaving the box by clicking elsewhere or switching windows confirms the text just as
        // Enter does.
        box.LostFocus += (_, _) => CommitText(box);

        _activeTextInput = box;
        _editingShape = existing;
        Status("输入文字后按回车确认（ESC 取消）");
    }

    private void CommitText(TextBox box)
    {
        if (_committingText)
        {
            return; // 回车确认后会把输入框移除，随后会触发 LostFocus；这里掐断重入。
        }

        _committingText = true;
        try
        {
            // The box may already have been removed by an earlier commit or a cancel; then no
            // shape is created or changed.
            if (TextHost.Children.Contains(box))
            {
                // Whitespace-only input counts as empty. It removes the edited text, or creates
                // nothing for a new box.
                var content = string.IsNullOrWhiteSpace(box.Text) ? "" : box.Text;
                if (content.Length == 0)
                {
                    // 编辑已有文字且被清空：删除它，避免留下空白僵尸形状。
                    if (_editingShape is not null && ShapeLayer.IndexOf(_editingShape) >= 0)
                    {
                        ShapeLayer.Remove(_editingShape);
                    }
                }
                else if (_editingShape is not null)
                {
                    var index = ShapeLayer.IndexOf(_editingShape);
                    if (index >= 0)
                    {
                        // Edited text is written to a clone that replaces the original at the same
                        // index, and that clone becomes the selection.
                        var updated = _editingShape.Clone();
                        updated.Text = content;
                        ShapeLayer.Replace(index, updated);
                        _selectedText = updated;
                    }
                }
                else
                {
                    var newShape = new TextShape
                    {
                        Text = content,
                        Color = _textStyle.Color,
                        Position = new Point(Canvas.GetLeft(box), Canvas.GetTop(box)),
                        FontFamily = _textStyle.FontFamily,
                        FontSize = _textStyle.FontSize,
                        Weight = _textStyle.Bold ? FontWeights.Bold : FontWeights.Normal,
                        Style = _textStyle.Italic ? FontStyles.Italic : FontStyles.Normal,
                    };
                    ShapeLayer.Add(newShape);
                    _selectedText = newShape;
                }
                TextHost.Children.Remove(box);
            }

            // The active reference is cleared only when it is this box, so a commit that ends late
            // does not clear a newer box.
            if (ReferenceEquals(_activeTextInput, box))
            {
                _activeTextInput = null;
            }
            _editingShape = null;
        }
        finally
        {
            _committingText = false;
        }
    }

    /// <summary>
    /// 立刻把当前正在编辑的文字落盘，避免文字框被撤销 / 重做 / 工具切换等操作连带清掉。
    /// </summary>
    private void CommitActiveTextInput()
    {
        if (_activeTextInput is { } box)
        {
            CommitText(box);
        }
    }

    /// <summary>
    /// Unlike CommitText, nothing is written to the shape layer; the original text, if any, stays
    /// unchanged.
    /// </summary>
    private void CancelTextInput()
    {
        // 丢弃正在输入的文字框，不写入标注。
        if (_activeTextInput is { } box)
        {
            _activeTextInput = null;
            _editingShape = null;
            TextHost.Children.Remove(box);
        }
    }

    /// <summary>命中检测：以文本外接矩形判断点击是否落在文字上（从最上层往下找）。</summary>
    private TextShape? HitText(Point p)
    {
        foreach (var shape in ShapeLayer.Shapes.OfType<TextShape>().Reverse())
        {
            // The text's box is measured with the same family, style, weight and size it is drawn
            // with, at one pixel per DIP, matching the 96-DPI canvas.
            var ft = new FormattedText(
                shape.Text,
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(new FontFamily(shape.FontFamily), shape.Style, shape.Weight, FontStretches.Normal),
                shape.FontSize,
                Brushes.Black,
                1.0);
            if (new Rect(shape.Position, new Size(ft.Width, ft.Height)).Contains(p))
            {
                return shape;
            }
        }

        return null;
    }
    #endregion

    /// <summary>命中测试；点落在编号气泡的圆内才返回。</summary>
    private NumberBadgeShape? HitNumberBadge(Point p)
    {
        // Badges are tested from the most recently added, so the one drawn on top wins. Position
        // is the circle's centre: a diameter of 32 gives a radius of 16, and an offset of (10, 12)
        // hits because 100 + 144 = 244 ≤ 256.
        foreach (var shape in ShapeLayer.Shapes.OfType<NumberBadgeShape>().Reverse())
        {
            var r = shape.Diameter / 2;
            var dx = p.X - shape.Position.X;
            var dy = p.Y - shape.Position.Y;
            if (dx * dx + dy * dy <= r * r)
            {
                return shape;
            }
        }

        return null;
    }

    /// <summary>弹小对话框改编号。</summary>
    private void EditNumberBadge(NumberBadgeShape shape)
    {
        var dialog = new NumberBadgeDialog(shape.Number) { Owner = this };
        // Closing the dialog, or closing it with no number, leaves the badge as it was.
        if (dialog.ShowDialog() != true || dialog.Result is not { } newNumber)
        {
            return;
        }

        var index = ShapeLayer.IndexOf(shape);
        // The badge may have left the layer while the dialog was open, so a missing index ends the
        // edit quietly.
        if (index < 0)
        {
            return;
        }

        var updated = shape.Clone();
        updated.Number = newNumber;
        ShapeLayer.Replace(index, updated);
        Status($"编号已改为 {newNumber}");
    }

    #region 马赛克涂抹 + 马赛克子任务撤销

    private byte[] ReadEditablePixels()
    {
        // Copies the whole visible bitmap with a tight stride of width × 4 bytes.
        var stride = _editable!.PixelWidth * 4;
        var pixels = new byte[stride * _editable.PixelHeight];
        _editable.CopyPixels(pixels, stride, 0);
        return pixels;
    }

    /// <summary>开始一次涂抹：记下原始像素，清空本笔的改动记录。</summary>
    private void BeginMosaicStroke()
    {
        // Two full-image copies are kept for the length of a stroke: the untouched base that dabs
        // and undo patches read from, and a working buffer the brush writes into.
        _mosaicBase = ReadEditablePixels();
        _mosaicWorking = (byte[])_mosaicBase.Clone();
        _strokePatches = [];
        _strokeBlocks.Clear();
    }

    /// <summary>一次涂抹结束后把改动过的区域压成一条撤销步骤。</summary>
    private void EndMosaicStroke()
    {
        // A stroke that captured no patches, for example one that produced no dirty area, adds no
        // undo step and leaves redo as it is.
        if (_strokePatches is { Count: > 0 })
        {
            // A new stroke starts a new branch of history, so redo steps from before it are
            // dropped.
            _bitmapRedo.Clear();
            // 同一笔里反复经过的块只记过一次。
            _bitmapUndo.Push(_strokePatches);
            foreach (var patch in _strokePatches)
            {
                _bitmapUndoBytes += patch.Pixels.Length;
            }

            TrimBitmapUndoBudget();
        }

        // The per-stroke buffers are released so the two full-image copies do not stay in memory
        // between strokes.
        _strokePatches = null;
        _strokeBlocks.Clear();
        _mosaicBase = null;
        _mosaicWorking = System.Array.Empty<byte>();
    }

    /// <summary>内存超过预算就丢弃最旧的步骤，保证一直涂抹也不会把内存吃爆。</summary>
    private void TrimBitmapUndoBudget()
    {
        // At least one step is always kept, even when that step alone is over 64 MB.
        while (_bitmapUndoBytes > BitmapUndoBudget && _bitmapUndo.Count > 1)
        {
            // Enumerating a Stack gives newest first, so the reversed list starts with the oldest
            // step. That step is dropped, and the rest are pushed back oldest first, which leaves
            // the newest on top again.
            var steps = _bitmapUndo.Reverse().ToList();
            foreach (var patch in steps[0])
            {
                _bitmapUndoBytes -= patch.Pixels.Length;
            }

            steps.RemoveAt(0);
            _bitmapUndo.Clear();
            foreach (var item in steps)
            {
                _bitmapUndo.Push(item);
            }
        }
    }

    /// <summary>记下本次写入区域里“这一笔里还没记过”的块；记过的不再复制，省去反复采样。</summary>
    private void CaptureStrokeBlocks(Int32Rect dirty)
    {
        if (_strokePatches is null || _mosaicBase is null)
        {
            return;
        }

        var stride = _editable!.PixelWidth * 4;
        // Blocks are numbered row by row. Example: a 200-pixel-wide image has (200 + 63) / 64 = 4
        // columns, so the block at x = 128, y = 64 gets key 1 × 4 + 2 = 6.
        var columns = (_editable.PixelWidth + PatchBlock - 1) / PatchBlock;
        // The loops start at the block boundary at or before the dirty rectangle, so a partly
        // covered block is saved whole.
        for (var y = dirty.Y / PatchBlock * PatchBlock; y < dirty.Y + dirty.Height; y += PatchBlock)
        {
            for (var x = dirty.X / PatchBlock * PatchBlock; x < dirty.X + dirty.Width; x += PatchBlock)
            {
                var key = (long)(y / PatchBlock) * columns + x / PatchBlock;
                if (!_strokeBlocks.Add(key))
                {
                    continue;
                }

                // Edge blocks are cut to the image. With a width of 200 the last column starts at
                // 192 and is 8 pixels wide.
                var w = Math.Min(PatchBlock, _editable.PixelWidth - x);
                var h = Math.Min(PatchBlock, _editable.PixelHeight - y);
                if (w <= 0 || h <= 0)
                {
                    continue;
                }

                // 把矩形从整幅原始副本里裁出来：存下的是操作前的像素。
                var piece = new byte[w * h * 4];
                for (var row = 0; row < h; row++)
                {
                    // Copying from _mosaicBase rather than the working buffer stores the pixels as
                    // they were before this stroke, even when the brush has already passed over
                    // them.
                    Array.Copy(_mosaicBase, ((y + row) * stride) + (x * 4),
                        piece, row * w * 4, w * 4);
                }

                _strokePatches.Add(new BitmapPatch(new Int32Rect(x, y, w, h), piece));
            }
        }
    }

    /// <summary>每次只处理笔刷半径内的一小块，不会扫全图；结果直接写回。</summary>
    private void PaintMosaicAt(Point point)
    {
        if (_mosaicBase is null)
        {
            return;
        }
        var w = _editable!.PixelWidth;
        var h = _editable.PixelHeight;
        var cx = (int)Math.Clamp(point.X, 0, w - 1);
        var cy = (int)Math.Clamp(point.Y, 0, h - 1);
        // The radius is half the brush size, kept within 4–40. Example: a 20-pixel brush gives
        // radius 10, and at (5, 5) the dirty area runs from 0 up to 16, a 16×16 rectangle clipped
        // at the top-left edge.
        var radius = Math.Clamp(_mosaicBrush / 2, 4, 40);
        MosaicBrush.Paint(_mosaicWorking, _mosaicBase, w, h, cx, cy, radius, _mosaicBlock, _mosaicOpacity);
        var x0 = Math.Max(0, cx - radius);
        var y0 = Math.Max(0, cy - radius);
        var x1 = Math.Min(w, cx + radius + 1);
        var y1 = Math.Min(h, cy + radius + 1);
        var dirty = new Int32Rect(x0, y0, x1 - x0, y1 - y0);
        if (dirty.Width <= 0 || dirty.Height <= 0)
        {
            return;
        }

        // Before-images are saved before the working pixels are copied to the screen. They are
        // read from the base buffer, so they are correct even though Paint has already changed the
        // working buffer.
        CaptureStrokeBlocks(dirty);
        var stride = w * 4;
        var piece = new byte[dirty.Width * dirty.Height * 4];
        for (var row = 0; row < dirty.Height; row++)
        {
            // The dirty rectangle is packed row by row into a tight buffer, because WritePixels
            // takes one source stride that must match the rectangle's width.
            System.Array.Copy(_mosaicWorking, ((dirty.Y + row) * stride) + (dirty.X * 4), piece, row * dirty.Width * 4, dirty.Width * 4);
        }
        _editable!.WritePixels(dirty, piece, dirty.Width * 4, 0);
    }
    #endregion

    #region 撤销 / 重做 / 重置

    internal void OnUndoClick(object sender, RoutedEventArgs e)
    {
        CommitActiveTextInput();
        // Annotations are undone first. Mosaic steps are reached only once the layer holds no
        // shapes at all, whatever order the two kinds of edits were made in.
        if (ShapeLayer.Shapes.Count > 0)
        {
            ShapeLayer.Undo();
            Status("已撤销上一步标注");
            return;
        }

        if (_bitmapUndo.Count == 0)
        {
            Status("没有可撤销的操作");
            return;
        }

        ApplyPatches(_bitmapUndo.Pop(), _bitmapRedo);
        Status("已撤销上一步");
    }

    internal void OnRedoClick(object sender, RoutedEventArgs e)
    {
        CommitActiveTextInput();
        if (_bitmapRedo.Count == 0)
        {
            // Shapes are redone after bitmap steps, the reverse of the undo order.
            if (ShapeLayer.Redo())
            {
                Status("已重做上一步标注");
                return;
            }

            Status("没有可重做的操作");
            return;
        }

        ApplyPatches(_bitmapRedo.Pop(), _bitmapUndo);
        Status("已重做");
    }

    internal async void OnRecaptureClick(object sender, RoutedEventArgs e)
    {
        // The editor closes before the new capture starts. The service, settings and capture
        // result carry over to a fresh editor, which starts with autoCopied false.
        Close();
        if (_screenshotService is null)
        {
            return;
        }

        var capture = await _screenshotService.CaptureAsync();
        if (capture is not null)
        {
            new EditorWindow(capture.Image, _screenshotService, false, capture.ScreenBounds, _settings).Show();
        }
    }

    internal void OnResetClick(object sender, RoutedEventArgs e)
    {
        // Reset discards pending text instead of committing it, then clears annotations, both
        // bitmap stacks and the byte count.
        CancelTextInput();
        ShapeLayer.Clear();
        _bitmapUndo.Clear();
        _bitmapRedo.Clear();
        _bitmapUndoBytes = 0;
        // The original is converted again in the same way the constructor did, so the stored
        // stride and size match the buffer exactly.
        var full = _source.Format == System.Windows.Media.PixelFormats.Bgra32
            ? _source
            : new FormatConvertedBitmap(_source, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        var buffer = new byte[_stride * _height];
        full.CopyPixels(buffer, _stride, 0);
        _editable!.WritePixels(new Int32Rect(0, 0, _width, _height), buffer, _stride, 0);
        _badgeCounter = 1;
        Status("已重置为截图最初状态");
        ShowToast("已重置为截图最初状态");
    }

    #endregion

    #region 复制 / 保存 / 贴图

    internal void OnCopyClick(object sender, RoutedEventArgs e)
    {
        if (TryComposite(out var image, out var error))
        {
            // The clipboard gets both a standard bitmap and a PNG stream, so programs that read
            // PNG get the alpha channel.
            var data = new DataObject();
            data.SetImage(image);
            // 保险起见同时放一份 PNG，透明背景的截图才能完整复制出去
            using var pngStream = new MemoryStream();
            var pngEncoder = new PngBitmapEncoder();
            pngEncoder.Frames.Add(BitmapFrame.Create(image));
            pngEncoder.Save(pngStream);
            pngStream.Position = 0;
            data.SetData("PNG", pngStream);
            // Passing true keeps the data on the clipboard after the application exits.
            Clipboard.SetDataObject(data, true);
            Status("已复制到剪贴板");
            ShowToast("已复制到剪贴板");
        }
        else
        {
            Status(error);
        }
    }

    internal void OnSaveClick(object sender, RoutedEventArgs e)
    {
        // The suggested file name uses the local time to the second. File.Create replaces any
        // existing file with that name.
        var dialog = new SaveFileDialog
        {
            Filter = "PNG 图片|*.png",
            FileName = $"BriraTec-{DateTime.Now:yyyyMMdd-HHmmss}.png",
            DefaultExt = ".png",
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // The image is composed only after the user confirms a path, so cancelling the dialog
        // costs nothing.
        if (TryComposite(out var image, out var error))
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using var stream = File.Create(dialog.FileName);
            encoder.Save(stream);
            Status("已保存: " + dialog.FileName);
            ShowToast("已保存");
        }
        else
        {
            Status(error);
        }
    }

    internal void OnPinClick(object sender, RoutedEventArgs e)
    {
        if (TryComposite(out var image, out var error))
        {
            // 先贴出去再关编辑器。
            PinWindow.ShowOrFocus(image);
            ShowToast("已贴到屏幕");
            Close();
        }
        else
        {
            Status(error);
        }
    }

    internal void OnDoneClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private bool TryComposite(out BitmapSource? image, out string error)
    {
        // Pending text is committed first, so it appears in every copy, save and pin.
        CommitActiveTextInput();
        try
        {
            // Pbgra32 is the format RenderTargetBitmap renders into. The size is the capture's
            // pixel size, which matches CanvasHost at 96 DPI.
            var rtb = new RenderTargetBitmap(_width, _height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(CanvasHost);
            // The layer is rendered at native pixel size. The zoom sits on ZoomHost, outside
            // CanvasHost, so the exported image keeps the captured size at any zoom.
            image = rtb;
            error = "";
            return true;
        }
        catch (Exception ex)
        {
            image = null;
            // Any rendering failure becomes a status message instead of an exception in the UI
            // handlers.
            error = "合成图片失败：" + ex.Message;
            return false;
        }
    }

    #endregion

    /// <summary>
    /// Swaps each patch's rectangle with the stored pixels and pushes what was there onto the
    /// opposite stack, so undo and redo are the same operation run in either direction. Patch
    /// buffers are packed tightly, so both CopyPixels and WritePixels use the patch's own row width
    /// as the stride.
    /// </summary>
    private void ApplyPatches(List<BitmapPatch> patches, Stack<List<BitmapPatch>> inverse)
    {
        // Example: an undo passes _bitmapRedo as the inverse, so the bytes taken from the undo
        // stack are subtracted. A redo passes _bitmapUndo, and they are added back.
        var current = new List<BitmapPatch>(patches.Count);
        foreach (var patch in patches)
        {
            var piece = new byte[patch.Pixels.Length];
            // The undo byte count follows the patches as they move between the two stacks.
            _bitmapUndoBytes += inverse == _bitmapUndo ? piece.Length : -piece.Length;
            // The current pixels must be read before the write. Reversed, the stored step would
            // hold the restored pixels and could not be undone.
            _editable!.CopyPixels(patch.Rect, piece, patch.Rect.Width * 4, 0);
            current.Add(new BitmapPatch(patch.Rect, piece));
            _editable.WritePixels(patch.Rect, patch.Pixels, patch.Rect.Width * 4, 0);
        }
        inverse.Push(current);
    }

    /// <summary>
    /// Example: points (50, 80) and (20, 100) give the rectangle x 20, y 80, width 30, height 20.
    /// </summary>
    private static Rect NormalizeRect(Point a, Point b)
        => new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));

    private static bool TryParseColor(string hex, out Color color)
    {
        try
        {
            // ColorConverter accepts hex forms such as #RRGGBB or #AARRGGBB and named colours. A
            // string it cannot read throws, and then the result is white and false.
            color = (Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
            return true;
        }
        catch
        {
            color = Colors.White;
            return false;
        }
    }
}
