using Microsoft.Win32;

namespace BriraTec.Modules.Launcher;

/// <summary>类型</summary>
public enum LauncherKind
{
    /// <summary>
    /// Command runs through cmd /c start; every other kind opens through the shell.
    /// </summary>
    Shell,
    Command,
    App,
    File,
    Web,
    Alias,
}
