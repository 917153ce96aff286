using System.Windows.Input;

namespace BriraTec.Core.Modules;

public interface IHotkeyManager
{
    event EventHandler<HotkeyEventArgs>? HotkeyPressed;
    event EventHandler? RegistrationStateChanged;

    IReadOnlyList<HotkeyBinding> Bindings { get; }
    /// <summary>
    /// Ids whose key combination could not be registered.
    /// </summary>
    IReadOnlyList<string> FailedBindingIds { get; }

    /// <summary>
    /// Returns false when registration fails; the id is then listed in FailedBindingIds. Without a
    /// key the binding is listed but not bound until the user sets one.
    /// </summary>
    bool Register(string id, string displayName, ModifierKeys defaultModifiers = ModifierKeys.None, Key defaultKey = Key.None);
    /// <summary>
    /// Changes an existing binding to a new combination; check the result.
    /// </summary>
    bool TryApply(string id, ModifierKeys modifiers, Key key);
    void Unregister(string id);
    void ReapplyAll();
}
