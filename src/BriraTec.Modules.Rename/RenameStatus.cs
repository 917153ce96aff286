/*
 * Precheck outcome per plan entry; Ready means no check failed.
 */
namespace BriraTec.Modules.Rename;

/// <summary>重命名预检状态。</summary>
public enum RenameStatus
{
    Ready,
    NoChange,
    InvalidName,
    TargetExists,
    DuplicateTarget,
    SourceMissing,
}
