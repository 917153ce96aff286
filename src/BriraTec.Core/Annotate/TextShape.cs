/*
 * A text annotation whose Position is the top-left corner of its layout box. It is drawn in the
 * inherited Color with the chosen family, size, weight and style; Clone copies Thickness, but
 * drawing does not use it.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace BriraTec.Core.Annotate;

public sealed class TextShape : ShapeBase
{
    public string Text { get; set; } = "文字";
    public Point Position { get; set; }
    public string FontFamily { get; set; } = "Microsoft YaHei";
    public double FontSize { get; set; } = 22;
    public FontWeight Weight { get; set; } = FontWeights.Normal;
    public FontStyle Style { get; set; } = FontStyles.Normal;

    public override void Draw(DrawingContext dc)
    {
        // Null or empty text draws nothing, so a cleared label leaves no mark.
        if (string.IsNullOrEmpty(Text)) return;
        var typeface = new Typeface(new FontFamily(FontFamily), Style, Weight, FontStretches.Normal);
        var ft = new FormattedText(Text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            typeface, FontSize, new SolidColorBrush(Color), 1.0);
        dc.DrawText(ft, Position);
    }

    public TextShape Clone() => new()
    {
        Color = Color, Thickness = Thickness,
        Text = Text, Position = Position,
        FontFamily = FontFamily, FontSize = FontSize, Weight = Weight, Style = Style,
    };
}
