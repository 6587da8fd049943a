/*
 * Models the glass outline as a rectangle whose corners are superellipse quadrants. Parameters
 * turns a size and a GlassRadius into a corner extent and an exponent. Field uses them to estimate
 * the signed distance and unit outward normal at a point measured from the rectangle's center,
 * negative inside and positive outside. Outline emits polygon points in top-left-origin
 * coordinates. Both Field and Outline need the parameters from Parameters, and the raster and
 * refraction code rely on Field's sign convention.
 */
using System;
using System.Collections.Generic;

namespace LiquidGlass
{
    /// <summary>
    /// Extent is the size of each corner region along both axes. Exponent is the superellipse
    /// power, where 2 gives a circular arc.
    /// </summary>
    public readonly struct ShapeParameters : IEquatable<ShapeParameters>
    {
        public ShapeParameters(double extent, double exponent)
        {
            Extent = extent;
            Exponent = exponent;
        }

        public double Extent { get; }
        public double Exponent { get; }

        public bool Equals(ShapeParameters other) => Extent.Equals(other.Extent) && Exponent.Equals(other.Exponent);

        public override bool Equals(object obj) => obj is ShapeParameters other && Equals(other);

        public override int GetHashCode() => unchecked(Extent.GetHashCode() * 397 ^ Exponent.GetHashCode());

        public static bool operator ==(ShapeParameters left, ShapeParameters right) => left.Equals(right);

        public static bool operator !=(ShapeParameters left, ShapeParameters right) => !left.Equals(right);
    }

    /// <summary>Signed distance and unit outward normal at a rectangle-local point.</summary>
    public readonly struct ShapeSample
    {
        public ShapeSample(double distance, double normalX, double normalY)
        {
            Distance = distance;
            NormalX = normalX;
            NormalY = normalY;
        }

        public double Distance { get; }
        public double NormalX { get; }
        public double NormalY { get; }
    }

    public static class GlassShape
    {
        /// <summary>The rounded-rectangle signed-distance parameters.</summary>
        public static ShapeParameters Parameters(double width, double height, GlassRadius radius)
        {
            // A corner can be at most half the shorter side, and negative sizes clamp to 0.
            double maximum = Math.Max(0, Math.Min(width, height) / 2);
            if (radius.IsFullyRounded)
            {
                // Fully rounded kinds use the maximum extent with exponent 2, so a 100 by 40 shape
                // gets semicircular ends of radius 20.
                return new ShapeParameters(maximum, 2);
            }

            // For a fixed 10 on a 100 by 40 shape, unclamped is 15.28 and maximum is 20, so extent
            // is 15.28 and the ratio is 0.764. SmoothStep of that ratio over 0.75 to 1 is the
            // weight Mix uses between ContinuousExponent and 2. A zero-size shape takes a blend of
            // 1.
            double unclamped = GlassOptics.ContinuousExtent * radius.Value;
            double extent = Math.Min(unclamped, maximum);
            double blend = maximum > 0 ? GlassMath.SmoothStep(0.75, 1, unclamped / maximum) : 1;
            return new ShapeParameters(extent, GlassMath.Mix(
                GlassOptics.ContinuousExponent, 2, blend));
        }

        /// <summary>Superellipse quadrant field, with a unit outward normal everywhere.</summary>
        public static ShapeSample Field(double x, double y, double width, double height, ShapeParameters shape)
        {
            double b = shape.Extent;
            double signX = x < 0 ? -1 : 1;
            double signY = y < 0 ? -1 : 1;
            // qx and qy measure how far the point lies past the start of the corner region on each
            // axis. When both are positive, the point lies in a corner quadrant.
            double qx = Math.Abs(x) - (width / 2 - b);
            double qy = Math.Abs(y) - (height / 2 - b);

            if (qx > 0 && qy > 0)
            {
                double exponent = shape.Exponent;
                // The p-norm of that overshoot, with p the exponent. The outline is where it
                // equals the extent.
                double magnitude = Math.Pow(Math.Pow(qx, exponent) + Math.Pow(qy, exponent), 1 / exponent);
                // Reached only at the corner center, where the gradient direction is undefined.
                if (magnitude < 1e-6)
                {
                    // At the degenerate corner center, keep the normal unit length.
                    return new ShapeSample(-b, signX * Math.Sqrt(0.5), signY * Math.Sqrt(0.5));
                }

                // Partial derivatives of the p-norm. Dividing by the gradient length turns the
                // field into a first-order distance estimate, which is exact for exponent 2
                // because the gradient length is then 1. The quadrant signs are restored
                // afterwards.
                double dqx = Math.Pow(qx / magnitude, exponent - 1);
                double dqy = Math.Pow(qy / magnitude, exponent - 1);
                double gradient = Math.Sqrt(dqx * dqx + dqy * dqy);
                return new ShapeSample((magnitude - b) / gradient,
                    signX * dqx / gradient, signY * dqy / gradient);
            }

            // Away from the corners, the edge with the larger q wins. Its distance is |x| -
            // width/2 or |y| - height/2, and the normal is the axis pointing out of that edge.
            return qx > qy
                ? new ShapeSample(qx - b, signX, 0)
                : new ShapeSample(qy - b, 0, signY);
        }

        /// <summary>
        /// Closed outline, clockwise from the top edge. Corners are sampled in the superellipse's angular
        /// parameterization.
        /// </summary>
        public static IReadOnlyList<GlassVector> Outline(double width, double height, GlassRadius radius, int segments = 24)
        {
            if (segments < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(segments), segments, "A corner needs at least one segment.");
            }

            // Uses the same parameters as Field, but coordinates here run from (0,0) at the
            // top-left to (width, height), with y growing downward.
            ShapeParameters shape = Parameters(width, height, radius);
            double extent = shape.Extent;
            double exponent = shape.Exponent;
            // Each corner contributes segments + 1 points including both ends, so 24 segments give
            // 100 points. The straight edges are the gaps between consecutive corners, and the
            // first point is not repeated at the end.
            var points = new List<GlassVector>(4 * (segments + 1));

            (double cx, double cy, double from, double to)[] corners =
            {
                (width - extent, extent, -Math.PI / 2, 0),
                (width - extent, height - extent, 0, Math.PI / 2),
                (extent, height - extent, Math.PI / 2, Math.PI),
                (extent, extent, Math.PI, 3 * Math.PI / 2),
            };

            // Corners go top-right, bottom-right, bottom-left, then top-left. With y pointing
            // down, the first point is (width - extent, 0) on the top edge.
            foreach ((double cx, double cy, double from, double to) in corners)
            {
                for (int i = 0; i <= segments; i++)
                {
                    double angle = from + (to - from) * i / segments;
                    double cos = Math.Cos(angle);
                    double sin = Math.Sin(angle);
                    // Raising |cos| and |sin| to 2/exponent maps the circle onto the superellipse
                    // |u|^p + |v|^p = 1, scaled by extent. Sign keeps the quadrant.
                    double x = extent * Math.Sign(cos) * Math.Pow(Math.Abs(cos), 2 / exponent);
                    double y = extent * Math.Sign(sin) * Math.Pow(Math.Abs(sin), 2 / exponent);
                    points.Add(new GlassVector(cx + x, cy + y));
                }
            }

            return points;
        }
    }
}
