/*
 * The ramp of a progressive blur: six levels, each blurred twice as strongly as the one before it
 * up to the full blur at level 6, and each faded in over its own sixth of the band. Offsets run
 * from 0 at the side opposite the edge to 1 at the edge, so the veil is nothing at the far side
 * and the strongest level stands alone at the edge.
 */
using System;

namespace LiquidGlass.Core.Effects
{
    public static class GlassProgressive
    {
        /// <summary>
        /// blur × 2^(level − 6): with blur 32, levels 1 to 6 blur 1, 2, 4, 8, 16 and 32.
        /// </summary>
        public static double LevelBlur(int level, double blur) => blur * Math.Pow(2, level - 6);

        /// <summary>
        /// Level n smooth-steps from 0 at offset (n − 1) / 6 to 1 at n / 6 and stays at 1 toward
        /// the edge, so each stronger level covers the last one as the band nears the edge.
        /// </summary>
        public static double LayerOpacity(int level, double offset) =>
            GlassMath.SmoothStep((level - 1) / 6d, level / 6d, offset);
    }
}
