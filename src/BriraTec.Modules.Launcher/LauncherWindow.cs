using System.Windows.Controls;
using BriraTec.Core.Modules;

namespace BriraTec.Modules.Launcher;

/// <summary>View for LauncherWindow</summary>
public partial class LauncherWindow
{
}
