// The fallback material and the foreground rules the controls' text rests on.
using System.Linq;
using Xunit;

namespace LiquidGlass.Tests
{
    public class PaletteTests
    {
        [Fact]
        public void TintsTakeTheForegroundThatReadsOnThem()
        {
            var yellow = new Rgb(1, 0.9, 0.2);
            var navy = new Rgb(0.05, 0.1, 0.35);
            Assert.Equal(GlassPalette.ForegroundLight, GlassPalette.ForegroundOnTint(yellow, GlassMaterial.Clear));
            // Regular lifts navy an eighth toward white, to about (0.17, 0.21, 0.43), which is
            // still dark enough for light text.
            Assert.Equal(GlassPalette.ForegroundDark, GlassPalette.ForegroundOnTint(navy, GlassMaterial.Regular));

            // A mid grey takes dark text bare, and light text once a dark backing is laid over it.
            var grey = new Rgb(0.42, 0.42, 0.42);
            Assert.Equal(GlassPalette.ForegroundLight, GlassPalette.ForegroundOnTint(grey, GlassMaterial.Clear));
            // On clear dark glass with a tint, the backing opacity is 0.275 × the clamped
            // legibility, mixing the grey that far toward black.
            Assert.Equal(GlassPalette.ForegroundDark, GlassPalette.MenuForeground(grey, GlassMaterial.Clear, dark: true, GlassOptics.MenuLegibility));
            // On light glass the backing is white at 0.25 × legibility, pushing the grey lighter,
            // so dark text stays.
            Assert.Equal(GlassPalette.ForegroundLight, GlassPalette.MenuForeground(grey, GlassMaterial.Clear, dark: false, GlassOptics.MenuLegibility));
        }

        [Fact]
        public void FallbackMaterialFollowsMaterialAppearanceAndLegibility()
        {
            Assert.True(GlassFallback.Veil(GlassMaterial.Regular, false).Opacity > GlassFallback.Veil(GlassMaterial.Clear, false).Opacity);
            Assert.True(GlassFallback.Veil(GlassMaterial.Regular, true).Gray < GlassFallback.Veil(GlassMaterial.Regular, false).Gray);

            var red = new Rgb(1, 0, 0);
            Assert.Equal(red, GlassFallback.TintFill(red, GlassMaterial.Clear));
            // Mix(0, 1, 0.125) is exactly 0.125 and Mix(1, 1, 0.125) exactly 1, so exact equality
            // holds.
            Assert.Equal(new Rgb(1, 0.125, 0.125), GlassFallback.TintFill(red, GlassMaterial.Regular));

            Assert.Equal(0, GlassFallback.LegibilityOpacity(GlassMaterial.Regular, false, null, 0));
            Assert.Equal(0.21, GlassFallback.LegibilityOpacity(GlassMaterial.Regular, false, null, 0.6), 10);
            // Legibility 5 clamps to 1, leaving the bare 0.35 strength.
            Assert.Equal(0.35, GlassFallback.LegibilityOpacity(GlassMaterial.Regular, false, null, 5), 10);
            // A tint halves the strength: 0.175 against 0.35.
            Assert.True(GlassFallback.LegibilityOpacity(GlassMaterial.Regular, false, red, 1) < GlassFallback.LegibilityOpacity(GlassMaterial.Regular, false, null, 1));
        }

        [Fact]
        public void FrostKernelWeighsFiveRingsToOne()
        {
            foreach (bool dark in new[] { false, true })
            {
                FrostFillKernel kernel = FrostFillKernel.For(dark);
                Assert.Equal(5, kernel.Weights.Count);
                // Light's weights 0.28 + 0.24 + 0.2 + 0.16 + 0.12 and dark's 0.32 + 0.26 + 0.2 +
                // 0.14 + 0.08 each sum to 1, checked to 12 places to allow for floating-point
                // rounding.
                Assert.Equal(1, kernel.Weights.Sum(), 12);
                Assert.True(kernel.Spacing > 0);
            }
        }
    }
}
