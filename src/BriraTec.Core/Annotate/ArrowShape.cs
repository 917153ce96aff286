using System.Windows;
using System.Windows.Media;

namespace BriraTec.Core.Annotate;

/// <summary>
/// Straight arrow from Start to End with a filled head at End; DoubleHeaded adds one at Start.
/// </summary>
public sealed class ArrowShape : ShapeBase
{
    public ArrowShape(Color color, double thickness, Point start, Point end)
    {
        Color = color;
        Thickness = thickness;
        Start = start;
        End = end;
    }

    public Point Start { get; }
    public Point End { get; set; }
    public ArrowPreset Preset { get; set; } = ArrowPreset.Standard;

    public override void Draw(DrawingContext dc)
    {
        var direction = End - Start;
        var length = direction.Length;
        // Arrows under one unit long are skipped, which drops accidental clicks.
        if (length < 1) return;
        direction /= length;
        var doubled = Preset == ArrowPreset.DoubleHeaded;
        // The head grows with the line width but never takes more than the whole (or half, with
        // two heads) of the length.
        var head = Math.Min(Math.Max(10, Thickness * 3), doubled ? length / 2 : length);
        // The shaft stops inside the head so its round cap does not poke out past the tip.
        var from = doubled ? Start + direction * head * 0.8 : Start;
        dc.DrawLine(MakePen(), from, End - direction * head * 0.8);
        var fill = new SolidColorBrush(Color); fill.Freeze();
        DrawHead(dc, fill, End, direction, head);
        if (doubled) DrawHead(dc, fill, Start, -direction, head);
    }

    /// <summary>
    /// A triangle with its tip at tip, pointing along direction, as wide as it is long.
    /// </summary>
    private static void DrawHead(DrawingContext dc, Brush fill, Point tip, Vector direction, double size)
    {
        var side = new Vector(-direction.Y, direction.X) * size / 2;
        var baseCentre = tip - direction * size;
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(tip, true, true);
            ctx.PolyLineTo(new[] { baseCentre + side, baseCentre - side }, true, false);
        }
        g.Freeze();
        dc.DrawGeometry(fill, null, g);
    }
}
