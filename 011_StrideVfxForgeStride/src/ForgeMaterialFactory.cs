/*
 * Builds Stride materials for VFX meshes from a color and a blend mode, and caches each one under
 * a string key so that a repeated request returns the same Material instance. Lit surfaces use a
 * Lambert diffuse color. Unlit surfaces use an emissive color with blend or additive transparency.
 * Shader previews use an emissive shader-class color, and they fall back to the unlit path when
 * they are disabled, unnamed or throw. When a built material has a first pass, that pass gets its
 * culling set, and non-opaque modes get a patched blend state from one resolver.
 */
using System;
using System.Collections.Generic;
using Stride.Graphics;
using Stride.Rendering;
using Stride.Rendering.Materials;
using StrideVfxForge.Core;
using ComputeColors = Stride.Rendering.Materials.ComputeColors;

namespace StrideVfxForge.Stride;

public sealed class ForgeMaterialFactory
{
    private readonly GraphicsDevice _device;
    /// <summary>
    /// All three Create methods share this cache. Keys start with distinct prefixes (lit, unlit,
    /// shader), and colors are rounded to three decimals, so 0.1234 and 0.1231 both become 0.123
    /// and reuse one material.
    /// </summary>
    private readonly Dictionary<string, Material> _cache = new(StringComparer.Ordinal);

    public ForgeMaterialFactory(GraphicsDevice device, bool useRuntimeShaderPreviewMaterials = false)
    {
        _device = device ?? throw new ArgumentNullException(nameof(device));
        // Runs in the constructor so the mount is in place before any method here builds a
        // material.
        ForgeShaderSourceMount.EnsureMounted();
        UseRuntimeShaderPreviewMaterials = useRuntimeShaderPreviewMaterials;
    }

    public bool UseRuntimeShaderPreviewMaterials { get; }

    public Material CreateLitSurface(VfxColor color)
    {
        var safe = color.Clamp();
        // The key is built from the clamped color, so inputs that clamp to the same value share
        // one material.
        var key = $"lit:{safe.R:0.###}:{safe.G:0.###}:{safe.B:0.###}";
        if (_cache.TryGetValue(key, out var cached)) return cached;

        var attributes = new MaterialAttributes
        {
            Diffuse = new MaterialDiffuseMapFeature(new ComputeColors.ComputeColor(new global::Stride.Core.Mathematics.Color4(safe.R, safe.G, safe.B, 1f))),
            DiffuseModel = new MaterialDiffuseLambertModelFeature(),
        };

        var material = Material.New(_device, new MaterialDescriptor
        {
            Attributes = attributes,
        });
        // Only the first pass is configured. Culling is turned off so back faces also render.
        if (material.Passes.Count > 0)
        {
            material.Passes[0].CullMode = CullMode.None;
        }

        _cache[key] = material;
        return material;
    }

    public Material CreateUnlit(VfxColor color, VfxBlendMode blendMode = VfxBlendMode.Opaque)
    {
        // Negative channels are floored at zero, but values above 1 are kept as they are. Only
        // alpha is limited to the range 0 to 1.
        var r = MathF.Max(0f, color.R);
        var g = MathF.Max(0f, color.G);
        var b = MathF.Max(0f, color.B);
        var a = Math.Clamp(color.A, 0f, 1f);
        // Blend mode is part of the key, so the same color in Opaque and Additive mode yields two
        // separate materials.
        var key = $"unlit:{blendMode}:{r:0.###}:{g:0.###}:{b:0.###}:{a:0.###}";
        if (_cache.TryGetValue(key, out var cached)) return cached;

        // Additive mode raises emissive intensity to 1.6. The transparency alpha is clamped to at
        // least 0.01, so an input alpha of 0 still draws at 0.01.
        var attributes = new MaterialAttributes
        {
            Emissive = new MaterialEmissiveMapFeature
            {
                EmissiveMap = new ComputeColors.ComputeColor(new global::Stride.Core.Mathematics.Color4(r, g, b, 1f))
                {
                    PremultiplyAlpha = false,
                },
                Intensity = new ComputeColors.ComputeFloat(blendMode == VfxBlendMode.Additive ? 1.6f : 1f),
            },
            Transparency = blendMode == VfxBlendMode.Additive
                ? new MaterialTransparencyAdditiveFeature
                {
                    Alpha = new ComputeColors.ComputeFloat(Math.Clamp(a, 0.01f, 1f)),
                    Tint = new ComputeColors.ComputeColor(global::Stride.Core.Mathematics.Color4.White),
                }
                : new MaterialTransparencyBlendFeature
                {
                    Alpha = new ComputeColors.ComputeFloat(Math.Clamp(a, 0.01f, 1f)),
                    Tint = new ComputeColors.ComputeColor(global::Stride.Core.Mathematics.Color4.White),
                },
        };

        var material = Material.New(_device, new MaterialDescriptor
        {
            Attributes = attributes,
        });
        if (material.Passes.Count > 0)
        {
            // Any non-opaque mode is transparent. Opaque counts as transparent only when alpha is
            // below 0.999, so Opaque with alpha 0.5 is still transparent.
            material.Passes[0].HasTransparency = a < 0.999f || blendMode != VfxBlendMode.Opaque;
            material.Passes[0].CullMode = CullMode.None;
            ApplyBlendState(material, blendMode);
        }

        _cache[key] = material;
        return material;
    }

