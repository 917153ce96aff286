/*
 * Draws a numbered badge: a filled circle centred on Position, outlined with the inherited pen,
 * with the bold number centred inside it. Clone copies every settable property, including the base
 * colour and thickness, into a new instance.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace BriraTec.Core.Annotate;

public sealed class NumberBadgeShape : ShapeBase
{
    public Point Position { get; set; }
    public double Diameter { get; set; } = 32;
    public int Number { get; set; } = 1;
    public Color FillColor { get; set; } = Colors.Red;
    public Color TextColor { get; set; } = Colors.White;
    public string FontFamily { get; set; } = "Microsoft YaHei";

    public override void Draw(DrawingContext dc)
    {
        // Badges under 6 units across draw nothing at all.
        if (Diameter < 6) return;
        // Position is the circle's centre, so the radius is half the diameter.
        var r = Diameter / 2;
        var fill = new SolidColorBrush(FillColor); fill.Freeze();
        dc.DrawEllipse(fill, MakePen(), Position, r, r);
        var typeface = new Typeface(new FontFamily(FontFamily), FontStyles.Normal, FontWeights.Bold,
            FontStretches.Normal);
        var brush = new SolidColorBrush(TextColor); brush.Freeze();
        // Font size is half the diameter but at least 10: the default 32 gives 16, and a 12-unit
        // badge still gets 10.
        var ft = new FormattedText(Number.ToString(CultureInfo.CurrentCulture),
            CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface,
            Math.Max(10, Diameter * 0.5), brush, 1.0);
        // Shifting by half the measured width and height puts the centre of the text box on
        // Position.
        dc.DrawText(ft, new Point(Position.X - ft.Width / 2, Position.Y - ft.Height / 2));
    }

    public NumberBadgeShape Clone() => new()
    {
        Color = Color, Thickness = Thickness,
        Position = Position, Diameter = Diameter, Number = Number,
        FillColor = FillColor, TextColor = TextColor, FontFamily = FontFamily,
    };
}
