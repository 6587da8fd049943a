/*
 * Sizes the response of an interactive glass surface: the pointer glow's radius, strength and
 * resting hover level, how far a press may drag the surface, and the rubber band that turns the
 * pointer's offset into that drag. The band follows small offsets at the given coefficient and
 * approaches, but never passes, the limit.
 */
using System;

namespace LiquidGlass
{
    /// <summary>
    /// A pointer glow: its radius in the shape's length unit, its peak alpha at full amount, and
    /// the amount a hovering pointer rests at. A press lights it to 1.
    /// </summary>
    public readonly struct GlassGlow
    {
        public GlassGlow(double radius, double alpha, double hover)
        {
            Radius = radius;
            Alpha = alpha;
            Hover = hover;
        }

        public double Radius { get; }
        public double Alpha { get; }
        public double Hover { get; }
    }

    public static class GlassInteractionModel
    {
        /// <summary>
        /// The radius is 0.6 of the longer side, kept within 24 to 160, so a 100 by 40 button
        /// glows over 60. Light on dark glass stands out sooner, so dark glass glows fainter.
        /// </summary>
        public static GlassGlow Glow(double width, double height, bool dark) =>
            new GlassGlow(GlassMath.Clamp(0.6 * Math.Max(width, height), 24, 160), dark ? 0.14 : 0.22, 0.45);

        /// <summary>
        /// A fifth of the longer side, kept within 4 to 24: a 100-wide surface drags 20 at most.
        /// </summary>
        public static double StretchLimit(double width, double height) =>
            GlassMath.Clamp(0.2 * Math.Max(width, height), 4, 24);

        /// <summary>
        /// limit × (1 − 1 / (1 + |offset| × coefficient / limit)), with the offset's sign. Its
        /// slope at 0 is the coefficient, and it tends to the limit without reaching it: with limit
        /// 20 and coefficient 0.55, an offset of 10 gives about 4.3 and one of 1000 about 19.3. A
        /// limit of 0 or less holds the surface still.
        /// </summary>
        public static double RubberBand(double offset, double limit, double coefficient)
        {
            if (!(limit > 0))
            {
                return 0;
            }

            double band = limit * (1 - 1 / (1 + Math.Abs(offset) * coefficient / limit));
            return offset < 0 ? -band : band;
        }
    }
}
