// The lens pass: refracts the backdrop copies in Input through the rounded shape, frosts them with
// the fill kernel when the material is frosted, tints them, lays the legibility backing, and adds
// the pointer glow and the rim light. The result is premultiplied and its alpha is the shape's
// coverage, so everything outside the shape stays clear. Compiled as ps_3_0 with entry point main.
#include "LiquidGlass.hlsli"

// The backdrop copies over the lens rect, which is the shape plus a margin on every side.
sampler2D Input : register(s0);

// Lens rect width and height, margin included; shape width and height.
float4 LensGeometry : register(c0);
// Corner extent, exponent, refraction.
float4 ShapeOptics : register(c1);
// Frosted, dark, nested and increase-contrast flags, each 0 or 1; nested is not read here.
float4 MaterialOptics : register(c2);
// Tint rgb and whether there is a tint.
float4 TintOptics : register(c3);
// Glow centre relative to the shape's centre, radius, amount.
float4 GlowOptics : register(c4);
// FrostFillKernel's first four weights; the fifth and the ring spacing follow in FillOptics.
float4 FillWeights : register(c5);
float4 FillOptics : register(c6);
// ddx(uv) in xy and ddy(uv) in zw, filled by WPF.
float4 DdxUvDdyUv : register(c7);
// Legibility.
float4 LegibilityOptics : register(c8);

// Four taps a radius r (in uv) from the centre, turned 45 degrees when diagonal is 1.
float4 Ring(float2 uv, float2 r, float diagonal)
{
    float2 a = lerp(float2(r.x, 0), r * 0.70710678, diagonal);
    float2 b = lerp(float2(0, r.y), float2(-r.x, r.y) * 0.70710678, diagonal);
    return (tex2D(Input, uv + a) + tex2D(Input, uv - a) + tex2D(Input, uv + b) + tex2D(Input, uv - b)) / 4;
}

// FrostFillKernel: the centre and four rings, ring i at i times the spacing, each with its weight.
float4 Frost(float2 uv, float2 lens)
{
    float2 spacing = FillOptics.y / lens;
    return tex2D(Input, uv) * FillWeights.x
        + Ring(uv, spacing, 0) * FillWeights.y
        + Ring(uv, spacing * 2, 1) * FillWeights.z
        + Ring(uv, spacing * 3, 0) * FillWeights.w
        + Ring(uv, spacing * 4, 1) * FillOptics.x;
}

float4 main(float2 uv : TEXCOORD) : COLOR
{
    float2 lens = LensGeometry.xy;
    float frosted = MaterialOptics.x;
    float dark = MaterialOptics.y;
    float tinted = TintOptics.w;

    // The shape is centred in the lens rect; p is measured from its centre in lens units, and one
    // device pixel spans pixel units.
    float2 p = uv * lens - lens / 2;
    float pixel = max(length(DdxUvDdyUv.xy * lens), 1e-4);
    float3 field = ShapeField(p, LensGeometry.zw, ShapeOptics.x, ShapeOptics.y);
    float signedDistance = field.x;
    float2 normal = field.yz;

    // Refraction: the backdrop is read from further in near the edge.
    float2 sampleUv = uv + RefractionOffset(signedDistance, normal, ShapeOptics.z) / lens;
    float4 color = lerp(tex2D(Input, sampleUv), Frost(sampleUv, lens), frosted);

    // The tint is painted as GlassFallback.TintFill, at 0.9 like the fallback material: frosted
    // glass lifts it an eighth of the way toward white.
    float3 tint = lerp(TintOptics.rgb, float3(1, 1, 1), 0.125 * frosted);
    color = lerp(color, float4(tint, 1), 0.9 * tinted);

    // GlassFallback.LegibilityOpacity and GlassPalette.LegibilityBacking: black on dark glass,
    // white on light.
    float strength = (lerp(0.5, 0.35, frosted) + 0.05 * dark) * lerp(1, 0.5, tinted);
    color = lerp(color, float4((1 - dark).xxx, 1), saturate(LegibilityOptics.x) * strength);

    // Increased contrast: GlassPalette.ContrastBorder along a one-unit band just inside the edge.
    float band = Coverage(signedDistance, pixel) - Coverage(signedDistance + 1, pixel);
    float4 border = dark > 0.5 ? float4(1, 1, 1, 0.5) : float4(0, 0, 0, 0.45);
    color = lerp(color, float4(border.rgb, 1), border.a * band * MaterialOptics.w);

    // The pointer glow: white, strongest at its centre and gone at its radius, at
    // GlassInteractionModel.Glow's alpha.
    float glow = (1 - saturate(length(p - GlowOptics.xy) / max(GlowOptics.z, 1e-4)))
        * lerp(0.22, 0.14, dark) * saturate(GlowOptics.w);
    color = lerp(color, float4(1, 1, 1, 1), glow);

    // The rim light over everything, then the shape's coverage.
    float4 rim = RimOverlay(signedDistance, normal, dark, pixel, TintOptics);
    color = rim + color * (1 - rim.a);
    return color * Coverage(signedDistance, pixel);
}
