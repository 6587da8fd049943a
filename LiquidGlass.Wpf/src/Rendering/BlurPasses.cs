/*
 * Splits a Gaussian blur into equal passes, each with a device radius of at most MaxDeviceRadius,
 * since the variances of chained blurs add up. For example, sigma 50 at scale 1 wants a radius of
 * 150, which needs 3 passes of 87.5. RenderedSigma then reports sqrt(3·29²) ≈ 50.2.
 */
namespace LiquidGlass.Wpf.Rendering;

internal static class BlurPasses
{
    public const int MaxDeviceRadius = 100;

    public static double[] Radii(double sigma, double scale)
    {
        // Negating the comparisons also rejects NaN.
        if (!(sigma > 0) || !(scale > 0) || double.IsInfinity(sigma) || double.IsInfinity(scale)) return [];
        double wanted = 3 * sigma * scale;
        // The small epsilon keeps a radius of exactly 100 at one pass.
        int count = Math.Max(1, (int)Math.Ceiling(wanted * wanted / (MaxDeviceRadius * MaxDeviceRadius) - 1e-9));
        double uniform = Math.Round(wanted / Math.Sqrt(count));
        if (uniform < 1) return [];
        // The extra half survives the Floor in RenderedSigma and gives back the whole-pixel
        // radius.
        double radius = (uniform + .5) / scale;
        double[] passes = new double[count];
        Array.Fill(passes, radius);
        return passes;
    }

    public static double RenderedSigma(IEnumerable<double> radii, double scale)
    {
        double variance = 0;
        foreach (double radius in radii)
        {
            double device = Math.Min(MaxDeviceRadius, Math.Floor(radius * scale));
            double sigma = device / 3;
            variance += sigma * sigma;
        }
        return Math.Sqrt(variance) / scale;
    }

    // Exact full-gather footprint of this shader, so clipped effects cover every contributing pixel.
    public static double Reach(IEnumerable<double> radii)
    {
        double total = 0;
        foreach (double radius in radii) total += radius;
        return total;
    }
}
