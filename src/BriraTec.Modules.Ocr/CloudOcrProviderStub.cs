/*
 * An IOcrProvider that reports itself as unavailable and answers every recognition call at once
 * with a completed, failed OcrResult carrying an error message, never reading the image.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using BriraTec.Core.Modules;

namespace BriraTec.Modules.Ocr;

public sealed class CloudOcrProviderStub : IOcrProvider
{
    public string Name => "云端高精度 OCR（会员）";
    public bool IsAvailable => false;

    public Task<OcrResult> RecognizeAsync(BitmapSource image, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(new OcrResult { Success = false, Error = "云端 OCR 尚未接入" });
    }
}
