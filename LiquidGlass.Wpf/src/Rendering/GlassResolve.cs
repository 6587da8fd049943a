/*
 * Resolves each ambient surface setting from the scene's attached values, falling back to Windows'
 * settings where the scene gives none, and derives spring options and pixel rounding from them.
 * It also passes a value set on a control itself on to one of its template parts.
 * For example, CeilToPixels(10, 1.25) rounds 12.5 up to 13 and returns 10.4, and a length of
 * 8.0000000001 at scale 1.5 stays 8.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace LiquidGlass.Wpf.Rendering;

/// <summary>
/// The ambient settings a surface settles on when the scene reads none.
/// </summary>
/// <remarks>
/// <para>
/// Scene settings win; where a scene leaves one open, Windows' own setting decides. Disabled
/// system animations downgrade full motion to reduced, any other scene motion stands, and
/// increased contrast forces the regular material.
/// </para>
/// </remarks>
internal static class GlassResolve
{
    /// <summary>Whether a surface renders dark — the scene's reading, else Windows'.</summary>
    public static bool IsDark(DependencyObject element)
    {
        // Any appearance other than Dark or Light follows Windows' apps theme.
        return GlassScene.GetAppearance(element) switch
        {
            GlassAppearance.Dark => true,
            GlassAppearance.Light => false,
            _ => GlassSystemSettings.AppsUseDarkTheme,
        };
    }

    public static GlassMotion Motion(DependencyObject element)
    {
        GlassMotion motion = GlassScene.GetMotion(element);
        // Only Full is downgraded: with system animations off it becomes Reduced, while Reduced
        // and None pass through unchanged.
        return motion == GlassMotion.Full && !GlassSystemSettings.AnimationsEnabled
            ? GlassMotion.Reduced : motion;
    }

    public static bool ReduceTransparency(DependencyObject element)
    {
        // A scene value of null defers to Windows, where transparency switched off means reduced
        // transparency here.
        return GlassScene.GetReduceTransparency(element) ?? !GlassSystemSettings.TransparencyEnabled;
    }

    /// <summary>The material a surface draws with — the scene's, upgraded for contrast.</summary>
    public static GlassMaterial Material(DependencyObject element)
    {
        return Material(element, GlassScene.GetMaterial(element));
    }

    /// <summary>
    /// <paramref name="material"/>, replaced by the regular material when the scene asks for
    /// increased contrast.
    /// </summary>
    public static GlassMaterial Material(DependencyObject element, GlassMaterial material)
    {
        return GlassScene.GetIncreaseContrast(element) ? GlassMaterial.Regular : material;
    }

    /// <summary>
    /// Reduced and None both get the reduced spring.
    /// </summary>
    public static SpringOptions Spring(SpringOptions spring, GlassMotion motion) =>
        motion != GlassMotion.Full ? GlassSprings.Reduced(spring) : spring;

    /// <summary>
    /// Passes a value of <paramref name="property"/> that is set on <paramref name="from"/> itself
    /// on to <paramref name="to"/>. Default, inherited and default-style values count as unset and
    /// leave <paramref name="to"/> its own.
    /// </summary>
    public static void PassOwnValue(DependencyObject from, DependencyObject to, DependencyProperty property)
    {
        if (DependencyPropertyHelper.GetValueSource(from, property).BaseValueSource is BaseValueSource.Default or BaseValueSource.Inherited or BaseValueSource.DefaultStyle or BaseValueSource.DefaultStyleTrigger)
        {
            to.ClearValue(property);
        }
        else
        {
            to.SetValue(property, from.GetValue(property));
        }
    }

    /// <summary>The dpi scale of the monitor a visual is on, detached visuals read as 1.</summary>
    public static double Scale(Visual visual)
    {
        try
        {
            // The 0.001 floor keeps CeilToPixels from dividing by zero.
            return Math.Max(0.001, VisualTreeHelper.GetDpi(visual).DpiScaleX);
        }
        catch (InvalidOperationException)
        {
            return 1;
        }
    }

    /// <summary>
    /// Rounds a length up to that monitor's whole pixels, ignoring floating-point noise just past
    /// a pixel boundary.
    /// </summary>
    public static double CeilToPixels(double length, double scale) =>
        Math.Ceiling(length * scale - 1e-6) / scale;
}
