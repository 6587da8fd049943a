/*
 * Wraps the lens pixel shader as a WPF effect with one bilinear sampler input and eight float4
 * constants. Each constant is a Point4D dependency property whose change callback copies it into
 * its shader register. The constructor pushes every property once, the setters write only values
 * that differ, and Release detaches the shader while leaving the property values in place.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;

namespace LiquidGlass.Wpf.Rendering;

/// <summary>
/// The lens's distortion shader, bound through a <see cref="VisualBrush"/> over a re-render of the
/// surface's backdrop.
/// </summary>
/// <remarks>
/// Each constant is one <c>float4</c> shader register, c0 to c6 and c8; register c7 receives the
/// input's ddx/ddy texture-coordinate pitch.
/// </remarks>
internal sealed class GlassShaderEffect : ShaderEffect
{
    /// <summary>
    /// Sampler register 0 receives Input. Bilinear sampling interpolates between backdrop pixels
    /// when the shader reads between them.
    /// </summary>
    public static readonly DependencyProperty InputProperty =
        RegisterPixelShaderSamplerProperty(nameof(Input), typeof(GlassShaderEffect), 0,
                                           SamplingMode.Bilinear);

    /// <summary>
    /// Each constant goes to the register in its second argument. Register 7 is skipped because the
    /// constructor gives it to the ddx/ddy pitch, so LegibilityOptics lands in c8.
    /// </summary>
    public static readonly DependencyProperty LensGeometryProperty = Constant(nameof(LensGeometry), 0);
    public static readonly DependencyProperty ShapeOpticsProperty = Constant(nameof(ShapeOptics), 1);
    public static readonly DependencyProperty MaterialOpticsProperty = Constant(nameof(MaterialOptics), 2);
    public static readonly DependencyProperty TintOpticsProperty = Constant(nameof(TintOptics), 3);
    public static readonly DependencyProperty GlowOpticsProperty = Constant(nameof(GlowOptics), 4);
    public static readonly DependencyProperty FillWeightsProperty = Constant(nameof(FillWeights), 5);
    public static readonly DependencyProperty FillOpticsProperty = Constant(nameof(FillOptics), 6);
    public static readonly DependencyProperty LegibilityOpticsProperty = Constant(nameof(LegibilityOptics), 8);

    /// <summary>
    /// Creates the effect over <paramref name="shader"/> and pushes every constant's current value.
    /// </summary>
    public GlassShaderEffect(PixelShader shader)
    {
        PixelShader = shader;
        // The pitch register is fixed at 7, clear of the constants in c0 to c6 and c8.
        DdxUvDdyUvRegisterIndex = 7;
        // Property callbacks run only on changes, so each register is pushed once here and holds
        // its default from the start.
        UpdateShaderValue(InputProperty);
        UpdateShaderValue(LensGeometryProperty);
        UpdateShaderValue(ShapeOpticsProperty);
        UpdateShaderValue(MaterialOpticsProperty);
        UpdateShaderValue(TintOpticsProperty);
        UpdateShaderValue(GlowOpticsProperty);
        UpdateShaderValue(FillWeightsProperty);
        UpdateShaderValue(FillOpticsProperty);
        UpdateShaderValue(LegibilityOpticsProperty);
    }

    public Brush Input
    {
        get => (Brush)GetValue(InputProperty);
        set => SetValue(InputProperty, value);
    }

    /// <summary>Shader register <c>c0</c>.</summary>
    public Point4D LensGeometry
    {
        get => (Point4D)GetValue(LensGeometryProperty);
        // Like every constant setter, this goes through SetIfChanged, so an equal vector leaves
        // the property untouched.
        set => SetIfChanged(LensGeometryProperty, value);
    }

    /// <summary>Shader register <c>c1</c>.</summary>
    public Point4D ShapeOptics
    {
        get => (Point4D)GetValue(ShapeOpticsProperty);
        set => SetIfChanged(ShapeOpticsProperty, value);
    }

    /// <summary>Shader register <c>c2</c>.</summary>
    public Point4D MaterialOptics
    {
        get => (Point4D)GetValue(MaterialOpticsProperty);
        set => SetIfChanged(MaterialOpticsProperty, value);
    }

    /// <summary>Shader register <c>c3</c>.</summary>
    public Point4D TintOptics
    {
        get => (Point4D)GetValue(TintOpticsProperty);
        set => SetIfChanged(TintOpticsProperty, value);
    }

    /// <summary>Shader register <c>c4</c>.</summary>
    public Point4D GlowOptics
    {
        get => (Point4D)GetValue(GlowOpticsProperty);
        set => SetIfChanged(GlowOpticsProperty, value);
    }

    /// <summary>Shader register <c>c5</c>.</summary>
    public Point4D FillWeights
    {
        get => (Point4D)GetValue(FillWeightsProperty);
        set => SetIfChanged(FillWeightsProperty, value);
    }

    /// <summary>Shader register <c>c6</c>.</summary>
    public Point4D FillOptics
    {
        get => (Point4D)GetValue(FillOpticsProperty);
        set => SetIfChanged(FillOpticsProperty, value);
    }

    /// <summary>Shader register <c>c8</c>.</summary>
    public Point4D LegibilityOptics
    {
        get => (Point4D)GetValue(LegibilityOpticsProperty);
        set => SetIfChanged(LegibilityOpticsProperty, value);
    }

    /// <summary>
    /// Detaches the effect from its pixel shader.
    /// </summary>
    public void Release() => PixelShader = null;

    /// <summary>
    /// Freezable cloning creates the new instance here, over the same PixelShader.
    /// </summary>
    protected override Freezable CreateInstanceCore() => new GlassShaderEffect(PixelShader);

    /// <summary>
    /// Registers a <c>float4</c> constant bound to shader register <paramref name="register"/>.
    /// </summary>
    static DependencyProperty Constant(string name, int register) =>
        DependencyProperty.Register(
            name, typeof(Point4D), typeof(GlassShaderEffect),
            new UIPropertyMetadata(new Point4D(), PixelShaderConstantCallback(register)));

    /// <summary>Writes only a changed value.</summary>
    void SetIfChanged(DependencyProperty property, Point4D value)
    {
        // Point4D.Equals compares all four components, so only a real change calls SetValue and
        // triggers the register callback.
        if (!((Point4D)GetValue(property)).Equals(value)) SetValue(property, value);
    }
}
