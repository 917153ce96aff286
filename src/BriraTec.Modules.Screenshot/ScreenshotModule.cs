using System.Windows;
using BriraTec.Core.Modules;

namespace BriraTec.Modules.Screenshot;

/// <summary>截图模块：区域 / 全屏截图、贴图、自定义尺寸截图，截好的图交给编辑器。</summary>
[BriraTecModule("screenshot", "截图", "截图标注、贴图与自定义尺寸截图", "0.2.0", 100, Order = 0)]
public sealed class ScreenshotModule : ModuleBase, IHomeActionProvider, IScreenshotService
{
    private IModuleHost? _host;

    public override void Initialize(IModuleHost host)
    {
        _host = host;
        host.Screenshot = this;
    }

    public override object? CreateMainView() => null;

    #region IHomeActionProvider

    public IEnumerable<HomeActionInfo> GetHomeActions()
    {
        yield return new HomeActionInfo("✂️", "截图标注", "框选屏幕区域，截好直接标注、复制、保存或贴图",
            "常用", 1, "", "#FF0EA5E9", CaptureAndEditAsync, "");
        yield return new HomeActionInfo("📌", "贴图", "把剪贴板里的图片钉在屏幕最上层",
            "常用", 3, "", "#FFF59E0B", PinClipboardAsync, "");
        yield return new HomeActionInfo("📐", "自定义尺寸截图", "按宽高或模板截取固定大小的区域，可延迟开始",
            "常用", 4, "", "#FF10B981", CustomCaptureAsync, "");
        yield return new HomeActionInfo("🖥️", "全屏截图", "截取整个屏幕，截好直接标注",
            "常用", 5, "", "#FF6366F1", FullScreenAndEditAsync, "");
    }

    private async Task CaptureAndEditAsync()
    {
        // 截图本身不开编辑器，由调用方决定。
        var image = await CaptureAsync();
        if (image is not null) await OpenEditorAsync(image);
    }

    private async Task FullScreenAndEditAsync()
    {
        if (await CaptureFullScreenAsync() is { } image) await OpenEditorAsync(image);
    }

    private async Task PinClipboardAsync()
    {
        if (await PinFromClipboardAsync() is null)
            MessageBox.Show("剪贴板里没有图片，先复制一张图片再贴图。", "BriraTec", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private async Task CustomCaptureAsync()
    {
        var dialog = new CustomCaptureWindow(_host);
        if (dialog.ShowDialog() != true || dialog.Request is not { } request) return;
        await Task.Delay(TimeSpan.FromSeconds(request.DelaySeconds));
        var image = await WithoutMainWindowAsync(() => CaptureOverlay.RunAsync(new Size(request.Width, request.Height)));
        if (image is not null) await OpenEditorAsync(image);
    }

    #endregion

    #region IScreenshotService

    public Task<CapturedImage?> CaptureAsync() => WithoutMainWindowAsync(() => CaptureOverlay.RunAsync(null));

    public Task<CapturedImage?> CaptureFullScreenAsync() => WithoutMainWindowAsync(() =>
        Task.FromResult<CapturedImage?>(new CapturedImage
        {
            Image = ScreenCapture.GrabVirtualScreen(),
            ScreenBounds = ScreenCapture.VirtualScreen,
        }));

    /// <summary>
    /// Runs a capture with BriraTec's main window hidden, so the window is not in the picture; it
    /// comes back once the capture ends or is cancelled. Skipped when the window isn't on screen.
    /// </summary>
    private static async Task<CapturedImage?> WithoutMainWindowAsync(Func<Task<CapturedImage?>> capture)
    {
        var window = Application.Current?.MainWindow;
        if (window is not { IsVisible: true, WindowState: not WindowState.Minimized }) return await capture();
        window.Hide();
        // 给窗口从屏幕上消失留出时间
        await Task.Delay(250);
        try
        {
            return await capture();
        }
        finally
        {
            window.Show();
        }
    }

    public Task<CapturedImage?> PinFromClipboardAsync()
    {
        if (!Clipboard.ContainsImage() || Clipboard.GetImage() is not { } image)
            return Task.FromResult<CapturedImage?>(null);
        PinWindow.ShowOrFocus(image);
        return Task.FromResult<CapturedImage?>(new CapturedImage { Image = image, SourceName = "剪贴板" });
    }

    public Task OpenEditorAsync(CapturedImage image)
    {
        var editor = new EditorWindow(image.Image, this, false, image.ScreenBounds, _host?.Settings);
        editor.Show();
        editor.Activate();
        return Task.CompletedTask;
    }

    #endregion
}
