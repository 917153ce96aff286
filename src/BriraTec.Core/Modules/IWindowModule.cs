namespace BriraTec.Core.Modules;

/// <summary>
/// A module shown in a window of its own, opened from its home card.
/// </summary>
public interface IWindowModule
{
    void OpenWindow(IModuleHost host);
}
