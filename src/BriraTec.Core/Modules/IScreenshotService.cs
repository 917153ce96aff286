/*
 * Contracts for screen capture, where the region, full-screen and clipboard-pin calls return a
 * nullable image. Pluggable OCR providers recognise a bitmap asynchronously, with optional
 * cancellation.
 */
using System.Windows.Media.Imaging;

namespace BriraTec.Core.Modules;

public interface IScreenshotService
{
    Task<CapturedImage?> CaptureAsync();
    Task<CapturedImage?> CaptureFullScreenAsync();
    Task<CapturedImage?> PinFromClipboardAsync();
    Task OpenEditorAsync(CapturedImage image);
}

public interface IOcrProvider
{
    string Name { get; }
    bool IsAvailable { get; }
    Task<OcrResult> RecognizeAsync(BitmapSource image, CancellationToken cancellationToken = default);
}
