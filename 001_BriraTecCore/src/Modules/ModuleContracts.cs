using System.Windows;

namespace BriraTec.Core.Modules;

public interface IBriraTecModule
{
    string Id { get; }
    string Name { get; }
    string Description { get; }
    string Version { get; }
    int Order { get; }
    void Initialize(IModuleHost host);
    object CreateMainView();
}

/// <summary>
/// Services a module receives in Initialize, used to register its home card and tab pages.
/// </summary>
public interface IModuleHost
{
    string DataDirectory { get; }
    ISettingsService Settings { get; }
    ILogger Logger { get; }

    void RegisterHomeCard(IBriraTecModule module, HomeCardInfo card);
    void RegisterTabPage(IBriraTecModule module, string tabKey, string title, object content);

    /// <summary>当前窗口的选中文本（无选中或无法获取时返回 null）</summary>
    string? GetSelectedTextFromWindow(nint hwnd);
}

/// <summary>
/// Rect is the WPF type from System.Windows; CapturedAt defaults to local time at construction.
/// </summary>
public sealed class CapturedImage
{
    public required System.Windows.Media.Imaging.BitmapSource Image { get; init; }
    public string? SourceName { get; init; }
    public Rect ScreenBounds { get; init; }
    public DateTime CapturedAt { get; init; } = DateTime.Now;
}

public sealed class OcrResult
{
    /// <summary>
    /// On failure Text stays empty, not null, so callers can read it without a null check.
    /// </summary>
    public bool Success { get; init; }
    public string? Error { get; init; }
    public string Text { get; init; } = "";
    public long ElapsedMs { get; init; }
}
