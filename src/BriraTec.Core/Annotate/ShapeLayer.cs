/*
 * A WPF element that owns an ordered list of annotation shapes and paints them in list order, so
 * later shapes cover earlier ones. Every mutation calls InvalidateVisual to schedule OnRender.
 * Undo moves the last shape onto a redo stack and Redo moves it back. Add and Clear drop the redo
 * history; Replace and Remove leave it.
 */
using System.Windows;
using System.Windows.Media;

namespace BriraTec.Core.Annotate;

public sealed class ShapeLayer : FrameworkElement
{
    private readonly List<ShapeBase> _shapes = new();
    /// <summary>Shapes taken off by Undo, newest on top; a new shape or Clear empties it.</summary>
    private readonly Stack<ShapeBase> _redo = new();

    public IReadOnlyList<ShapeBase> Shapes => _shapes;

    public void Add(ShapeBase shape)
    {
        _shapes.Add(shape);
        _redo.Clear();
        InvalidateVisual();
    }

    public void Replace(int index, ShapeBase shape)
    {
        // An out-of-range index is ignored rather than throwing.
        if (index < 0 || index >= _shapes.Count) return;
        _shapes[index] = shape;
        InvalidateVisual();
    }

    public void Remove(ShapeBase shape)
    {
        // Only the first match is removed; a shape not in the list leaves it unchanged.
        _shapes.Remove(shape);
        InvalidateVisual();
    }

    public int IndexOf(ShapeBase shape) => _shapes.IndexOf(shape);

    public void Refresh() => InvalidateVisual();

    public void Undo()
    {
        // With nothing to undo, both the list and the redo stack stay unchanged.
        if (_shapes.Count == 0) return;
        _redo.Push(_shapes[^1]);
        _shapes.RemoveAt(_shapes.Count - 1);
        InvalidateVisual();
    }

    /// <summary>
    /// Puts back the shape most recently removed by Undo; returns false when there is none.
    /// </summary>
    public bool Redo()
    {
        if (_redo.Count == 0) return false;
        _shapes.Add(_redo.Pop());
        InvalidateVisual();
        return true;
    }

    public void Clear()
    {
        _shapes.Clear();
        _redo.Clear();
        InvalidateVisual();
    }

    /// <summary>
    /// Reporting a hit for every tested point lets the layer take mouse input even where no shape
    /// is drawn.
    /// </summary>
    protected override HitTestResult? HitTestCore(PointHitTestParameters hitTestParameters)
        => new PointHitTestResult(this, hitTestParameters.HitPoint);

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        foreach (var shape in _shapes)
            shape.Draw(dc);
    }
}
