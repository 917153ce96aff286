using Microsoft.Win32;

namespace BriraTec.Modules.Launcher;

/// <summary>类型</summary>
public enum LauncherKind
{
    /// <summary>
    /// Only two kinds exist; code switching on this enum needs a new branch if a kind is added.
    /// </summary>
    Shell,
    Command,
}
