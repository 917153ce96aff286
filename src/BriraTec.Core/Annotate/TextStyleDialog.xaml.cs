/*
 * The dialog edits text style options and returns them as a record. It is filled from constructor
 * arguments, and the colour can be set by preset buttons or a hex box. On OK it checks the size
 * and the colour text before storing a TextStyleOptions in Result and closing with true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BriraTec.Core.Annotate;

public enum ArrowPreset
{
    Standard,
    DoubleHeaded,
}

/// <summary>
/// Text stays empty unless the dialog was opened with content to edit.
/// </summary>
public sealed record TextStyleOptions(
    string FontFamily,
    double FontSize,
    bool Bold,
    bool Italic,
    Color Color,
    string Text = "");

/// <summary>文字样式对话框：字体、大小、加粗/倾斜、颜色</summary>
public partial class TextStyleDialog : Window
{
    private readonly Color _initialColor;
    private Color _color;

    public TextStyleOptions? Result { get; private set; }

    /// <summary>content 传入时视为编辑已有文字，会同时显示文字内容框。</summary>
    public TextStyleDialog(string fontFamily, double fontSize, bool bold, bool italic, Color color, string? content = null)
    {
        InitializeComponent();
        _color = color;
        _initialColor = color;

        // When content is null the content box stays hidden and OK returns empty Text. Any string,
        // even an empty one, shows the box for editing.
        if (content != null)
        {
            ContentLabel.Visibility = ContentBox.Visibility = Visibility.Visible;
            ContentBox.Text = content;
        }

        foreach (var name in new[]
        {
            "Microsoft YaHei", "Microsoft YaHei UI", "SimSun", "SimHei", "KaiTi", "FangSong",
            "DengXian", "Arial", "Arial Black", "Times New Roman", "Courier New", "Segoe UI",
            "Segoe Print", "Impact", "Consolas",
        })
            FontCombo.Items.Add(name);
        // An empty incoming family falls back to Microsoft YaHei.
        FontCombo.Text = string.IsNullOrEmpty(fontFamily) ? "Microsoft YaHei" : fontFamily;

        // The "0.#" format shows at most one decimal, so 22.0 displays as "22" and 12.5 as "12.5".
        SizeBox.Text = fontSize.ToString("0.#");
        BoldCheck.IsChecked = bold;
        ItalicCheck.IsChecked = italic;
        UpdateColorBox();
    }

    private void OnColorClick(object sender, RoutedEventArgs e)
    {
        // Preset buttons carry their colour string in Tag. A tag that fails to parse leaves the
        // colour unchanged.
        if (sender is Button b && b.Tag is string hex && TryParseColor(hex, out var c))
        {
            _color = c;
            UpdateColorBox();
        }
    }

    /// <summary>
    /// Writes ARGB as eight hex digits, so opaque red becomes #FFFF0000; OK reads this text back
    /// through TryParseColor.
    /// </summary>
    private void UpdateColorBox()
        => CustomColorBox.Text = $"#{_color.A:X2}{_color.R:X2}{_color.G:X2}{_color.B:X2}";

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        // The size must parse in the current culture and lie between 6 and 300 inclusive.
        if (!double.TryParse(SizeBox.Text, out var size) || size < 6 || size > 300)
        {
            MessageBox.Show(this, "请输入 6~300 之间的字号", "文字样式", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The hex box is the final source of the colour, so a hand-typed value overrides the last
        // preset. A failed parse keeps the dialog open.
        if (!TryParseColor(CustomColorBox.Text, out _color))
        {
            MessageBox.Show(this, "颜色格式不正确，例如 #FF3B9EFF", "文字样式", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // A blank family falls back to Microsoft YaHei; otherwise surrounding spaces are trimmed.
        var family = string.IsNullOrWhiteSpace(FontCombo.Text) ? "Microsoft YaHei" : FontCombo.Text.Trim();
        Result = new TextStyleOptions(
            family,
            size,
            BoldCheck.IsChecked == true,
            ItalicCheck.IsChecked == true,
            _color,
            ContentBox.Visibility == Visibility.Visible ? ContentBox.Text : "");
        DialogResult = true;
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        _color = _initialColor;
        DialogResult = false;
    }

    /// <summary>
    /// Accepts any colour string WPF's ColorConverter understands, such as named colours or #RGB
    /// forms. Any exception counts as a failure.
    /// </summary>
    private static bool TryParseColor(string hex, out Color color)
    {
        try
        {
            color = (Color)ColorConverter.ConvertFromString(hex);
            return true;
        }
        catch
        {
            color = Colors.White;
            return false;
        }
    }
}
