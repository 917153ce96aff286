/*
 * Wraps a RenamePanel, created from the given data directory, in a window whose back button runs
 * an optional callback and then closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace BriraTec.Modules.Rename;

public partial class RenameWindow : Window
{
    private readonly Action? _backToMain;

    public RenameWindow(string dataDirectory, Action? backToMain = null)
    {
        InitializeComponent();
        Panel = new RenamePanel(dataDirectory);
        PanelHost.Content = Panel;
        _backToMain = backToMain;
    }

    public RenamePanel Panel { get; }

    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        // Without a callback, the click only closes the window.
        _backToMain?.Invoke();
        Close();
    }
}
