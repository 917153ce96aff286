/*
 * Modal prompt for a badge number: it opens with the current value selected and focused. OK stores
 * the parsed value in Result and closes with true; Cancel closes with false and leaves Result
 * null.
 */
using System.Windows;

namespace BriraTec.Core.Annotate;

public partial class NumberBadgeDialog : Window
{
    public int? Result { get; private set; }

    public NumberBadgeDialog(int current)
    {
        InitializeComponent();
        NumberBox.Text = current.ToString();
        NumberBox.SelectAll();
        Loaded += (_, _) => { NumberBox.Focus(); };
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        // Text that is not a number or is outside 0 to 999, such as "1000" or "-1", shows a notice
        // and keeps the dialog open.
        if (!int.TryParse(NumberBox.Text, out var value) || value < 0 || value > 999)
        {
            MessageBox.Show(this, "请输入 0~999 之间的整数", "编号设置", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        Result = value;
        DialogResult = true;
    }

    private void OnCancelClick(object sender, RoutedEventArgs e) => DialogResult = false;
}
