/*
 * Turns GlassShape's outline into frozen WPF geometry placed at a rect. Create traces the shape
 * itself; Inflate moves every outline point along the shape's outward normal, so the result runs
 * parallel to the shape at the given distance outside it, or inside it for a negative amount.
 */
using System.Windows;
using System.Windows.Media;

namespace LiquidGlass.Wpf.Rendering;

internal static class GlassGeometry
{
    /// <summary>The rounded outline of <paramref name="rect"/>.</summary>
    public static Geometry Create(Rect rect, GlassRadius radius) => Inflate(rect, radius, 0);

    /// <summary>
    /// The outline grown by <paramref name="amount"/> on every side: a 100×40 capsule grown by 2
    /// spans 104×44 with ends of radius 22.
    /// </summary>
    public static Geometry Inflate(Rect rect, GlassRadius radius, double amount)
    {
        // An empty rect has no outline to trace.
        if (rect.IsEmpty || rect.Width <= 0 || rect.Height <= 0)
        {
            return Geometry.Empty;
        }

        double width = rect.Width, height = rect.Height;
        ShapeParameters shape = GlassShape.Parameters(width, height, radius);
        IReadOnlyList<GlassVector> outline = GlassShape.Outline(width, height, radius);

        var geometry = new StreamGeometry();
        using (StreamGeometryContext context = geometry.Open())
        {
            var points = new List<Point>(outline.Count);
            foreach (GlassVector p in outline)
            {
                // Field works from the centre; its normal is unit length, so the point moves by
                // exactly amount.
                ShapeSample s = GlassShape.Field(p.X - width / 2, p.Y - height / 2, width, height, shape);
                points.Add(new Point(rect.X + p.X + s.NormalX * amount, rect.Y + p.Y + s.NormalY * amount));
            }

            context.BeginFigure(points[0], isFilled: true, isClosed: true);
            context.PolyLineTo(points.Skip(1).ToList(), isStroked: true, isSmoothJoin: true);
        }

        geometry.Freeze();
        return geometry;
    }
}
