/*
 * Computes the rim overlay color at one sample from its signed distance and outward normal. The
 * light part is a highlight on top- and bottom-facing edges plus a faint rim glow. The shadow part
 * is a thin band split into right and left edges by the normal's horizontal part. Only the light
 * sets the color channels. The shadows add alpha alone, combined under the light with the over
 * rule, so shadow-only samples are black with nonzero alpha. GlassRimRaster calls this once per
 * pixel.
 */
using System;

namespace LiquidGlass
{
    /// <summary>
    /// The premultiplied overlays composited after blur, tint and saturation.
    /// The order is an optical stack: highlight, inner shadow, right edge, then left edge.
    /// </summary>
    public static class GlassRimLight
    {
        /// <summary>
        /// Angles in radians from the vertical normal, or from the horizontal one for SideSpread,
        /// within which the highlight and the side shadows appear. Their cosines are computed once.
        /// </summary>
        private const double Spread = 1.08;
        private const double SideSpread = 0.98;
        private static readonly double SpecularCos = Math.Cos(Spread);
        private static readonly double DiffuseCos = Math.Cos(Spread * 0.65);
        private static readonly double SideCos = Math.Cos(SideSpread);

        /// <summary>
        /// Premultiplied overlay color at one visual-space sample: the channels already carry the
        /// light's alpha, as a Pbgra32 bitmap and the shader's over blend expect.
        /// </summary>
        public static Rgba Overlay(double distance, double normalX, double normalY, bool dark,
            double pixel, Rgb? tint = null)
        {
            double edge = Math.Max(pixel, 1e-6);
            // Picks the dark end of each Mix weight when dark is set.
            double darkness = dark ? 1 : 0;

            double perimeter = GlassMath.Sat(0.5 - distance / edge);

            // Zero unless the normal lies within Spread radians of straight up or down. The
            // diffuse term uses a narrower cone.
            double wide = Math.Pow(GlassMath.Sat((Math.Abs(normalY) - SpecularCos) / (1 - SpecularCos)), 1.25);
            double diffuse = Math.Pow(GlassMath.Sat((Math.Abs(normalY) - DiffuseCos) / (1 - DiffuseCos)), 1.25);
            // A thin band from about 0.9 inside the edge out to the edge, antialiased over one
            // pixel, so the reflection hugs the outline.
            double sourceBand = GlassMath.Sat((distance + 0.9) / edge + 0.5) * GlassMath.Sat(0.5 - distance / edge);
            double reflection = wide * sourceBand;
            // Softens partial values while keeping 0 and 1 fixed: 0.5 becomes 0.4.
            reflection /= 1 + 0.5 * (1 - reflection);
            // Fades the rim glow to zero 4.5 units inside, the same depth as the raster's
            // InnerReach.
            double fade = 1 - GlassMath.Sat(-distance / 4.5);
            double rim = diffuse * 0.18 * fade * fade * perimeter;
            double lightAlpha = GlassMath.Sat(reflection * GlassMath.Mix(1, 0.82, darkness)
                + rim * GlassMath.Mix(1, 0.4, darkness));

            double inner = distance - 0.5;
            // The shadow band spans signed distances from 0 to 0.5, each side antialiased by one
            // pixel. shadowDepth rises from 0 at distance 0 to 1 at 0.5.
            double shadowDepth = 1 - GlassMath.Sat(-inner / 0.5);
            double shadow = GlassMath.Mix(shadowDepth > 0 ? 1 : 0, shadowDepth, 0.75)
                * GlassMath.Sat((inner + 0.5) / edge + 0.5)
                * GlassMath.Sat(-inner / edge + 0.5);
            // Positive normalX feeds the right shadow and negative normalX the left, each gated
            // past SideCos like the highlight. Each is softened before the two are summed.
            double right = GlassMath.Sat((normalX - SideCos) / (1 - SideCos)) * shadow;
            double left = GlassMath.Sat((-normalX - SideCos) / (1 - SideCos)) * shadow;
            double shadowAlpha = (right / (1 + 0.4 * (1 - right)) + left / (1 + 0.4 * (1 - left)))
                * GlassMath.Mix(0.48, 0.6, darkness);

            // Over composition, with the light on top of the shadow.
            double alpha = lightAlpha + shadowAlpha * (1 - lightAlpha);

            // A tint channel of 0 still gives 0.45 of the highlight, so tinted rims stay partly
            // white.
            if (tint is Rgb c)
            {
                return new Rgba(lightAlpha * (0.45 + 0.55 * c.R), lightAlpha * (0.45 + 0.55 * c.G),
                    lightAlpha * (0.45 + 0.55 * c.B), alpha);
            }

            double white = GlassMath.Mix(1, 0.82, darkness) * lightAlpha;
            return new Rgba(white, white, white, alpha);
        }
    }
}
