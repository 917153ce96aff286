/*
 * One row of a rename plan: BuildPlan fills SourcePath, NewPath and Status, and the display names
 * are derived from the paths. CellText shows a manual name over the rule name once one is typed.
 */
namespace BriraTec.Modules.Rename;

/// <summary>重命名计划中的一项。</summary>
public sealed class RenameEntry
{
    public required string SourcePath { get; init; }
    public string NewPath { get; set; } = "";
    public string RuleName { get; set; } = "";
    public string ManualName { get; set; } = "";
    public RenameStatus Status { get; set; }
    public bool ManualOverride { get; set; }

    public string SourceName => System.IO.Path.GetFileName(SourcePath);
    public string NewName => string.IsNullOrEmpty(NewPath) ? "" : System.IO.Path.GetFileName(NewPath);

    public string CellText
    {
        // Setting an empty value still flags the override but shows RuleName again.
        get => ManualOverride && ManualName.Length > 0 ? ManualName : RuleName;
        set { ManualName = value ?? ""; ManualOverride = true; }
    }

    /// <summary>
    /// Any status not listed shows as empty text.
    /// </summary>
    public string StatusText => Status switch
    {
        RenameStatus.Ready => "就绪",
        RenameStatus.NoChange => "名称未变化",
        RenameStatus.InvalidName => "名称非法",
        RenameStatus.TargetExists => "目标已存在",
        RenameStatus.DuplicateTarget => "目标重名冲突",
        RenameStatus.SourceMissing => "源文件不存在",
        _ => ""
    };
}
