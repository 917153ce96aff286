/*
 * Every annotation shape carries a stroke colour and thickness and renders itself into a
 * DrawingContext. Freehand pen strokes, rectangles and ellipses are drawn as outlines only, with
 * no fill brush. Each Draw builds a fresh pen from the current Color and Thickness, so property
 * changes show on the next render.
 */
using System.Windows;
using System.Windows.Media;

namespace BriraTec.Core.Annotate;

public abstract class ShapeBase
{
    public Color Color { get; set; } = Colors.Red;
    public double Thickness { get; set; } = 4;

    public abstract void Draw(DrawingContext dc);

    /// <summary>
    /// Round caps and joins stop stroke ends and polyline corners from showing square or mitred
    /// spikes.
    /// </summary>
    protected Pen MakePen() => new(new SolidColorBrush(Color), Thickness)
    {
        StartLineCap = PenLineCap.Round,
        EndLineCap = PenLineCap.Round,
        LineJoin = PenLineJoin.Round,
    };
}

public sealed class PenShape : ShapeBase
{
    public List<Point> Points { get; } = new();

    public override void Draw(DrawingContext dc)
    {
        // A stroke needs a start point and at least one more point, so a single click draws
        // nothing.
        if (Points.Count < 2) return;
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            // The figure is neither filled nor closed, so the path stays an open line.
            ctx.BeginFigure(Points[0], false, false);
            ctx.PolyLineTo(Points.Skip(1).ToList(), true, false);
        }
        g.Freeze();
        dc.DrawGeometry(null, MakePen(), g);
    }
}

public sealed class RectShape : ShapeBase
{
    public Rect Bounds { get; set; }

    public override void Draw(DrawingContext dc)
    {
        // Boxes under one unit in either direction, such as a click without a drag, are skipped.
        if (Bounds.Width < 1 || Bounds.Height < 1) return;
        dc.DrawRectangle(null, MakePen(), Bounds);
    }
}

public sealed class EllipseShape : ShapeBase
{
    public Rect Bounds { get; set; }

    public override void Draw(DrawingContext dc)
    {
        if (Bounds.Width < 1 || Bounds.Height < 1) return;
        // Centre and radii come from the bounding box. For example, Bounds at 10,20 with size
        // 40x30 gives centre 30,35 and radii 20 and 15.
        dc.DrawEllipse(null, MakePen(),
            new Point(Bounds.X + Bounds.Width / 2, Bounds.Y + Bounds.Height / 2),
            Bounds.Width / 2, Bounds.Height / 2);
    }
}
