/*
 * Draws the non-shader look of a GlassLens as a layer that takes no hit tests or focus. It paints
 * a high-contrast system fill and border, or a fallback veil or opaque fill with legibility
 * backing, optional contrast border, rim light bitmap and pointer glow, plus a focus ring in any
 * mode. Refresh recomputes the outline and, only in Fallback and Opaque, rebuilds the rim raster
 * when its RimKey changes; OnRender reads those cached fields. Refresh must therefore run after
 * the lens's shape, mode or tint changes.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LiquidGlass.Wpf.Rendering;

/// <summary>
/// Draws a lens's fallback, opaque and high-contrast materials — the fill, the
/// legibility backing, the rim light image, the pointer glow and the contrast
/// border — and the focus ring in every mode.
/// </summary>
internal sealed class LensOverlay : FrameworkElement
{
    /// <summary>
    /// The cached rim; null outside Fallback and Opaque and before the first Refresh.
    /// </summary>
    internal BitmapSource? RimBitmap => _rim;

    readonly GlassLens _lens;

    RimKey _rimKey;
    BitmapSource? _rim;
    RimImage? _rimImage;
    /// <summary>
    /// Starts empty, so drawing before the first Refresh fills nothing.
    /// </summary>
    Geometry _outline = Geometry.Empty;

    public LensOverlay(GlassLens lens)
    {
        _lens = lens;
        IsHitTestVisible = false;
        Focusable = false;
    }

    /// <summary>Rebuilds what the current state needs. Cheap when unchanged.</summary>
    public void Refresh()
    {
        var shape = _lens.ShapeBounds;
        // Rebuilt on every call, unlike the rim, because OnRender draws every fill through it.
        _outline = GlassGeometry.Create(shape, _lens.Radius);

        var mode = _lens.Mode;
        if ((mode == GlassLensMode.Fallback || mode == GlassLensMode.Opaque)
            && shape.Width > 0 && shape.Height > 0)
        {
            var scale = GlassResolve.Scale(_lens);

            // Keyed on everything the raster depends on, so a size or tint change
            // redraws but a repeated Refresh costs nothing.
            var key = new RimKey(shape.Size, _lens.Radius, _lens.IsDark, scale, _lens.EffectiveTint);
            // Example: a lens resized from 100x40 to 120x40 yields a new key and a new raster,
            // while a Refresh with nothing changed reuses the frozen bitmap.
            if (_rim is null || !key.Equals(_rimKey))
            {
                _rimKey = key;

                Rgb? rimTint = _lens.EffectiveTint is { } tint ? GlassBrushes.ToRgb(tint) : null;
                _rimImage = GlassRimRaster.Render(shape.Width, shape.Height, _lens.Radius, _lens.IsDark, scale, rimTint);
                // A DPI of 96 × scale makes one raster pixel one device pixel; at scale 1.5 the
                // bitmap is tagged 144 DPI. Pbgra32 means the raster supplies premultiplied BGRA
                // pixels at the given stride.
                var rim = BitmapSource.Create(
                    _rimImage.PixelWidth, _rimImage.PixelHeight, 96 * scale, 96 * scale,
                    PixelFormats.Pbgra32, null, _rimImage.Pixels, _rimImage.Stride);
                // Frozen so the cached bitmap is drawn repeatedly without change tracking.
                rim.Freeze();
                _rim = rim;
            }
        }
        else
        {
            // Other modes and empty shapes drop the raster, so DrawLight skips the rim.
            _rim = null;
            _rimImage = null;
        }
        // Invalidated unconditionally because the outline may have changed even when the rim did
        // not.
        InvalidateVisual();
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        // Scale is part of the rim key, so a DPI change forces a new raster at the new pixel
        // density.
        Refresh();
    }

    protected override void OnRender(DrawingContext dc)
    {
        var shape = _lens.ShapeBounds;
        // An empty shape draws nothing, not even the focus ring.
        if (shape.Width <= 0 || shape.Height <= 0)
        {
            return;
        }

        var dark = _lens.IsDark;

        switch (_lens.Mode)
        {
            case GlassLensMode.HighContrast:
            {
                var fill = SystemColors.ControlBrush;
                var stroke = new Pen(SystemColors.ControlTextBrush, 1d);
                dc.DrawGeometry(fill, null, _outline);
                // A 1-unit pen is centered on its path, so insetting the path by half a unit keeps
                // the border inside the filled outline.
                dc.DrawGeometry(null, stroke, GlassGeometry.Inflate(shape, _lens.Radius, -0.5));
                break;
            }

            // Fill, then backing, then light, each later layer painting over the ones before it.
            case GlassLensMode.Fallback:
                dc.DrawGeometry(FallbackFill(dark), null, _outline);
                DrawBacking(dc, dark);
                DrawLight(dc, shape, dark);
                break;

            case GlassLensMode.Opaque:
                dc.DrawGeometry(OpaqueFill(dark), null, _outline);
                DrawBacking(dc, dark);
                DrawLight(dc, shape, dark);
                break;
        }

        // Shader mode arrives here having drawn nothing, so this layer adds only the ring.
        if (_lens.IsFocusRingVisible)
        {
            Color accent = _lens.Mode == GlassLensMode.HighContrast
                ? SystemColors.HighlightColor
                : dark
                    ? Colors.White
                    : GlassBrushes.ToColor(GlassPalette.ForegroundLight, 1d);
            var ring = new Pen(new SolidColorBrush(accent), 2d);
            // Inflating by 2 with a 2-unit pen puts the ring wholly outside the shape, from 1 to 3
            // units beyond its edge.
            dc.DrawGeometry(null, ring, GlassGeometry.Inflate(shape, _lens.Radius, 2d));
        }
    }

    void DrawBacking(DrawingContext dc, bool dark)
    {
        // A Legibility of zero or less skips the backing entirely.
        if (_lens.Legibility <= 0)
        {
            return;
        }

        var alpha = BackingOpacity(_lens.Material, dark, _lens.Legibility, _lens.EffectiveTint);
        var backing = new SolidColorBrush(GlassBrushes.ToColor(GlassPalette.LegibilityBacking(dark), alpha));
        dc.DrawGeometry(backing, null, _outline);
    }

    void DrawLight(DrawingContext dc, Rect shape, bool dark)
    {
        // The contrast border is drawn first, so the rim image and the glow land on top of it.
        if (_lens.IncreaseContrast)
        {
            var border = GlassPalette.ContrastBorder(dark);
            var pen = new Pen(new SolidColorBrush(GlassBrushes.ToColor(border)), 1d);
            dc.DrawGeometry(null, pen, GlassGeometry.Inflate(shape, _lens.Radius, -0.5));
        }

        if (_rim is not null && _rimImage is not null)
        {
            var pixel = _rimImage.Pixel;
            // The raster is larger than the shape by its padding. The image therefore starts
            // Padding × Pixel up and left of the shape and spans PixelWidth × Pixel by PixelHeight
            // × Pixel.
            dc.DrawImage(
                _rim,
                new Rect(
                    shape.X - _rimImage.Padding * pixel,
                    shape.Y - _rimImage.Padding * pixel,
                    _rimImage.PixelWidth * pixel,
                    _rimImage.PixelHeight * pixel));
        }

        // The pointer glow.
        if (_lens.GlowAmount > 0.001)
        {
            var glow = GlassInteractionModel.Glow(shape.Width, shape.Height, dark);
            // Example: a glow.Alpha of 0.2 with a saturated amount of 0.5 gives 0.1, and the
            // centre stop's alpha byte is Math.Round(25.5) = 26.
            var alpha = glow.Alpha * GlassMath.Sat(_lens.GlowAmount);
            // Absolute mapping puts GlowCenter and the radius in this element's coordinates, and
            // painting through _outline clips the glow to the shape.
            var brush = new RadialGradientBrush
            {
                MappingMode = BrushMappingMode.Absolute,
                Center = _lens.GlowCenter,
                GradientOrigin = _lens.GlowCenter,
                RadiusX = glow.Radius,
                RadiusY = glow.Radius,
            };
            // White at the glow's alpha in the center, fading to transparent.
            brush.GradientStops.Add(new GradientStop(
                Color.FromArgb((byte)Math.Round(alpha * 255), 255, 255, 255), 0d));
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 255, 255), 1d));
            dc.DrawGeometry(brush, null, _outline);
        }
    }

    /// <summary>
    /// Alpha of the legibility backing, from the material, the appearance, the
    /// tint and <see cref="GlassLens.Legibility"/>.
    /// </summary>
    internal static double BackingOpacity(GlassMaterial material, bool dark, double legibility, Color? tint) =>
        GlassFallback.LegibilityOpacity(material, dark, tint is { } t ? GlassBrushes.ToRgb(t) : null, legibility);

    /// <summary>
    /// A tint, when supplied, replaces the neutral veil.
    /// </summary>
    Brush FallbackFill(bool dark)
    {
        if (_lens.EffectiveTint is { } tint)
        {
            return TintFill(tint);
        }

        // The neutral veil is a gray at an opacity that depends on the material and appearance.
        GlassVeil veil = GlassFallback.Veil(_lens.Material, dark);
        return new SolidColorBrush(GlassBrushes.ToColor(
            new Rgb(veil.Gray, veil.Gray, veil.Gray), veil.Opacity));
    }

    Brush OpaqueFill(bool dark)
    {
        if (_lens.EffectiveTint is { } tint)
        {
            return TintFill(tint);
        }

        // Nested opaque lenses use fixed near-opaque colors instead of the palette's
        // reduced-transparency color, though a tint still takes precedence over both.
        if (_lens.IsNested)
        {
            return new SolidColorBrush(dark
                ? Color.FromArgb(0xF0, 0x3A, 0x3A, 0x3C)
                : Color.FromArgb(0xF0, 0xFF, 0xFF, 0xFF));
        }

        return new SolidColorBrush(GlassBrushes.ToColor(GlassPalette.ReducedTransparency(dark)));
    }

    /// <summary>
    /// Tinted fills are always drawn at 0.9 opacity over the material-adjusted tint.
    /// </summary>
    Brush TintFill(Color tint) =>
        new SolidColorBrush(GlassBrushes.ToColor(GlassFallback.TintFill(GlassBrushes.ToRgb(tint), _lens.Material), 0.9));

    readonly struct RimKey : IEquatable<RimKey>
    {
        readonly Size _size;
        readonly GlassRadius _radius;
        readonly bool _dark;
        readonly double _scale;
        readonly Color? _tint;

        public RimKey(Size size, GlassRadius radius, bool dark, double scale, Color? tint)
        {
            _size = size;
            _radius = radius;
            _dark = dark;
            _scale = scale;
            _tint = tint;
        }

        /// <summary>
        /// Any differing field, including a tint going from null to a color, means the raster must
        /// be redrawn.
        /// </summary>
        public bool Equals(RimKey other) =>
            _size == other._size && _radius == other._radius && _dark == other._dark
            && _scale.Equals(other._scale) && _tint.Equals(other._tint);

        public override bool Equals(object? obj) => obj is RimKey other && Equals(other);
    }
}
