namespace BriraTec.Core.Modules;

/// <param name="Icon">Glyph（非空时优先）</param>
/// <param name="Order">全局排序，数字小靠前（3/6/9/12/13 预留给机器人）</param>
/// <param name="Color">彩图未下载时的色块兜底色</param>
/// <param name="Category">首页分区名："常用"/"工具箱"/"会员功能"（机器人 Tab 另建）</param>
/// <param name="Hotkey">显示用快捷键文案，如 "Ctrl+X"</param>
/// <param name="Glyph">Segoe Fluent/MDL2 字体中的字符码点（首页卡片图标用）</param>
public sealed record HomeCardInfo(string Icon, string Title, string Description, int Order,
    string Color = "#FF4A90E2", string Category = "常用", string Hotkey = "", string Glyph = "");
