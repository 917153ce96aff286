using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BriraTec.Core.Controls;

/// <summary>自选颜色对话框：红绿蓝滑块和颜色值输入框互相同步。</summary>
public partial class ColorPickerDialog : Window
{
    private Color _color;
    private bool _syncing;

    /// <summary>
    /// Stays null unless OK was pressed.
    /// </summary>
    public Color? SelectedColor { get; private set; }

    public ColorPickerDialog(Color color)
    {
        InitializeComponent();
        ShowColor(color, true);
    }

    /// <summary>
    /// Moves the sliders, the preview and (when asked) the text box to color; _syncing keeps the
    /// change events it raises from feeding back.
    /// </summary>
    private void ShowColor(Color color, bool updateText)
    {
        _color = color;
        _syncing = true;
        RedSlider.Value = color.R;
        GreenSlider.Value = color.G;
        BlueSlider.Value = color.B;
        if (updateText) HexBox.Text = $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
        Preview.Background = new SolidColorBrush(color);
        _syncing = false;
    }

    private void OnSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_syncing) return;
        ShowColor(Color.FromArgb(_color.A, (byte)RedSlider.Value, (byte)GreenSlider.Value, (byte)BlueSlider.Value), true);
    }

    private void OnHexChanged(object sender, TextChangedEventArgs e)
    {
        if (_syncing) return;
        try
        {
            ShowColor((Color)ColorConverter.ConvertFromString(HexBox.Text.Trim()), false);
        }
        catch
        {
            // 输入到一半还不是合法颜色，先保持上一个
        }
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        SelectedColor = _color;
        DialogResult = true;
    }
}
