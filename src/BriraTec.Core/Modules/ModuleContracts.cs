/*
 * Declares the contract each module exposes to the host, plus two result shapes: a captured bitmap
 * with its screen bounds and capture time, and an OCR outcome with text, error and elapsed
 * milliseconds.
 */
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
    object? CreateMainView();
}

public sealed class CapturedImage
{
    public required System.Windows.Media.Imaging.BitmapSource Image { get; init; }
    public string? SourceName { get; init; }
    public Rect ScreenBounds { get; init; }
    /// <summary>
    /// Defaults to local time at object creation unless the initializer sets it.
    /// </summary>
    public DateTime CapturedAt { get; init; } = DateTime.Now;
}

public sealed class OcrResult
{
    public bool Success { get; init; }
    public string? Error { get; init; }
    public string Text { get; init; } = "";
    public long ElapsedMs { get; init; }
}
