// The glass math the core library computes on the CPU, written again for the lens pixel shader
// with the same formulas and constants: GlassShape.Field's signed distance and outward normal,
// GlassRefraction's edge profile, sample offset and coverage, and GlassRimLight.Overlay. Lengths
// are in the shape's own unit, measured from the shape's centre; distances are negative inside.
// GlassShaderLibrary splices this file in place of the surface shader's include directive.

// GlassOptics.Bevel: the depth over which refraction fades out.
static const float Bevel = 20;

// GlassRimLight's cosines: cos(1.08), cos(1.08 * 0.65) and cos(0.98).
static const float SpecularCos = 0.47132836;
static const float DiffuseCos = 0.76355222;
static const float SideCos = 0.55702255;

// GlassShape.Field: x is the signed distance, yz the unit outward normal. Corners are
// superellipse quadrants of the given extent and exponent.
float3 ShapeField(float2 p, float2 size, float extent, float exponent)
{
    float2 signs = float2(p.x < 0 ? -1 : 1, p.y < 0 ? -1 : 1);
    float2 q = abs(p) - (size / 2 - extent);

    if (q.x > 0 && q.y > 0)
    {
        float magnitude = pow(pow(q.x, exponent) + pow(q.y, exponent), 1 / exponent);
        // The corner centre, where the gradient has no direction.
        if (magnitude < 1e-6)
        {
            return float3(-extent, signs * sqrt(0.5));
        }

        // The p-norm's gradient, divided by its length for a first-order distance estimate.
        float2 d = pow(q / magnitude, exponent - 1);
        float gradient = length(d);
        return float3((magnitude - extent) / gradient, signs * d / gradient);
    }

    return q.x > q.y ? float3(q.x - extent, signs.x, 0) : float3(q.y - extent, 0, signs.y);
}

// GlassRefraction.EdgeProfile: 1 at the edge, a quarter-circle falloff to 0 at bevel depth.
float EdgeProfile(float signedDistance)
{
    float ramp = saturate(-signedDistance / Bevel);
    return 1 - saturate(sqrt((2 - ramp) * ramp));
}

// GlassRefraction.Offset: the normal points out, so the backdrop is sampled further in.
float2 RefractionOffset(float signedDistance, float2 normal, float refraction)
{
    return -normal * EdgeProfile(signedDistance) * refraction;
}

// GlassRefraction.Coverage: 0.5 on the edge, 1 half a pixel inside, 0 half a pixel outside.
float Coverage(float signedDistance, float pixel)
{
    return saturate(0.5 - signedDistance / pixel);
}

// GlassRimLight.Overlay: the highlight and rim glow in rgb, already multiplied by the light's
// alpha, and in a the light over the side shadows. tint.a above 0.5 tints the light with tint.rgb.
float4 RimOverlay(float x, float2 normal, float dark, float pixel, float4 tint)
{
    float edge = max(pixel, 1e-6);
    float perimeter = saturate(0.5 - x / edge);

    float wide = pow(saturate((abs(normal.y) - SpecularCos) / (1 - SpecularCos)), 1.25);
    float diffuse = pow(saturate((abs(normal.y) - DiffuseCos) / (1 - DiffuseCos)), 1.25);
    float sourceBand = saturate((x + 0.9) / edge + 0.5) * saturate(0.5 - x / edge);
    float reflection = wide * sourceBand;
    reflection /= 1 + 0.5 * (1 - reflection);
    float fade = 1 - saturate(-x / 4.5);
    float rim = diffuse * 0.18 * fade * fade * perimeter;
    float lightAlpha = saturate(reflection * lerp(1, 0.82, dark) + rim * lerp(1, 0.4, dark));

    float inner = x - 0.5;
    float shadowDepth = 1 - saturate(-inner / 0.5);
    float shadow = lerp(shadowDepth > 0 ? 1 : 0, shadowDepth, 0.75)
        * saturate((inner + 0.5) / edge + 0.5)
        * saturate(-inner / edge + 0.5);
    float right = saturate((normal.x - SideCos) / (1 - SideCos)) * shadow;
    float left = saturate((-normal.x - SideCos) / (1 - SideCos)) * shadow;
    float shadowAlpha = (right / (1 + 0.4 * (1 - right)) + left / (1 + 0.4 * (1 - left)))
        * lerp(0.48, 0.6, dark);

    float alpha = lightAlpha + shadowAlpha * (1 - lightAlpha);
    float3 light = tint.a > 0.5
        ? lightAlpha * (0.45 + 0.55 * tint.rgb)
        : (lerp(1, 0.82, dark) * lightAlpha).xxx;
    return float4(light, alpha);
}
