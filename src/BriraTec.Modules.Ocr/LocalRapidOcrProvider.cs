/*
 * Runs offline text recognition with a RapidOCR engine built lazily from the model files the model
 * manager resolves for the current language. The engine is created on first use, checked twice
 * around the _sync lock, and kept in _engine until a language switch or Dispose releases it.
 * Creation failures are stored in _lastError and returned as error results. RecognizeAsync copies
 * the WPF image to a BGRA byte array on the calling thread, then on a pool thread builds an
 * SKBitmap and runs detection under the same lock, so recognitions run one at a time and never
 * against a disposed engine.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RapidOcrNet;
using SkiaSharp;
using BriraTec.Core.Modules;
using OcrResult = BriraTec.Core.Modules.OcrResult;

namespace BriraTec.Modules.Ocr;

/// <summary>
/// 本地ONNX OCR（RapidOCR.net，离线不联网识别）。
/// </summary>
public sealed class LocalRapidOcrProvider : IOcrProvider, IDisposable
{
    private readonly RapidOcrModelManager _models;
    /// <summary>
    /// Guards engine creation, replacement and disposal, the language and error fields, and
    /// serializes every Detect call.
    /// </summary>
    private readonly object _sync = new();

    private RapidOcr? _engine;
    private string? _lastError;
    private bool _disposed;

    public LocalRapidOcrProvider(string modelsDirectory, string bundledDirectory, Func<string?>? mirrorBaseUrlProvider = null)
    {
        _models = new RapidOcrModelManager(modelsDirectory, bundledDirectory, mirrorBaseUrlProvider);
    }

    public string Name => Language switch
    {
        OcrLanguage.English => "本地 RapidOCR（English）",
        OcrLanguage.Mixed => "本地 RapidOCR（中英混合）",
        _ => "本地 RapidOCR（中文）",
    };

    /// <summary>
    /// True only when all four model paths for the current language resolve; it does not show
    /// whether the engine itself can load.
    /// </summary>
    public bool IsAvailable => _models.TryGetPaths(Language, out _, out _, out _, out _);
    public RapidOcrModelManager Models => _models;

    public OcrLanguage Language { get; private set; }

    public string? LastError => _lastError;

    /// <summary>切换识别语言，返回该语言所需模型是否齐套。</summary>
    public bool SetLanguage(OcrLanguage language)
    {
        lock (_sync)
        {
            // A language whose models are incomplete is refused and the current one kept, as the
            // module keeps its own Language then.
            if (!_models.TryGetPaths(language, out _, out _, out _, out _))
            {
                return false;
            }
            // The engine is dropped only on a real language change, so setting the same language
            // keeps the loaded engine; the next recognition builds a new one lazily.
            if (_engine != null && Language != language)
            {
                _engine.Dispose();
                _engine = null;
            }
            Language = language;
            _lastError = null;
            return true;
        }
    }

    public async Task<OcrResult> RecognizeAsync(BitmapSource image, CancellationToken cancellationToken = default)
    {
        // Building or fetching the engine first lets a missing model or load error be reported
        // before any pixels are copied.
        var engine = GetOrCreateEngine();
        if (engine == null)
        {
            return new OcrResult { Success = false, Error = _lastError ?? "本地 OCR 引擎未就绪" };
        }

        // Pixels are copied on the calling thread, because a BitmapSource that is not frozen can
        // only be read on the thread that owns it.
        var (width, height, pixels) = CapturePixels(image);
        // The token only keeps the work from starting: a cancel before start makes the await throw
        // OperationCanceledException, while a running Detect is not interrupted.
        return await Task.Run<OcrResult>(() =>
        {
            try
            {
                using var skBitmap = ToSkBitmap(width, height, pixels);
                string text;
                // Detect runs under the lock, so SetLanguage or Dispose cannot dispose the engine
                // while it is in use; the engine is fetched again because it may have been
                // replaced since the call started.
                lock (_sync)
                {
                    engine = GetOrCreateEngine();
                    if (engine == null)
                    {
                        return new OcrResult { Success = false, Error = _lastError ?? "本地 OCR 引擎未就绪" };
                    }
                    // A null StrRes becomes an empty string, and empty text is reported below as a
                    // failure with its own message.
                    text = engine.Detect(skBitmap, RapidOcrOptions.Default).StrRes?.Trim() ?? "";
                }
                return new OcrResult
                {
                    Success = text.Length > 0,
                    Text = text,
                    Error = text.Length > 0 ? null : "未识别到文字",
                };
            }
            catch (Exception exception)
            {
                return new OcrResult { Success = false, Error = "识别失败：" + exception.Message };
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    private RapidOcr? GetOrCreateEngine()
    {
        // Unlocked fast path; a null here is checked again under the lock, so two callers never
        // both build an engine.
        if (_engine != null)
        {
            return _engine;
        }
        lock (_sync)
        {
            if (_engine != null)
            {
                return _engine;
            }
            // After Dispose no engine is built and _lastError is left as is, so callers fall back
            // to their generic not-ready message.
            if (_disposed)
            {
                return null;
            }
            if (!_models.TryGetPaths(Language,
                    out var detPath, out var clsPath, out var recPath, out var keysPath))
            {
                _lastError = "本地 OCR 模型不完整，请在 OCR 面板点击「下载模型」";
                return null;
            }
            try
            {
                if (!OnnxRuntimeBootstrap.TryEnsure(out var runtimeError))
                {
                    _lastError = "OCR 引擎初始化失败：ONNX 原生组件未能加载。请重新安装完整版本后再试。\n" +
                                 "组件信息：" + runtimeError;
                    return null;
                }
                var engine = new RapidOcr();
                engine.InitModels(detPath, clsPath, recPath, keysPath, 0);
                _engine = engine;
                _lastError = null;
            }
            catch (Exception exception)
            {
                // _engine stays null on failure, so the method returns null and the next call
                // tries to build the engine again.
                _lastError = "OCR 引擎初始化失败：" + RootMessage(exception);
            }
            return _engine;
        }
    }

    private static string RootMessage(Exception exception)
    {
        // Walks to the innermost exception; a wrapper around a DllNotFoundException yields the
        // inner exception's message.
        var root = exception;
        while (root.InnerException != null)
        {
            root = root.InnerException;
        }
        return root.Message;
    }

    private static (int Width, int Height, byte[] Pixels) CapturePixels(BitmapSource source)
    {
        // Any other format is converted to Bgra32 so each pixel is 4 bytes; a 100 x 50 image gives
        // stride 400 and 20,000 bytes.
        var bitmap = source.Format == PixelFormats.Bgra32
            ? source
            : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        var width = bitmap.PixelWidth;
        var height = bitmap.PixelHeight;
        var stride = width * 4;
        var pixels = new byte[stride * height];
        bitmap.CopyPixels(new Int32Rect(0, 0, width, height), pixels, stride, 0);
        return (width, height, pixels);
    }

    private static SKBitmap ToSkBitmap(int width, int height, byte[] pixels)
    {
        // Marked unpremultiplied, as WPF's Bgra32 is straight alpha; the copy below assumes the
        // SKBitmap row bytes equal width * 4, e.g. 100 px wide gives 400 bytes per row.
        var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
        var skBitmap = new SKBitmap(info);
        Marshal.Copy(pixels, 0, skBitmap.GetPixels(), pixels.Length);
        return skBitmap;
    }

    public void Dispose()
    {
        // Taking the lock makes Dispose wait for a running Detect, and _disposed stops
        // GetOrCreateEngine from building a new engine afterwards.
        lock (_sync)
        {
            _disposed = true;
            _engine?.Dispose();
            _engine = null;
        }
    }
}
