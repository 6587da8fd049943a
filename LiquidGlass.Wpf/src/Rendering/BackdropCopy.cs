/*
 * Align computes the mapping from an area's coordinates into the target's parent and points the
 * brush's Viewbox at that region, so Rectangle, placed over the area, shows what lies behind it.
 * If the mapping and size are unchanged, Align leaves the brush alone. The target must already
 * have a parent. Detach stops the brush from rendering the target.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace LiquidGlass.Wpf.Rendering;

// A live VisualBrush copy of an arbitrary visual tree, with the current render transform folded
// into the mapping. When containers move or animate, Align() re-renders the brush to match
// with no intermediate surface.
internal sealed class BackdropCopy
{
    private readonly Visual _target;
    private readonly VisualBrush _brush;
    /// <summary>
    /// Stays null until the first successful Align, so that call is never skipped.
    /// </summary>
    private Matrix? _mapping;
    private Size _size;
    private readonly MatrixTransform _inverse = new();

    public BackdropCopy(Visual target)
    {
        _target = target;
        _brush = new VisualBrush(target)
        {
            ViewboxUnits = BrushMappingMode.Absolute,
            ViewportUnits = BrushMappingMode.RelativeToBoundingBox,
            Viewport = new Rect(0, 0, 1, 1),
            Stretch = Stretch.Fill,
            TileMode = TileMode.None,
            AutoLayoutContent = false,
        };
        Rectangle = new Rectangle { Fill = _brush, IsHitTestVisible = false };
    }

    public Rectangle Rectangle { get; }

    public void Align(Visual area, Size size)
    {
        if (VisualTreeHelper.GetParent(_target) is not Visual parent) return;

        GeneralTransform t;
        try { t = area.TransformToVisual(parent); }
        catch (InvalidOperationException) { return; }

        // Uses the exact matrix when every part of the transform is affine. Otherwise it falls
        // back to the bounding box: a 100x50 area whose bounds are (10, 20, 200, 100) gives the
        // matrix (2, 0, 0, 2, 10, 20).
        Matrix mapping = Affine(t) ?? BoundsMapping(t.TransformBounds(new Rect(size)), size);
        if (_mapping is { } previous && Near(previous, mapping) &&
            Math.Abs(size.Width - _size.Width) < .001 && Math.Abs(size.Height - _size.Height) < .001) return;

        Rect view = Rect.Transform(new Rect(size), mapping);
        // An empty or singular mapping leaves the previous brush setup in place.
        if (view.IsEmpty || !mapping.HasInverse) return;

        _mapping = mapping;
        _size = size;

        // A positive translation/scale is expressed in exact unit viewports. Anything else (rotation,
        // skew, mirroring) uses the inverse mapping as the brush transform.
        if (mapping.M12 == 0 && mapping.M21 == 0 && mapping.M11 > 0 && mapping.M22 > 0)
        {
            _brush.ViewportUnits = BrushMappingMode.RelativeToBoundingBox;
            _brush.Viewport = new Rect(0, 0, 1, 1);
            // The mapped region, for example (10, 20, 200, 100), is stretched to fill the whole
            // rectangle.
            _brush.Viewbox = view;
            _brush.Transform = Transform.Identity;
        }
        else
        {
            // The inverse maps the absolute viewport back into the area's coordinates.
            Matrix inverse = mapping; inverse.Invert();
            _inverse.Matrix = inverse;
            _brush.ViewportUnits = BrushMappingMode.Absolute;
            _brush.Viewbox = view;
            _brush.Viewport = view;
            _brush.Transform = _inverse;
        }
    }

    public void Detach() => _brush.Visual = null;

    private static Matrix? Affine(GeneralTransform transform)
    {
        if (transform is Transform one) return one.Value;
        if (transform is not GeneralTransformGroup group) return null;
        var result = Matrix.Identity;
        // Children are multiplied in order. A single non-affine child makes the whole group
        // non-affine.
        foreach (var child in group.Children) { Matrix? m = Affine(child); if (m is not { } matrix) return null; result *= matrix; }
        return result;
    }

    private static Matrix BoundsMapping(Rect bounds, Size size) =>
        !bounds.IsEmpty && !(size.Width <= 0) && !(size.Height <= 0)
            ? new Matrix(bounds.Width / size.Width, 0, 0, bounds.Height / size.Height, bounds.X, bounds.Y)
            : Matrix.Identity;

    private static bool Near(Matrix a, Matrix b) =>
        Math.Abs(a.M11 - b.M11) < 1e-6 && Math.Abs(a.M12 - b.M12) < 1e-6 &&
        Math.Abs(a.M21 - b.M21) < 1e-6 && Math.Abs(a.M22 - b.M22) < 1e-6 &&
        Math.Abs(a.OffsetX - b.OffsetX) < .001 && Math.Abs(a.OffsetY - b.OffsetY) < .001;
}
