/*
 * Holds the small scalar helpers the optics, shape and motion code share: a clamp to 0..1, a
 * general clamp, linear interpolation and the Hermite smooth step. GlassVector is the plain 2D
 * value that refraction offsets and outline points are returned as.
 */
using System;

namespace LiquidGlass
{
    public static class GlassMath
    {
        /// <summary>Clamps to 0..1; NaN gives 0.</summary>
        public static double Sat(double value) => value > 0 ? (value < 1 ? value : 1) : 0;

        /// <summary>
        /// Limits value to min..max. A min above max gives min, so a range that has collapsed
        /// still answers with its lower bound.
        /// </summary>
        public static double Clamp(double value, double min, double max) => Math.Max(min, Math.Min(max, value));

        /// <summary>Linear interpolation: a at t 0, b at t 1, extrapolated outside.</summary>
        public static double Mix(double a, double b, double t) => a + (b - a) * t;

        /// <summary>
        /// The Hermite step 3t² − 2t³ of x's position between the edges, clamped to 0..1: 0 at or
        /// below edge0, 1 at or above edge1 and 0.5 halfway. A ratio of 0.764 over 0.75 to 1 gives
        /// t 0.056 and a step of about 0.009.
        /// </summary>
        public static double SmoothStep(double edge0, double edge1, double x)
        {
            double t = Sat((x - edge0) / (edge1 - edge0));
            return t * t * (3 - 2 * t);
        }
    }

    /// <summary>A 2D point or offset in the shape's length unit.</summary>
    public readonly struct GlassVector
    {
        public GlassVector(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
    }
}
