/*
 * Plugs local OCR into the host: Initialize makes the module the host's OCR service, builds a
 * LocalRapidOcrProvider from a configured or default model folder plus the bundled models,
 * restores the saved language and binds Alt+W. The hotkey and the home action both run
 * QuickRecognizeAsync, which opens the settings window when models are missing and otherwise
 * captures a screenshot, recognizes it and shows the result window. A SingleFlight gate drops
 * requests that overlap a running one. RecognizeAsync picks the first available provider and adds
 * the elapsed time, and a language change is saved only after the provider accepts it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using BriraTec.Core.Modules;
using BriraTec.Core.Runtime;

namespace BriraTec.Modules.Ocr;

/// <summary>OCR 文字识别模块（本地离线识别，不消耗额度）。</summary>
[BriraTecModule("ocr", "OCR 识别", "截图或选择图片识别文字", "0.2.0", 100, Order = 1)]
public sealed class OcrModule : ModuleBase, IHomeActionProvider, IOcrService, IDisposable
{
    private readonly List<IOcrProvider> _providers = new();
    /// <summary>
    /// Allows one quick recognition at a time; a request arriving while TryEnter fails is dropped,
    /// not queued.
    /// </summary>
    private readonly SingleFlight _recognizeGate = new();
    private IModuleHost? _host;
    private LocalRapidOcrProvider? _localProvider;

    /// <summary>当前 OCR 识别语言。</summary>
    public OcrLanguage Language { get; private set; } = OcrLanguage.Chinese;

    /// <summary>可选识别语言（与设置界面显示一致）。</summary>
    public IReadOnlyList<string> SupportedLanguages { get; } = new[] { "中文", "英文", "中英混合" };

    internal SingleFlight RecognizeGate => _recognizeGate;
    internal IModuleHost? Host => _host;

    public override void Initialize(IModuleHost host)
    {
        _host = host;

        // 本地ONNX OCR：离线、不消耗额度
        host.Ocr = this;
        // An empty or whitespace setting falls back to an ocr-models folder under the data
        // directory.
        var configDirectory = host.Settings.Get("ocr", "modelsDirectory", "");
        if (string.IsNullOrWhiteSpace(configDirectory))
        {
            configDirectory = Path.Combine(host.DataDirectory, "ocr-models");
        }
        _localProvider = new LocalRapidOcrProvider(
            configDirectory,
            Path.Combine(host.AppDirectory, "models", "v5"),
            () => host.Account?.ServerUrl);

        // A saved value that does not parse, or names a language whose models are incomplete,
        // leaves the module's Language at Chinese.
        if (Enum.TryParse<OcrLanguage>(host.Settings.Get("ocr", "language", ""), out var savedLanguage)
            && _localProvider.SetLanguage(savedLanguage))
        {
            Language = savedLanguage;
        }
        _providers.Add(_localProvider);

        host.Hotkeys.HotkeyPressed += OnHotkeyPressed;
        host.Hotkeys.Register("ocr.capture", "截图识别", ModifierKeys.Alt, Key.W);
    }

    public override object? CreateMainView() => new OcrPanel(this);

    #region IHomeActionProvider

    public IEnumerable<HomeActionInfo> GetHomeActions()
    {
        yield return new HomeActionInfo("🧠", "文字识别", "点一下立即框选识别，识别结果直接弹出可编辑",
            "常用", 2, "Alt+W", "#FF8B5CF6", () => QuickRecognizeAsync(), "");
    }

    internal async Task QuickRecognizeAsync()
    {
        if (_host == null) return;
        // With models incomplete, the settings window opens modally and no capture takes place.
        if (!IsLocalOcrReady)
        {
            new OcrSettingsWindow(this).ShowDialog();
            return;
        }
        if (_host.Screenshot == null) return;
        if (!_recognizeGate.TryEnter())
        {
            return;
        }
        try
        {
            var image = await _host.Screenshot.CaptureAsync();
            // A null capture ends the call; the finally block still releases the gate.
            if (image == null) return;

            var result = await RecognizeAsync(image.Image);
            var window = new OcrResultWindow(result, image.Image, _host?.Ocr);
            window.Show();
            window.Activate();
        }
        finally
        {
            _recognizeGate.Exit();
        }
    }

    #endregion

    #region IOcrService

    public async Task<OcrResult> RecognizeAsync(BitmapSource image)
    {
        try
        {
            // Freezing lets the provider's pool thread work with the bitmap; a failure to freeze
            // is ignored and recognition goes ahead.
            if (image.CanFreeze) image.Freeze();
        }
        catch { }

        // The list holds only the local provider added in Initialize, so this is null whenever its
        // models are incomplete.
        var provider = _providers.FirstOrDefault(p => p.IsAvailable);
        if (provider == null)
        {
            return new OcrResult { Success = false, Error = "OCR 引擎未就绪：请从识别结果窗口打开设置并下载本地模型" };
        }

        // The timing covers only the provider call, meaning the pixel copy plus detection, and
        // none of the freeze or provider lookup.
        var sw = Stopwatch.StartNew();
        var result = await provider.RecognizeAsync(image);
        sw.Stop();

        return new OcrResult
        {
            Success = result.Success,
            Text = result.Text,
            Error = result.Error,
            ElapsedMs = sw.ElapsedMilliseconds,
        };
    }

    public string GetQuotaText()
    {
        return "本地识别：不限次数";
    }

    #endregion

    #region IOcrService 本地识别管理

    /// <summary>本地识别模型管理器。</summary>
    public RapidOcrModelManager? ModelManager => _localProvider?.Models;

    /// <summary>本地 ONNX 识别引擎是否就绪。</summary>
    public bool IsLocalOcrReady => _localProvider?.IsAvailable ?? false;

    /// <summary>OCR 是否可直接用于识别。</summary>
    public bool IsReady => IsLocalOcrReady;

    /// <summary>本地模型缺失项。</summary>
    public IReadOnlyList<string> MissingModelFiles => _localProvider?.Models.MissingFiles ?? Array.Empty<string>();

    /// <summary>本地模型目录。</summary>
    public string ModelsDirectory => _localProvider?.Models.ModelsDirectory
                                     ?? Path.Combine(_host?.DataDirectory ?? "", "ocr-models");

    /// <summary>当前识别语言名称（与 <see cref="SupportedLanguages"/> 一致）。</summary>
    public string LanguageName => Language switch
    {
        OcrLanguage.English => "英文",
        OcrLanguage.Mixed => "中英混合",
        _ => "中文",
    };

    /// <summary>按名称切换识别语言。</summary>
    public bool TrySetLanguage(string languageName)
    {
        // Any unknown name, including 中文, maps to Chinese.
        var language = languageName switch
        {
            "英文" => OcrLanguage.English,
            "中英混合" => OcrLanguage.Mixed,
            _ => OcrLanguage.Chinese,
        };
        return SetLanguage(language);
    }

    /// <summary>切换识别语言（持久化到本模块专属配置）。</summary>
    public bool SetLanguage(OcrLanguage language)
    {
        // Comparing with true also rejects the call when there is no provider, before Initialize
        // or after Dispose.
        if (_localProvider?.SetLanguage(language) != true)
        {
            return false;
        }
        Language = language;
        // The setting is written only after the provider has accepted the language, so a refused
        // language is never saved.
        _host?.Settings.Set("ocr", "language", language.ToString());
        return true;
    }

    /// <summary>下载缺失模型。</summary>
    public Task<bool> DownloadModelsAsync(Action<string>? onFileStarted = null, IProgress<double>? progress = null)
        => _localProvider?.Models.DownloadAsync(onFileStarted, progress) ?? Task.FromResult(false);

    /// <summary>当前会员身份是否有效。</summary>
    public bool IsMember => _host?.Account?.CurrentMembership.IsActive ?? false;

    #endregion

    /// <summary>
    /// Being async void, an escaping exception would reach the dispatcher unhandled, so it is
    /// caught and logged here.
    /// </summary>
    private async void OnHotkeyPressed(object? sender, HotkeyEventArgs e)
    {
        if (e.HotkeyId != "ocr.capture") return;
        try
        {
            await QuickRecognizeAsync();
        }
        catch (Exception ex)
        {
            _host?.Logger.Error("OCR 快捷键处理异常", ex);
        }
    }

    public void Dispose()
    {
        _localProvider?.Dispose();
        // With the provider cleared, IsLocalOcrReady reports false and SetLanguage returns false.
        _localProvider = null;
    }
}
