/*
 * Shows an in-window dialog whose body the caller fills and whose buttons carry click actions.
 */
using System.Windows.Controls;

namespace BriraTec.Core.Modules;

public interface IDialogHost
{
    void ShowDialog(string title, Action<StackPanel> buildBody,
        IEnumerable<(string text, bool primary, bool isDefault, Action onClick)> buttons);

    bool IsOpen { get; }
}
