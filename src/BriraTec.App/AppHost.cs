using BriraTec.Core.Modules;

namespace BriraTec.App;

/// <summary>
/// The services BriraTec gives its modules. The optional services stay null until a module sets
/// them (CloudSync stays null); window actions go back to the App.
/// </summary>
public sealed class AppHost(App app, ISettingsService settings, IHotkeyManager hotkeys, ILogger logger,
    IThemeService theme, string dataDirectory) : IModuleHost
{
    public ISettingsService Settings { get; } = settings;
    public IHotkeyManager Hotkeys { get; } = hotkeys;
    public ILogger Logger { get; } = logger;
    public string DataDirectory { get; } = dataDirectory;
    public string AppDirectory { get; } = AppContext.BaseDirectory;
    public string PluginsDirectory => Path.Combine(AppDirectory, "plugins");

    public IScreenshotService? Screenshot { get; set; }
    public IAccountService? Account { get; set; }
    public IOcrService? Ocr { get; set; }
    public IThemeService Theme { get; } = theme;
    public IBatchRenameService? BatchRename { get; set; }
    public ICloudSyncService? CloudSync { get; set; }
    public IQuickActionBridge? QuickActions { get; set; }

    public void RequestRelogin() => app.Dispatcher.Invoke(app.ShowLogin);
    public void Shutdown() => app.Dispatcher.Invoke(app.Shutdown);
    public void ShowMainWindow() => app.Dispatcher.Invoke(app.ShowMain);
}
