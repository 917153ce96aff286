/*
 * Runs a floating toolbar window tied to one EditorWindow. It holds the tool radio buttons, the
 * colour and style controls and the action buttons, and their handlers forward to the editor. Once
 * the native handle exists, it adds the no-activate and tool-window extended styles so that clicks
 * on it do not take focus from the editor. Tool state flows both ways: Checked events go to
 * editor.OnToolChanged, clicking an already checked tool calls DeactivateTool, and SyncFromEditor
 * pushes the editor's tool back. Dragging the card drives the editor's BeginWindowDrag,
 * UpdateWindowDrag and EndWindowDrag, and FollowEditor places the bar above or below the editor
 * within the virtual screen.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;

namespace BriraTec.Modules.Screenshot;

/// <summary>
/// 截图编辑器旁的悬浮工具栏。靠 WS_EX_NOACTIVATE 让鼠标点在这条上面时也不抢走
/// 编辑器的焦点；按钮事件都转给编辑器处理。
/// </summary>
public partial class EditorToolbarWindow : Window
{
    /// <summary>
    /// Win32 index that selects the extended window style for GetWindowLong and SetWindowLong.
    /// </summary>
    private const int GWL_EXSTYLE = -20;
    /// <summary>
    /// Keeps the bar out of the taskbar and the Alt+Tab list.
    /// </summary>
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const int WS_EX_NOACTIVATE = 0x08000000;

    private readonly EditorWindow _editor;

    public EditorToolbarWindow(EditorWindow editor)
    {
        _editor = editor;
        InitializeComponent();
        // The handle is zero until SourceInitialized fires, so the style cannot be applied
        // directly in the constructor.
        SourceInitialized += (_, _) =>
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            var exStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
            // OR-ing keeps the extended styles WPF already set.
            SetWindowLong(hwnd, GWL_EXSTYLE, exStyle | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
        };

        // All eight tool buttons share the editor's handler, which receives the clicked button as
        // sender.
        ToolPen.Checked += editor.OnToolChanged;
        ToolArrow.Checked += editor.OnToolChanged;
        ToolText.Checked += editor.OnToolChanged;
        ToolRect.Checked += editor.OnToolChanged;
        ToolEllipse.Checked += editor.OnToolChanged;
        ToolHighlight.Checked += editor.OnToolChanged;
        ToolNumber.Checked += editor.OnToolChanged;
        ToolMosaic.Checked += editor.OnToolChanged;

        // RadioButton 点已选中的那一个不会触发 Checked，撤工具只能看到这一下点击——
        // 在 Preview 阶段截住。
        foreach (var toolButton in new[]
        {
            ToolPen, ToolArrow, ToolText, ToolRect, ToolEllipse, ToolHighlight, ToolNumber, ToolMosaic,
        })
        {
            toolButton.PreviewMouseLeftButtonDown += OnToolButtonMouseDown;
        }
    }

    private void OnToolButtonMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Unchecked buttons fall through to the normal Checked path. A checked one is unchecked
        // here, the editor is told to drop the tool, and the event is marked handled so the
        // RadioButton's own click does not check it again.
        if (sender is not ToggleButton { IsChecked: true })
        {
            return;   // 没选中的按钮照常走 Checked
        }

        ((ToggleButton)sender).IsChecked = false;
        _editor.DeactivateTool();
        e.Handled = true;
    }

    /// <summary>Esc 关掉整个编辑器。</summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            _editor.Close();
            e.Handled = true;
            return;
        }
        base.OnPreviewKeyDown(e);
    }

    /// <summary>编辑器那边换了工具时把按钮状态跟上。</summary>
    public void SyncFromEditor(EditorTool tool)
    {
        // Any value not listed maps to null, and then the currently checked button is left as it
        // is.
        RadioButton? button = tool switch
        {
            EditorTool.Pen => ToolPen,
            EditorTool.Arrow => ToolArrow,
            EditorTool.Text => ToolText,
            EditorTool.Rect => ToolRect,
            EditorTool.Ellipse => ToolEllipse,
            EditorTool.Highlight => ToolHighlight,
            EditorTool.Number => ToolNumber,
            EditorTool.Mosaic => ToolMosaic,
            _ => null,
        };
        // Setting IsChecked raises Checked, which calls editor.OnToolChanged again. The guard
        // skips this when the button is already checked.
        if (button is not null && button.IsChecked != true)
        {
            button.IsChecked = true;
        }
    }

    public void SetStatus(string text) => StatusText.Text = text;

    /// <summary>跟编辑器窗口定位：上方放得下就贴它正上方，否则翻到下沿；左右按
    /// 虚拟屏宽度夹住，别跑出屏幕。</summary>
    public void FollowEditor()
    {
        if (!IsVisible) return;
        UpdateLayout();    // Measure/Arrange 在 Show 那一 tick 不一定立刻跑完

        // Each dimension is floored at 200 so the clamp ranges below stay usable.
        var vs = new Rect(
            SystemParameters.VirtualScreenLeft,
            SystemParameters.VirtualScreenTop,
            Math.Max(200, SystemParameters.VirtualScreenWidth),
            Math.Max(200, SystemParameters.VirtualScreenHeight));

        // Centres the bar over the editor. For example, editor Left 100, width 800 and bar width
        // 400 give x = 100 + 200 = 300. The Math.Max keeps the upper bound at or above the lower
        // bound when the bar is wider than the screen, since Math.Clamp throws if min exceeds max.
        var x = Math.Clamp(
            _editor.Left + (_editor.ActualWidth - ActualWidth) / 2,
            vs.Left + 4,
            Math.Max(vs.Left + 4, vs.Right - ActualWidth - 4));

        var above = _editor.Top - ActualHeight - 4;
        var below = _editor.Top + _editor.ActualHeight + 4;
        double y;
        // Above wins only with 4 px to spare. For example, editor Top 30 and bar height 50 give
        // above = 30 − 50 − 4 = −24, so the bar goes below.
        if (above >= vs.Top + 4)
        {
            y = above;
        }
        else
        {
            // The clamp can pull the bar back over the editor when there is no room below either.
            y = Math.Clamp(below, vs.Top + 4, Math.Max(vs.Top + 4, vs.Bottom - ActualHeight - 4));
        }

        Left = x;
        Top = y;
    }

    /// <summary>显隐切换。显示时重贴位置。</summary>
    public void ToggleVisibility()
    {
        if (IsVisible)
        {
            Hide();
            return;
        }
        // Show must come first, because FollowEditor returns early while the window is hidden.
        Show();
        FollowEditor();
        _editor.Activate();    // 焦点还给编辑器
    }

    private void OnCardMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;
        _editor.BeginWindowDrag();
        // Capture keeps move and up events arriving after the cursor leaves the bar. The handlers
        // are attached per drag and removed in OnDragEnd so they do not stack.
        CaptureMouse();
        MouseMove += OnDragMove;
        MouseLeftButtonUp += OnDragEnd;
        e.Handled = true;
    }

    private void OnDragMove(object sender, MouseEventArgs e)
    {
        // Ends the drag on the next move if the button was released without the up event arriving
        // here.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            OnDragEnd(sender, e);
            return;
        }
        _editor.UpdateWindowDrag();
    }

    private void OnDragEnd(object sender, MouseEventArgs e)
    {
        MouseMove -= OnDragMove;
        MouseLeftButtonUp -= OnDragEnd;
        // Released after unhooking, then the editor is told the drag is over.
        ReleaseMouseCapture();
        _editor.EndWindowDrag();
    }

    // 色块 / 自选色 / 马赛克设置 / 箭头预设 / 文字样式都转给编辑器的处理方法。
    private void OnColorClick(object sender, RoutedEventArgs e) => _editor.OnColorClick(sender, e);
    private void OnCustomColorClick(object sender, RoutedEventArgs e) => _editor.OnCustomColorClick(sender, e);
    private void OnMosaicSettingsClick(object sender, RoutedEventArgs e) => _editor.OnMosaicSettingsClick(sender, e);
    private void OnArrowPresetChanged(object sender, SelectionChangedEventArgs e) => _editor.OnArrowPresetChanged(sender, e);
    private void OnTextStyleClick(object sender, RoutedEventArgs e) => _editor.OnTextStyleClick(sender, e);

    // 动作行（完成/重截图/撤销/重做/复制/保存/钉/重置）。
    private void OnDoneClick(object sender, RoutedEventArgs e) => _editor.OnDoneClick(sender, e);
    private void OnRecaptureClick(object sender, RoutedEventArgs e) => _editor.OnRecaptureClick(sender, e);
    private void OnUndoClick(object sender, RoutedEventArgs e) => _editor.OnUndoClick(sender, e);
    private void OnRedoClick(object sender, RoutedEventArgs e) => _editor.OnRedoClick(sender, e);
    private void OnCopyClick(object sender, RoutedEventArgs e) => _editor.OnCopyClick(sender, e);
    private void OnSaveClick(object sender, RoutedEventArgs e) => _editor.OnSaveClick(sender, e);
    private void OnPinClick(object sender, RoutedEventArgs e) => _editor.OnPinClick(sender, e);
    private void OnResetClick(object sender, RoutedEventArgs e) => _editor.OnResetClick(sender, e);

    /// <summary>编辑器那边改了马赛克预设时刷一下按钮上的提示文字。</summary>
    public void SyncMosaicSettings(int block, int opacity, int brush) =>
        MosaicSettingsButton.ToolTip = $"笔刷 {brush}px、颗粒 {block}px、透明度 {opacity}% —— 点击修改";

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
}
