/*
 * Modal dialog that gathers a prefix, a suffix and a per-line choice; OK and Cancel set
 * DialogResult, which closes the window and ends ShowDialog with true or false.
 */
using System.Windows;

namespace BriraTec.Modules.Ocr;

public partial class AffixDialog : Window
{
    public string Prefix => PrefixBox.Text ?? "";
    public string Suffix => SuffixBox.Text ?? "";
    public bool PerLine => PerLineBox.IsChecked == true;

    public AffixDialog(Window owner)
    {
        InitializeComponent();
        Owner = owner;
    }

    private void OnOkClick(object sender, RoutedEventArgs e) => DialogResult = true;
    private void OnCancelClick(object sender, RoutedEventArgs e) => DialogResult = false;
}
