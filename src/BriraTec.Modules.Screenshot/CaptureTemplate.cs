namespace BriraTec.Modules.Screenshot;

/// <summary>自定义尺寸截图的模板；以 JSON 列表存在 screenshot 设置的 customTemplates 里。</summary>
public sealed class CaptureTemplate
{
    public string Name { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
}
