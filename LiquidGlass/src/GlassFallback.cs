/*
 * Describes the glass material where the lens shader does not run, and the frost kernel the
 * shader fills with where it does. Veil gives the neutral gray wash and its opacity for a material
 * and appearance, TintFill the colour a tint is painted in, and LegibilityOpacity how strongly the
 * legibility backing is laid under content. FrostFillKernel gives the five ring weights and the
 * ring spacing the frosted material averages the backdrop over.
 */
using System.Collections.Generic;

namespace LiquidGlass
{
    /// <summary>A neutral wash: a gray level in 0..1 and the opacity it is painted at.</summary>
    public readonly struct GlassVeil
    {
        public GlassVeil(double gray, double opacity)
        {
            Gray = gray;
            Opacity = opacity;
        }

        public double Gray { get; }
        public double Opacity { get; }
    }

    /// <summary>The flat material painted in place of the refracting shader.</summary>
    public static class GlassFallback
    {
        /// <summary>
        /// A white wash on light glass and a near-black one on dark glass. Regular is the frosted,
        /// denser material; clear lets more of the backdrop through.
        /// </summary>
        public static GlassVeil Veil(GlassMaterial material, bool dark)
        {
            bool regular = material == GlassMaterial.Regular;
            return dark
                ? new GlassVeil(0.12, regular ? 0.55 : 0.25)
                : new GlassVeil(1, regular ? 0.5 : 0.2);
        }

        /// <summary>
        /// Regular glass frosts a tint, lifting each channel an eighth of the way toward white;
        /// clear glass shows it as given.
        /// </summary>
        public static Rgb TintFill(Rgb tint, GlassMaterial material)
        {
            if (material != GlassMaterial.Regular)
            {
                return tint;
            }

            return new Rgb(GlassMath.Mix(tint.R, 1, 0.125), GlassMath.Mix(tint.G, 1, 0.125),
                GlassMath.Mix(tint.B, 1, 0.125));
        }

        /// <summary>
        /// Opacity of the legibility backing: the legibility, clamped to 0..1, scaled by how much
        /// of the backdrop the material lets through. Clear needs more than regular, a dark backing
        /// a little more than a light one, and a tint, which already hides the backdrop, half as
        /// much. Legibility 0.6 on untinted regular light glass gives 0.21.
        /// </summary>
        public static double LegibilityOpacity(GlassMaterial material, bool dark, Rgb? tint, double legibility)
        {
            double strength = material == GlassMaterial.Regular ? 0.35 : 0.5;
            if (dark)
            {
                strength += 0.05;
            }

            if (tint.HasValue)
            {
                strength *= 0.5;
            }

            return GlassMath.Sat(legibility) * strength;
        }
    }

    /// <summary>
    /// The frosted fill: the backdrop averaged over the centre and four rings, ring i at
    /// i × Spacing, each with its weight. The weights sum to 1, and the fill reaches 4 × Spacing,
    /// which is why the lens pads itself by that much.
    /// </summary>
    public sealed class FrostFillKernel
    {
        private static readonly FrostFillKernel Light = new FrostFillKernel(new[] { 0.28, 0.24, 0.2, 0.16, 0.12 }, 3);
        private static readonly FrostFillKernel Dark = new FrostFillKernel(new[] { 0.32, 0.26, 0.2, 0.14, 0.08 }, 2.5);

        private FrostFillKernel(double[] weights, double spacing)
        {
            Weights = weights;
            Spacing = spacing;
        }

        /// <summary>The centre's weight first, then each ring's outward.</summary>
        public IReadOnlyList<double> Weights { get; }

        /// <summary>The distance between rings, in the shape's length unit.</summary>
        public double Spacing { get; }

        /// <summary>
        /// Dark glass keeps the fill tighter, so bright spots behind it spread less.
        /// </summary>
        public static FrostFillKernel For(bool dark) => dark ? Dark : Light;
    }
}
