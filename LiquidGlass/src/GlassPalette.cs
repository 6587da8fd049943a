/*
 * Defines the colour values the optics and the platform layers pass around, Rgb and straight-alpha
 * Rgba with channels in 0..1, and the palette that picks text and plain fills for the glass. A
 * foreground is chosen by contrast: the luma of what the text sits on, weighted by GlassOptics'
 * Luma constants, is compared against both foregrounds and the one that stands further from it
 * wins. Menus read their tint through the legibility backing GlassFallback lays under them.
 */
using System;

namespace LiquidGlass
{
    /// <summary>An opaque colour with channels in 0..1.</summary>
    public readonly struct Rgb : IEquatable<Rgb>
    {
        public Rgb(double r, double g, double b)
        {
            R = r;
            G = g;
            B = b;
        }

        public double R { get; }
        public double G { get; }
        public double B { get; }

        public bool Equals(Rgb other) => R.Equals(other.R) && G.Equals(other.G) && B.Equals(other.B);

        public override bool Equals(object? obj) => obj is Rgb other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(R, G, B);

        public static bool operator ==(Rgb left, Rgb right) => left.Equals(right);

        public static bool operator !=(Rgb left, Rgb right) => !left.Equals(right);
    }

    /// <summary>A straight-alpha colour: the channels are not multiplied by A.</summary>
    public readonly struct Rgba : IEquatable<Rgba>
    {
        public Rgba(double r, double g, double b, double a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public double R { get; }
        public double G { get; }
        public double B { get; }
        public double A { get; }

        /// <summary>The colour without its alpha.</summary>
        public Rgb Rgb => new Rgb(R, G, B);

        public bool Equals(Rgba other) => Rgb == other.Rgb && A.Equals(other.A);

        public override bool Equals(object? obj) => obj is Rgba other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(R, G, B, A);

        public static bool operator ==(Rgba left, Rgba right) => left.Equals(right);

        public static bool operator !=(Rgba left, Rgba right) => !left.Equals(right);
    }

    /// <summary>
    /// Text, backing and plain-fill colours. Every foreground answer is exactly ForegroundLight or
    /// ForegroundDark, so callers can compare the result against them.
    /// </summary>
    public static class GlassPalette
    {
        /// <summary>Dark text for light glass; also the light-mode focus ring.</summary>
        public static Rgb ForegroundLight { get; } = new Rgb(0.11, 0.11, 0.118);

        /// <summary>Light text for dark glass.</summary>
        public static Rgb ForegroundDark { get; } = new Rgb(1, 1, 1);

        /// <summary>The foreground that reads on a tint drawn in the given material.</summary>
        public static Rgb ForegroundOnTint(Rgb tint, GlassMaterial material) =>
            ForegroundOn(GlassFallback.TintFill(tint, material));

        /// <summary>
        /// The foreground for a tinted menu, whose tint is seen through the legibility backing at
        /// the opacity GlassFallback gives it: a mid-grey tint under a dark backing takes light
        /// text where the bare tint would take dark.
        /// </summary>
        public static Rgb MenuForeground(Rgb tint, GlassMaterial material, bool dark, double legibility)
        {
            Rgb fill = GlassFallback.TintFill(tint, material);
            Rgb backing = LegibilityBacking(dark);
            double opacity = GlassFallback.LegibilityOpacity(material, dark, tint, legibility);
            return ForegroundOn(new Rgb(GlassMath.Mix(fill.R, backing.R, opacity),
                GlassMath.Mix(fill.G, backing.G, opacity), GlassMath.Mix(fill.B, backing.B, opacity)));
        }

        /// <summary>The colour laid under content to steady it: black on dark glass, white on light.</summary>
        public static Rgb LegibilityBacking(bool dark) => dark ? new Rgb(0, 0, 0) : new Rgb(1, 1, 1);

        /// <summary>The increased-contrast outline: half-strength white on dark, black on light.</summary>
        public static Rgba ContrastBorder(bool dark) => dark ? new Rgba(1, 1, 1, 0.5) : new Rgba(0, 0, 0, 0.45);

        /// <summary>The opaque fill that replaces glass when transparency is reduced.</summary>
        public static Rgba ReducedTransparency(bool dark) =>
            dark ? new Rgba(0.173, 0.173, 0.18, 1) : new Rgba(0.949, 0.949, 0.969, 1);

        /// <summary>
        /// Picks the foreground with the larger contrast ratio, (brighter + 0.05) / (darker + 0.05)
        /// on luma, against the background. White scores 1.05 / (L + 0.05) and the dark text (L +
        /// 0.05) / 0.16, so a background with luma above about 0.36 takes dark text.
        /// </summary>
        private static Rgb ForegroundOn(Rgb background)
        {
            double luma = Luma(background);
            double light = Contrast(luma, Luma(ForegroundLight));
            double dark = Contrast(luma, Luma(ForegroundDark));
            return light >= dark ? ForegroundLight : ForegroundDark;
        }

        private static double Luma(Rgb c) =>
            GlassOptics.LumaRed * c.R + GlassOptics.LumaGreen * c.G + GlassOptics.LumaBlue * c.B;

        private static double Contrast(double a, double b) => (Math.Max(a, b) + 0.05) / (Math.Min(a, b) + 0.05);
    }
}