    public Material CreateShaderPreview(ShaderEffectSpec shader, VfxColor fallbackColor, VfxBlendMode blendMode = VfxBlendMode.Opaque, bool bypassCache = false)
    {
        // A blank effect name or a factory built without preview support takes the unlit path,
        // which caches under its own unlit key.
        if (string.IsNullOrWhiteSpace(shader.EffectName) || !UseRuntimeShaderPreviewMaterials)
        {
            return CreateUnlit(fallbackColor, blendMode);
        }

        // Unlike CreateUnlit, this key uses the raw fallback color values without flooring or
        // clamping.
        var key = $"shader:{shader.EffectName}:{blendMode}:{fallbackColor.R:0.###}:{fallbackColor.G:0.###}:{fallbackColor.B:0.###}:{fallbackColor.A:0.###}";
        // With bypassCache set, both this lookup and the later store are skipped, so each call
        // returns a fresh material that is not in the cache.
        if (!bypassCache && _cache.TryGetValue(key, out var cached))
        {
            return cached;
        }

        try
        {
            // Transparency here is always the blend feature. Additive mode differs only by its 1.8
            // intensity and the blend state applied later.
            var attributes = new MaterialAttributes
            {
                Emissive = new MaterialEmissiveMapFeature
                {
                    EmissiveMap = new ComputeColors.ComputeShaderClassColor
                    {
                        MixinReference = shader.EffectName,
                    },
                    Intensity = new ComputeColors.ComputeFloat(blendMode == VfxBlendMode.Additive ? 1.8f : 1f),
                    UseAlpha = true,
                },
                Transparency = new MaterialTransparencyBlendFeature
                {
                    Alpha = new ComputeColors.ComputeFloat(Math.Clamp(fallbackColor.A, 0.01f, 1f)),
                    Tint = new ComputeColors.ComputeColor(global::Stride.Core.Mathematics.Color4.White),
                },
            };

            var material = Material.New(_device, new MaterialDescriptor
            {
                Attributes = attributes,
            });
            ForgeShaderUniforms.Apply(material, shader.EffectName);
            // The dissolve shader also gets the palette from the variant key "palette", which is
            // the default when the key is absent, and it renders with back-face culling.
            if (shader.EffectName == "ForgeDissolveFamilyShader")
            {
                ForgeShaderUniforms.ApplyDissolvePalette(material, shader.VariantKeys.GetValueOrDefault("palette"));
            }
            if (material.Passes.Count > 0)
            {
                material.Passes[0].HasTransparency = true;
                material.Passes[0].CullMode = shader.EffectName == "ForgeDissolveFamilyShader"
                    ? CullMode.Back
                    : CullMode.None;
                ApplyBlendState(material, blendMode);
            }

            if (!bypassCache)
            {
                _cache[key] = material;
            }
            return material;
        }
        catch
        {
            // Any exception while building or configuring the shader material falls back to the
            // unlit material. Nothing is stored under the shader key, so the next call tries
            // again.
            return CreateUnlit(fallbackColor, blendMode);
        }
    }

    /// <summary>
    /// Writes to Passes[0] without checking, so callers must first make sure the material has at
    /// least one pass.
    /// </summary>
    private static void ApplyBlendState(Material material, VfxBlendMode blendMode)
    {
        var blendState = ResolveBlendState(blendMode);
        if (blendState.HasValue)
        {
            material.Passes[0].BlendState = blendState.Value;
        }
    }

    /// <summary>
    /// Returns null for Opaque and any unlisted mode, which leaves the pass's existing blend state
    /// in place.
    /// </summary>
    private static BlendStateDescription? ResolveBlendState(VfxBlendMode blendMode)
    {
        switch (blendMode)
        {
            case VfxBlendMode.Additive:
                return BlendStates.Additive;
            // Screen computes src*(1-dst)+dst, so src 0.5 over dst 0.5 gives 0.75. Alpha is
            // srcA+dstA.
            case VfxBlendMode.Screen:
            {
                var blend = BlendStateDescription.Default;
                blend.RenderTarget0.BlendEnable = true;
                blend.RenderTarget0.ColorSourceBlend = Blend.InverseDestinationColor;
                blend.RenderTarget0.ColorDestinationBlend = Blend.One;
                blend.RenderTarget0.ColorBlendFunction = BlendFunction.Add;
                blend.RenderTarget0.AlphaSourceBlend = Blend.One;
                blend.RenderTarget0.AlphaDestinationBlend = Blend.One;
                blend.RenderTarget0.AlphaBlendFunction = BlendFunction.Add;
                return blend;
            }
            // Multiply computes src*dst+dst*(1-srcAlpha). With srcAlpha 1, src 0.5 over dst 0.8
            // gives 0.4. Destination alpha is kept unchanged.
            case VfxBlendMode.Multiply:
            {
                var blend = BlendStateDescription.Default;
                blend.RenderTarget0.BlendEnable = true;
                blend.RenderTarget0.ColorSourceBlend = Blend.DestinationColor;
                blend.RenderTarget0.ColorDestinationBlend = Blend.InverseSourceAlpha;
                blend.RenderTarget0.ColorBlendFunction = BlendFunction.Add;
                blend.RenderTarget0.AlphaSourceBlend = Blend.Zero;
                blend.RenderTarget0.AlphaDestinationBlend = Blend.One;
                blend.RenderTarget0.AlphaBlendFunction = BlendFunction.Add;
                return blend;
            }
            default:
                return null;
        }
    }
}
