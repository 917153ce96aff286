namespace BriraTec.Core.Modules;

/// <summary>
/// 自定义快捷动作的草稿（InputDialog 输出，宿主保存到 DiskFileCache）。
/// </summary>
/// <param name="Title">动作名称</param>
/// <param name="Kind">"url" / "path"</param>
/// <param name="Target">URL 或路径（path 支持变量替换）</param>
/// <param name="Glyph">Segoe Fluent 图标码点（兜底图标）</param>
/// <param name="IconPath">磁盘图标文件路径（常规图标：exe→提取/jpg,png,ico）</param>
/// <param name="Detail">展示用说明（URL 站点 / 路径文件名）</param>
public sealed record QuickActionDraft(string Title, string Kind, string Target, string Glyph = "", string IconPath = "", string Detail = "");
