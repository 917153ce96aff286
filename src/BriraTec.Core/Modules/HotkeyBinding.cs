using System.Windows.Input;

namespace BriraTec.Core.Modules;

public sealed class HotkeyEventArgs(string hotkeyId) : EventArgs
{
    public string HotkeyId { get; } = hotkeyId;
}

/// <summary>
/// A registered hotkey with its current combination; Key.None means no key is set.
/// </summary>
public sealed record HotkeyBinding(string Id, string DisplayName, ModifierKeys Modifiers, Key Key);
