using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BriraTec.Core.Modules;

namespace BriraTec.Modules.Settings;

/// <summary>
/// 设置 Tab：全局热键的查看与改键（host.Hotkeys），以及主题选择（host.Theme）。
/// </summary>
public partial class SettingsPanel : UserControl
{
    private readonly IModuleHost _host;

    public SettingsPanel(IModuleHost host)
    {
        // _host is set before InitializeComponent because handlers wired in XAML may run while it
        // loads, and they read _host.
        _host = host;
        InitializeComponent();
        Refresh();
        // TryApply 和 ReapplyAll 之后列表也靠这个事件刷新
        _host.Hotkeys.RegistrationStateChanged += (_, _) => Refresh();
        // OnThemeChecked 只应用与当前不同的主题，这里的初始勾选不会再次应用
        (_host.Theme.CurrentTheme switch
        {
            AppTheme.Light => LightThemeRadio,
            AppTheme.Dark => DarkThemeRadio,
            _ => SystemThemeRadio
        }).IsChecked = true;
    }

    /// <summary>One row of the hotkey list; Combination already carries the failure mark.</summary>
    public sealed record HotkeyRow(string Id, string DisplayName, string Combination);

    private void Refresh()
    {
        var failed = _host.Hotkeys.FailedBindingIds;
        HotkeyList.ItemsSource = _host.Hotkeys.Bindings
            .Select(b => new HotkeyRow(b.Id, b.DisplayName,
                Describe(b.Modifiers, b.Key) + (failed.Contains(b.Id) ? "（注册失败）" : "")))
            .ToList();
    }

    /// <summary>
    /// Modifiers always appear in the fixed order Ctrl, Alt, Shift, Win, whatever order they were
    /// pressed in. For example, Control|Shift with Key.F gives "Ctrl+Shift+F".
    /// </summary>
    private static string Describe(ModifierKeys modifiers, Key key) => key == Key.None
        ? "未设置"
        : string.Concat(
            modifiers.HasFlag(ModifierKeys.Control) ? "Ctrl+" : "",
            modifiers.HasFlag(ModifierKeys.Alt) ? "Alt+" : "",
            modifiers.HasFlag(ModifierKeys.Shift) ? "Shift+" : "",
            modifiers.HasFlag(ModifierKeys.Windows) ? "Win+" : "",
            key.ToString());

    private void OnHotkeyBoxKeyDown(object sender, KeyEventArgs e)
    {
        // 没有 Ctrl、Alt、Shift 或 Win 的按键不作热键，Tab、Esc 照常交给窗口
        var modifiers = Keyboard.Modifiers;
        if (modifiers == ModifierKeys.None) return;
        e.Handled = true;
        // 按住 Alt 时 WPF 报告 Key.System，真实按键在 SystemKey
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // 只按了修饰键：等待组合中的主键
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin)
            return;

        // The box's DataContext is the row it sits in, which says which binding to change.
        var row = (HotkeyRow)((FrameworkElement)sender).DataContext;
        var combination = Describe(modifiers, key);
        // The list itself is redrawn by RegistrationStateChanged, so only the status line is set
        // here.
        StatusText.Text = _host.Hotkeys.TryApply(row.Id, modifiers, key)
            ? $"「{row.DisplayName}」已设为 {combination}。"
            : $"{combination} 已被占用，「{row.DisplayName}」未更改。";
    }

    private void OnReapplyClick(object sender, RoutedEventArgs e)
    {
        _host.Hotkeys.ReapplyAll();
        // The count is read after ReapplyAll, so it reflects this attempt.
        var failed = _host.Hotkeys.FailedBindingIds.Count;
        StatusText.Text = failed == 0 ? "全部热键已注册。" : $"仍有 {failed} 个热键未能注册（组合键可能已被占用）。";
    }

    private void OnThemeChecked(object sender, RoutedEventArgs e)
    {
        // Each radio's Tag must be an exact AppTheme member name, or Enum.Parse throws.
        var theme = Enum.Parse<AppTheme>((string)((FrameworkElement)sender).Tag);
        if (theme != _host.Theme.CurrentTheme)
            _host.Theme.Apply(theme);
    }
}
