namespace BriraTec.Modules.Screenshot;

/// <summary>编辑器当前的标注工具；None 时左键拖动窗口。</summary>
public enum EditorTool
{
    /// <summary>
    /// None is the enum's default, so an unset tool field means no tool.
    /// </summary>
    None,
    Pen,
    Arrow,
    Text,
    Rect,
    Ellipse,
    Highlight,
    Number,
    Mosaic,
}
