/*
 * Provides the host that module tests pass to Initialize: a fresh temp data folder per instance, a
 * JSON settings store over it, a logger that records lines, and settable slots for optional
 * services. Dispose removes the folder.
 */
using BriraTec.Core.Modules;

namespace BriraTec.Tests;

/// <summary>A module host over a temp data folder, with a real settings store and a recording logger.</summary>
public sealed class TestHost : IModuleHost, IDisposable
{
    public TestHost()
    {
        // A new GUID per instance keeps tests that run in parallel apart.
        DataDirectory = Path.Combine(Path.GetTempPath(), "brira-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(DataDirectory);
        Settings = new JsonSettingsService(DataDirectory);
    }

    public ISettingsService Settings { get; private set; }
    public IHotkeyManager Hotkeys => null!;
    public TestLogger Log { get; } = new();
    public ILogger Logger => Log;
    public string DataDirectory { get; }
    public string AppDirectory => AppContext.BaseDirectory;
    public string PluginsDirectory => Path.Combine(DataDirectory, "plugins");
    public IScreenshotService? Screenshot { get; set; }
    public IAccountService? Account { get; set; }
    public IOcrService? Ocr { get; set; }
    public IThemeService Theme => null!;
    public IBatchRenameService? BatchRename { get; set; }
    public ICloudSyncService? CloudSync { get; set; }
    public IQuickActionBridge? QuickActions { get; set; }
    /// <summary>
    /// Counts calls to RequestRelogin so that tests can assert on them.
    /// </summary>
    public int ReloginRequests { get; private set; }

    public void RequestRelogin() => ReloginRequests++;
    public void Shutdown() { }
    public void ShowMainWindow() { }

    /// <summary>A fresh settings store over the same folder, as after a restart.</summary>
    public void ReloadSettings() => Settings = new JsonSettingsService(DataDirectory);

    public void Dispose()
    {
        // Cleanup errors are ignored, so a file still in use does not fail the test.
        try { Directory.Delete(DataDirectory, true); } catch { }
    }
}

public sealed class TestLogger : ILogger
{
    /// <summary>
    /// Each line carries its level prefix, so tests can match on "warn: " and the like.
    /// </summary>
    public List<string> Lines { get; } = [];
    public void Info(string message) => Lines.Add("info: " + message);
    public void Warn(string message) => Lines.Add("warn: " + message);
    public void Error(string message, Exception? ex = null) => Lines.Add("error: " + message);
}
