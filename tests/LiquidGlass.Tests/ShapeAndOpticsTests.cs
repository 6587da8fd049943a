// The core's jobs: radii from text and numbers, the rounded shape, the flat refraction and the rim
// raster drawn from them.
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Xunit;

namespace LiquidGlass.Tests
{
    public class ShapeAndOpticsTests
    {
        [Fact]
        public void RadiusParsesFormatsAndConverts()
        {
            Assert.Equal(GlassRadius.Capsule, GlassRadius.Parse(" Capsule "));
            Assert.Equal(10d, GlassRadius.Parse("1e1").Value);
            Assert.Equal(GlassRadius.FromValue(2.5), GlassRadius.Parse(GlassRadius.FromValue(2.5).ToString()));
            Assert.False(GlassRadius.TryParse("-2", out _));
            Assert.Throws<FormatException>(() => GlassRadius.Parse("NaN"));
            Assert.Throws<ArgumentOutOfRangeException>(() => { GlassRadius r = -1d; });

            TypeConverter converter = TypeDescriptor.GetConverter(typeof(GlassRadius));
            var german = CultureInfo.GetCultureInfo("de-DE");
            Assert.Equal(GlassRadius.FromValue(1.5), converter.ConvertFrom(null, german, "1.5"));
            Assert.Equal(GlassRadius.FromValue(3), converter.ConvertFrom(3));
            Assert.Equal("circle", converter.ConvertTo(GlassRadius.Circle, typeof(string)));
            // The keywords and a fixed zero share Value 0 but stay apart.
            Assert.NotEqual(GlassRadius.FromValue(0), GlassRadius.Capsule);
        }

        [Fact]
        public void ShapeParametersFieldAndOutline()
        {
            ShapeParameters capsule = GlassShape.Parameters(100, 40, GlassRadius.Capsule);
            Assert.Equal(new ShapeParameters(20, 2), capsule);
            ShapeParameters fixedTen = GlassShape.Parameters(100, 40, 10d);
            Assert.Equal(15.28, fixedTen.Extent, 10);
            Assert.InRange(fixedTen.Exponent, 3.2, 3.26);

            // Negative inside, zero on the edge, positive outside, with an outward unit normal.
            ShapeSample centre = GlassShape.Field(0, 0, 100, 40, capsule);
            Assert.Equal(-20, centre.Distance, 10);
            ShapeSample right = GlassShape.Field(55, 0, 100, 40, capsule);
            Assert.Equal(5, right.Distance, 10);
            Assert.Equal((1d, 0d), (right.NormalX, right.NormalY));
            // A capsule end is a true semicircle, so the corner field is exact.
            double d = 10 / Math.Sqrt(2);
            ShapeSample corner = GlassShape.Field(30 + d, d, 100, 40, capsule);
            Assert.Equal(-10, corner.Distance, 10);
            Assert.Equal(Math.Sqrt(0.5), corner.NormalX, 10);

            var outline = GlassShape.Outline(100, 40, GlassRadius.Capsule);
            Assert.Equal(100, outline.Count);
            Assert.Equal((80d, 0d), (Math.Round(outline[0].X, 10), Math.Round(outline[0].Y, 10)));
            // Every point lies on the outline the field describes.
            Assert.All(outline, p => Assert.Equal(0, GlassShape.Field(p.X - 50, p.Y - 20, 100, 40, capsule).Distance, 9));
            Assert.Throws<ArgumentOutOfRangeException>(() => GlassShape.Outline(100, 40, 10d, 0));
        }

        [Fact]
        public void RefractionDefaultProfileAndOffset()
        {
            Assert.Equal(60, GlassRefraction.Default(400, 200));
            Assert.Equal(30, GlassRefraction.Default(400, 40));
            Assert.Equal(1, GlassRefraction.EdgeProfile(0));
            Assert.Equal(1 - Math.Sqrt(0.75), GlassRefraction.EdgeProfile(-10), 10);
            Assert.Equal(0, GlassRefraction.EdgeProfile(-25));

            // The normal points out, so the sample is taken further in.
            GlassVector edge = GlassRefraction.Offset(0, 1, 0, 40);
            Assert.Equal((-40d, 0d), (edge.X, edge.Y));
            GlassVector deep = GlassRefraction.Offset(-30, 0, -1);
            Assert.Equal((0d, 0d), (deep.X, Math.Abs(deep.Y)));
            Assert.Equal(0.5, GlassRefraction.Coverage(0, 1));
        }

        [Fact]
        public void RimRasterIsPaddedLitAtTheRimAndEmptyInside()
        {
            RimImage image = GlassRimRaster.Render(100, 40, GlassRadius.Capsule, dark: false, scale: 2);
            Assert.Equal((208, 88, 4), (image.PixelWidth, image.PixelHeight, image.Padding));
            Assert.Equal(image.PixelWidth * image.PixelHeight * 4, image.Pixels.Length);

            byte Alpha(int column, int row) => image.Pixels[(row * image.PixelWidth + column) * 4 + 3];
            // The top edge's highlight, the empty middle and the clear padding corner.
            Assert.Contains(Enumerable.Range(4, 3), row => Alpha(104, row) > 100);
            Assert.Equal(0, Alpha(104, 44));
            Assert.Equal(0, Alpha(0, 0));

            Assert.Throws<ArgumentOutOfRangeException>(() => GlassRimRaster.Render(10, 10, 2d, false, 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => GlassRimRaster.Render(10, 10, 2d, false, double.NaN));
        }
    }
}
