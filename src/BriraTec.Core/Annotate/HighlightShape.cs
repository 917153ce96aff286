using System.Windows;
using System.Windows.Media;

namespace BriraTec.Core.Annotate;

/// <summary>
/// See-through fill over Bounds in Color, without an outline, like a highlighter pen.
/// </summary>
public sealed class HighlightShape : ShapeBase
{
    public Rect Bounds { get; set; }

    public override void Draw(DrawingContext dc)
    {
        // Same minimum size as RectShape; alpha 96 of 255 keeps what lies underneath readable.
        if (Bounds.Width < 1 || Bounds.Height < 1) return;
        var fill = new SolidColorBrush(Color.FromArgb(96, Color.R, Color.G, Color.B)); fill.Freeze();
        dc.DrawRectangle(fill, null, Bounds);
    }
}
