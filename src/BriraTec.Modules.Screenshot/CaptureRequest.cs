namespace BriraTec.Modules.Screenshot;

/// <summary>自定义尺寸截图窗口确认后的目标：宽高（像素）和开始前的延迟（秒）。</summary>
public sealed record CaptureRequest(int Width, int Height, int DelaySeconds);
