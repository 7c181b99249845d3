/*
 * Configures Stride MaterialAttributes for three surface looks, finish, water and glass. It
 * chooses metalness, gloss, diffuse and blend settings and wires in Forge shader mixins by name as
 * emissive color or alpha. Each Add method runs at material build time and calls
 * ForgeShaderSourceMount.EnsureMounted before creating any mixin reference. BindFinish instead
 * works on an already built Material and writes the ForgeSurfaceFinishColor parameters on every
 * pass.
 */
using Stride.Core.Mathematics;
using Stride.Rendering;
using Stride.Rendering.Materials;
using Stride.Rendering.Materials.ComputeColors;

namespace StrideVfxForge.Stride;

/// <summary>Surface parameters owned by Forge's mixins rather than an asset parameter.</summary>
public static class ForgeSurfaceFeatures
{
    /// <summary>
    /// Merged under this class so the values BindFinish sets reach the ForgeSurfaceFinishColor
    /// parameters of each pass.
    /// </summary>
    public static readonly ValueParameterKey<Vector4> FinishKey = (ValueParameterKey<Vector4>)ParameterKeys.Merge(new ValueParameterKey<Vector4>("ForgeSurfaceFinishColor.Finish"), typeof(ForgeSurfaceFeatures), $"{nameof(ForgeSurfaceFeatures)}.{nameof(FinishKey)}");
    public static readonly ValueParameterKey<Color4> TintKey = (ValueParameterKey<Color4>)ParameterKeys.Merge(new ValueParameterKey<Color4>("ForgeSurfaceFinishColor.SurfaceTint"), typeof(ForgeSurfaceFeatures), $"{nameof(ForgeSurfaceFeatures)}.{nameof(TintKey)}");

    /// <summary>Uses Stride's metallic model with kind-specific metalness and gloss, and adds the finish mixin to the emissive color.</summary>
    public static void AddFinish(MaterialAttributes attributes, ForgeSurfaceKind kind, Color4 tint)
    {
        ForgeShaderSourceMount.EnsureMounted();
        // Only Gold, Bronze and Steel get nonzero metalness; every other kind has zero metalness.
        var metalness = kind switch { ForgeSurfaceKind.Gold => .72f, ForgeSurfaceKind.Bronze => .6f, ForgeSurfaceKind.Steel => .52f, _ => 0f };
        // Crystal, Glass, Gold and Bronze have their own gloss; all remaining kinds, Steel
        // included, use .67.
        var gloss = kind switch { ForgeSurfaceKind.Crystal => .88f, ForgeSurfaceKind.Glass => .92f, ForgeSurfaceKind.Gold => .76f, ForgeSurfaceKind.Bronze => .59f, _ => .67f };
        attributes.Specular = new MaterialMetalnessMapFeature(new ComputeFloat(metalness));
        attributes.SpecularModel = new MaterialSpecularMicrofacetModelFeature();
        attributes.MicroSurface = new MaterialGlossinessMapFeature(new ComputeFloat(gloss));
        IComputeColor tintCompute = new ComputeShaderClassColor { MixinReference = "ForgeSurfaceFinishColor" };
        // An existing emissive map is kept and summed with the finish mixin; any other emissive
        // feature is replaced.
        if (attributes.Emissive is MaterialEmissiveMapFeature emissive && emissive.EmissiveMap is IComputeColor existing)
            tintCompute = new ComputeBinaryColor(existing, tintCompute, BinaryOperator.Add);
        // With intensity fixed at 1 and alpha unused, the combined color is the emissive
        // contribution as it stands.
        attributes.Emissive = new MaterialEmissiveMapFeature { EmissiveMap = tintCompute, Intensity = new ComputeFloat(1), UseAlpha = false };
    }

    /// <summary>Stores the finish kind, clamped accent and tint on every pass of the material.</summary>
    public static void BindFinish(Material material, ForgeSurfaceKind kind, Color4 tint, float eliteAccent = 0)
    {
        foreach (var pass in material.Passes)
        {
            // X holds the kind's numeric value and Y the accent clamped to 0..1 (1.4 becomes 1,
            // -0.2 becomes 0); Z is fixed at 1 and W at 0.
            pass.Parameters.Set(FinishKey, new Vector4((int)kind, Math.Clamp(eliteAccent, 0f, 1f), 1, 0));
            pass.Parameters.Set(TintKey, tint);
        }
    }

    /// <summary>Darkens the diffuse map and adds the water color and alpha mixins over ordinary Stride blending.</summary>
    public static void AddWater(MaterialAttributes attributes)
    {
        ForgeShaderSourceMount.EnsureMounted();
        // Multiplying by .08 grey keeps about 8 percent of the diffuse color; diffuse features
        // that are not map features are left alone.
        if (attributes.Diffuse is MaterialDiffuseMapFeature diffuse) diffuse.DiffuseMap = new ComputeBinaryColor(diffuse.DiffuseMap, new ComputeColor(new Color4(.08f, .08f, .08f, 1)), BinaryOperator.Multiply);
        attributes.Emissive = new MaterialEmissiveMapFeature { EmissiveMap = new ComputeShaderClassColor { MixinReference = "ForgeWaterColor" }, Intensity = new ComputeFloat(1) };
        IComputeScalar alpha = new ComputeShaderClassScalar { MixinReference = "ForgeWaterAlpha" };
        // An existing blend alpha is multiplied with the water alpha rather than replaced, so a .5
        // asset alpha halves the mixin's value; any other transparency feature is discarded.
        if (attributes.Transparency is MaterialTransparencyBlendFeature blend) alpha = new ComputeBinaryScalar(blend.Alpha, alpha, BinaryOperator.Multiply);
        attributes.Transparency = new MaterialTransparencyBlendFeature { Alpha = alpha, Tint = new ComputeColor(Color4.White) };
        attributes.Specular = new MaterialMetalnessMapFeature(new ComputeFloat(0));
        attributes.SpecularModel = new MaterialSpecularMicrofacetModelFeature();
        attributes.MicroSurface = new MaterialGlossinessMapFeature(new ComputeFloat(.88f));
    }

    /// <summary>Uses the tint as opaque diffuse color, the glass mixin as emissive color and a fixed blend alpha.</summary>
    public static void AddGlass(MaterialAttributes attributes, Color4 tint)
    {
        ForgeShaderSourceMount.EnsureMounted();
        // The tint's alpha is dropped and forced to 1, so transparency comes only from the fixed
        // .22 blend alpha below.
        attributes.Diffuse = new MaterialDiffuseMapFeature(new ComputeColor(new Color4(tint.R, tint.G, tint.B, 1)));
        attributes.DiffuseModel = new MaterialDiffuseLambertModelFeature();
        attributes.Emissive = new MaterialEmissiveMapFeature { EmissiveMap = new ComputeShaderClassColor { MixinReference = "ForgeGlassColor" }, Intensity = new ComputeFloat(1) };
        attributes.Transparency = new MaterialTransparencyBlendFeature { Alpha = new ComputeFloat(.22f), Tint = new ComputeColor(Color4.White) };
        attributes.Specular = new MaterialMetalnessMapFeature(new ComputeFloat(0));
        attributes.SpecularModel = new MaterialSpecularMicrofacetModelFeature();
        attributes.MicroSurface = new MaterialGlossinessMapFeature(new ComputeFloat(.9f));
    }
}
