/*
 * Keeps the catalog's user aliases in step with the settings stored under the launcher id and
 * aliases key, and opens one search window on Alt+S. Initialize must run first. It stores the
 * host, loads the aliases, reloads them whenever that exact setting changes, and registers the
 * hotkey. OpenWindow reuses a live window or builds a new one, wired to the host's main window and
 * to the alias manager. Saving in that dialog writes the aliases to settings and pushes the list
 * into the catalog.
 */
using System.Windows;
using System.Windows.Input;
using BriraTec.Core.Modules;

namespace BriraTec.Modules.Launcher;

/// <summary>LauncherModule：功能检索——一步检索并打开电脑里正式可打开的功能</summary>
[BriraTecModule("launcher", "功能检索", "一步检索并打开电脑里的程序 / 控制面板 / 系统命令", "0.2.0",
    100, Order = 3)]
public sealed class LauncherModule : ModuleBase, IHomeCardProvider, IWindowModule
{
    private const string SettingsModuleId = "launcher";
    private const string AliasesKey = "aliases";
    private IModuleHost? _host;
    private LauncherWindow? _window;

    public override void Initialize(IModuleHost host)
    {
        _host = host;
        // Aliases are pushed into the catalog once at start, then again whenever the same module
        // id and key pair changes, so edits made elsewhere also reach the catalog.
        LauncherCatalog.SetUserAliases(LoadAliases(host));
        host.Settings.Changed += (_, e) =>
        {
            if (e.ModuleId == SettingsModuleId && e.Key == AliasesKey)
            {
                LauncherCatalog.SetUserAliases(LoadAliases(host));
            }
        };

        host.Hotkeys.Register("launcher.open", "功能检索", ModifierKeys.Alt, Key.S);
        host.Hotkeys.HotkeyPressed += (_, e) =>
        {
            if (e.HotkeyId == "launcher.open")
            {
                OpenWindow(host);
            }
        };
    }

    /// <summary>
    /// A null stored value or any exception while reading gives an empty list, so a bad settings
    /// entry never stops Initialize.
    /// </summary>
    private static List<LauncherAlias> LoadAliases(IModuleHost host)
    {
        try
        {
            return host.Settings.Get(SettingsModuleId, AliasesKey, new List<LauncherAlias>()) ?? new List<LauncherAlias>();
        }
        catch
        {
            return new List<LauncherAlias>();
        }
    }

    /// <summary>
    /// Persists a copy of the list, then also updates the catalog at once instead of relying on the
    /// Changed handler.
    /// </summary>
    private static void SaveAliases(IModuleHost host, IReadOnlyList<LauncherAlias> aliases)
    {
        host.Settings.Set(SettingsModuleId, AliasesKey, aliases.ToList());
        LauncherCatalog.SetUserAliases(aliases);
    }

    private void ShowAliasManager(Window owner)
    {
        var host = _host;
        // Without a host there is nowhere to save, so no dialog is shown.
        if (host is null)
        {
            return;
        }
        var dialog = new AliasManagerWindow(LauncherCatalog.UserAliases, list => SaveAliases(host, list))
        {
            Owner = owner,
        };
        // ShowDialog blocks until the dialog closes, so the caller's code after this callback runs
        // only once editing is done.
        dialog.ShowDialog();
    }

    /// <summary>无主界面（不用 XAML）。功能检索是弹出小窗口</summary>
    public override object? CreateMainView() => null;

    public HomeCardInfo GetHomeCard()
    {
        return new HomeCardInfo("🔎", "功能检索", "输入关键词直接打开电脑里的程序与设置", 3,
            "#FF8B7CFF", "系统", "", "");
    }

    public void OpenWindow(IModuleHost host)
    {
        // A host from Initialize is kept; otherwise the first host passed here is remembered for
        // the alias manager.
        _host ??= host;
        // Only one window exists at a time: a loaded one is restored from minimized and focused
        // instead of building another.
        if (_window is { IsLoaded: true })
        {
            if (_window.WindowState == WindowState.Minimized)
                _window.WindowState = WindowState.Normal;
            _window.Activate();
            return;
        }

        _window = new LauncherWindow(host.ShowMainWindow,
            ShowAliasManager,
            host);
        // Clearing the field on close makes the next call build a fresh window.
        _window.Closed += (_, _) => _window = null;
        _window.Show();
        _window.Activate();
    }

}
