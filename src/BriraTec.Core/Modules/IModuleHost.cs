/*
 * Services the application hands to each module. Settings, hotkeys, logger, theme and directory
 * paths are non-nullable. Screenshot, account, OCR, rename, sync and quick-action services are
 * nullable and can be assigned later. The host also offers relogin, shutdown and showing the main
 * window.
 */
namespace BriraTec.Core.Modules;

public interface IModuleHost
{
    ISettingsService Settings { get; }
    IHotkeyManager Hotkeys { get; }
    ILogger Logger { get; }
    string DataDirectory { get; }
    string AppDirectory { get; }
    string PluginsDirectory { get; }

    IScreenshotService? Screenshot { get; set; }
    IAccountService? Account { get; set; }
    IOcrService? Ocr { get; set; }
    IThemeService Theme { get; }
    IBatchRenameService? BatchRename { get; set; }
    ICloudSyncService? CloudSync { get; set; }
    IQuickActionBridge? QuickActions { get; set; }

    void RequestRelogin();
    void Shutdown();
    void ShowMainWindow();
}
