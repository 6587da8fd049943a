/*
 * Rasterizes the whole rim overlay of a rounded rectangle into one padded BGRA byte array at a
 * given scale. Render takes the corner parameters once from GlassShape.Parameters. For each pixel
 * center it converts to shape-centered coordinates, asks GlassShape.Field for distance and normal,
 * and passes them to GlassRimLight.Overlay. Pixels deeper than the overlay can reach stay zero,
 * and whole interior runs of a row are skipped. RimImage carries the result with its size, padding
 * and pixel size, so a caller can place and reuse it.
 */
using System;

namespace LiquidGlass
{
    /// <summary>
    /// An oversampled premultiplied BGRA overlay of the complete layered rim: highlight reflection,
    /// inner shadow, right edge, then left edge. Callers can draw one cached bitmap instead of
    /// several primitives each frame.
    /// </summary>
    public sealed class RimImage
    {
        internal RimImage(int pixelWidth, int pixelHeight, int padding, double pixel, byte[] pixels)
        {
            PixelWidth = pixelWidth;
            PixelHeight = pixelHeight;
            Padding = padding;
            Pixel = pixel;
            Pixels = pixels;
        }

        public int PixelWidth { get; }
        public int PixelHeight { get; }
        public int Padding { get; }
        public double Pixel { get; }
        /// <summary>
        /// Four bytes per pixel with no row padding.
        /// </summary>
        public int Stride => PixelWidth * 4;

        /// <summary>white-or-tint B,G,R,A rows from top to bottom.</summary>
        public byte[] Pixels { get; }
    }

    /// <summary>
    /// Pure optical rasterization of the rim overlay. Point coordinates index into the shape, while the returned
    /// pixels are at the given scale. The image is padded on every side by the blur distance.
    /// </summary>
    public static class GlassRimRaster
    {
        /// <summary>
        /// The depth at which GlassRimLight's rim glow fades out.
        /// </summary>
        private const double InnerReach = 4.5;

        /// <summary>
        /// Clamps, then rounds: 0.5 becomes 128.
        /// </summary>
        private static byte ToByte(double v) => (byte)Math.Round(GlassMath.Sat(v) * 255d);

        public static RimImage Render(double width, double height, GlassRadius radius,
            bool dark, double scale, Rgb? tint = null)
        {
            // Written with a negated comparison so that NaN is rejected too.
            if (!(scale > 0) || double.IsInfinity(scale))
            {
                throw new ArgumentOutOfRangeException(nameof(scale), scale, "Scale must be positive and finite.");
            }

            width = Math.Max(0, width);
            height = Math.Max(0, height);
            double pixel = 1 / scale;
            // Padding in pixels on each side. At scale 2 it is 4, so a 100 by 40 shape becomes 208
            // by 88 pixels.
            int padding = (int)Math.Ceiling(1.5 * scale) + 1;
            int pixelWidth = (int)Math.Ceiling(width * scale) + 2 * padding;
            int pixelHeight = (int)Math.Ceiling(height * scale) + 2 * padding;
            // Zero-filled, so every skipped pixel stays fully transparent.
            byte[] pixels = new byte[pixelWidth * pixelHeight * 4];

            var parameters = GlassShape.Parameters(width, height, radius);
            double hw = width / 2, hh = height / 2;
            // Two pixels of margin past InnerReach cover the antialiased width of the overlay
            // bands.
            double reach = InnerReach + 2 * pixel;

            for (int row = 0; row < pixelHeight; row++)
            {
                // Pixel-center row position in points, with the origin at the shape's center. At
                // scale 2 and height 40, the first unpadded row sits at -19.75.
                double y = (row - padding + 0.5) * pixel - hh;
                // Marks rows that clear both the corner regions and reach from the top and bottom
                // edges. Including Extent keeps a corner's curved field from ever being skipped.
                bool interiorBand = Math.Abs(y) < hh - Math.Max(parameters.Extent, reach);
                for (int column = 0; column < pixelWidth; column++)
                {
                    double x = (column - padding + 0.5) * pixel - hw;
                    if (interiorBand && Math.Abs(x) < hw - reach)
                    {
                        // first is the first column whose center has |x| >= hw - reach, and the
                        // loop's increment lands on it. For width 100 at scale 2 with reach 5.5,
                        // first is 193, whose center is 44.75 against a bound of 44.5. Every
                        // skipped column would fail the depth test below anyway.
                        int first = (int)Math.Ceiling((width - reach) * scale + padding - 0.5);
                        column = Math.Max(column, first - 1);
                        continue;
                    }

                    ShapeSample s = GlassShape.Field(x, y, width, height, parameters);
                    // Too deep inside for any overlay term to contribute.
                    if (s.Distance < -reach)
                    {
                        continue;
                    }

                    Rgba c = GlassRimLight.Overlay(s.Distance, s.NormalX, s.NormalY, dark, pixel, tint);
                    if (c.A <= 0)
                    {
                        continue;
                    }

                    // Rows run top to bottom, and bytes are written in B, G, R, A order.
                    int offset = (row * pixelWidth + column) * 4;
                    pixels[offset] = ToByte(c.B);
                    pixels[offset + 1] = ToByte(c.G);
                    pixels[offset + 2] = ToByte(c.R);
                    pixels[offset + 3] = ToByte(c.A);
                }
            }

            return new RimImage(pixelWidth, pixelHeight, padding, pixel, pixels);
        }
    }
}
