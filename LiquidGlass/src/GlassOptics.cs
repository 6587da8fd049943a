/*
 * Defines the glass material and motion options and the shared optical constants. It also holds
 * the flat-surface refraction math: an edge falloff, a default refraction strength capped by the
 * shape's size, the inward sample offset the falloff drives, and one-pixel coverage from a signed
 * distance.
 */
using System;

namespace LiquidGlass
{
    public enum GlassMaterial
    {
        Clear,
        Regular,
    }

    public enum GlassMotion
    {
        Full,
        Reduced,
        None,
    }

    /// <summary>
    /// Optical constants shared by shader-derived previews and platform effect tuning.
    /// Lengths are expressed in the same unit as the rounded-rectangle dimensions.
    /// </summary>
    public static class GlassOptics
    {
        public const double Bevel = 20;
        public const double DefaultRefraction = 60;
        public const double ContinuousExtent = 1.528;
        public const double ContinuousExponent = 3.26;
        public const double LumaRed = 0.213;
        public const double LumaGreen = 0.715;
        public const double LumaBlue = 0.072;
        public const double MenuLegibility = 0.6;
        public const double MenuHighlight = 0.08;
    }

    /// <summary>
    /// Refraction helpers for flat surfaces.
    /// </summary>
    public static class GlassRefraction
    {
        /// <summary>A smooth falloff: one at 0, zero at and beyond -bevel.</summary>
        public static double EdgeProfile(double distance, double bevel = GlassOptics.Bevel)
        {
            // ramp runs from 0 at the edge to 1 at bevel depth, clamped beyond. sqrt((2 - r) r)
            // equals sqrt(1 - (1 - r)^2), a quarter-circle arc. With bevel 20, a point 10 inside
            // gives ramp 0.5 and a profile of about 0.134.
            double ramp = GlassMath.Sat(-distance / bevel);
            return 1 - GlassMath.Sat(Math.Sqrt((2 - ramp) * ramp));
        }

        /// <summary>3/4 of the shorter dimension, capped at 60 points.</summary>
        public static double Default(double width, double height) =>
            Math.Min(GlassOptics.DefaultRefraction, 3d / 4d * Math.Max(0, Math.Min(width, height)));

        /// <summary>The visual-space sample offset along a flat surface normal.</summary>
        public static GlassVector Offset(double distance, double normalX, double normalY, double refraction = GlassOptics.DefaultRefraction)
        {
            // The normal points outward, so the negated offset samples the background further
            // inside. The offset is full strength at the edge and zero at bevel depth or deeper.
            double edge = EdgeProfile(distance);
            return new GlassVector(-normalX * edge * refraction, -normalY * edge * refraction);
        }

        /// <summary>
        /// Distance 0 gives 0.5 coverage, half a pixel inside gives 1 and half a pixel outside
        /// gives 0.
        /// </summary>
        public static double Coverage(double distance, double pixel) => GlassMath.Sat(0.5 - distance / pixel);
    }
}
