// Stands in for Stride (Stride.Rendering.Materials): material descriptors, attributes and features.
using Stride.Core.Mathematics;
using Stride.Rendering.Materials.ComputeColors;

namespace Stride.Rendering.Materials;

public sealed class MaterialDescriptor
{
    public MaterialAttributes Attributes { get; set; } = new();
}

/// <summary>
/// Only these seven feature slots exist in this stub; Stride's attributes also hold others, such as
/// displacement, occlusion and cull mode.
/// </summary>
public sealed class MaterialAttributes
{
    public IMaterialDiffuseFeature? Diffuse { get; set; }
    public IMaterialDiffuseModelFeature? DiffuseModel { get; set; }
    public IMaterialEmissiveFeature? Emissive { get; set; }
    public IMaterialTransparencyFeature? Transparency { get; set; }
    public IMaterialSpecularFeature? Specular { get; set; }
    public IMaterialSpecularModelFeature? SpecularModel { get; set; }
    public IMaterialMicroSurfaceFeature? MicroSurface { get; set; }
}

/// <summary>
/// The feature interfaces are empty in this stub, so features only carry settings; Stride's
/// material features also generate the material's shader code.
/// </summary>
public interface IMaterialDiffuseFeature
{
}

public interface IMaterialDiffuseModelFeature
{
}

public interface IMaterialEmissiveFeature
{
}

public interface IMaterialTransparencyFeature
{
}

public interface IMaterialSpecularFeature
{
}

public interface IMaterialSpecularModelFeature
{
}

public interface IMaterialMicroSurfaceFeature
{
}

public sealed class MaterialDiffuseMapFeature : IMaterialDiffuseFeature
{
    public MaterialDiffuseMapFeature(IComputeColor diffuseMap)
    {
        DiffuseMap = diffuseMap;
    }

    public IComputeColor DiffuseMap { get; set; }
}

public sealed class MaterialDiffuseLambertModelFeature : IMaterialDiffuseModelFeature
{
}

public sealed class MaterialEmissiveMapFeature : IMaterialEmissiveFeature
{
    public IComputeColor? EmissiveMap { get; set; }
    public IComputeScalar Intensity { get; set; } = new ComputeFloat(1f);
    public bool UseAlpha { get; set; }
}

public sealed class MaterialTransparencyBlendFeature : IMaterialTransparencyFeature
{
    public IComputeScalar Alpha { get; set; } = new ComputeFloat(1f);
    public IComputeColor Tint { get; set; } = new ComputeColor(Color4.White);
}

public sealed class MaterialTransparencyAdditiveFeature : IMaterialTransparencyFeature
{
    public IComputeScalar Alpha { get; set; } = new ComputeFloat(1f);
    public IComputeColor Tint { get; set; } = new ComputeColor(Color4.White);
}

public sealed class MaterialMetalnessMapFeature : IMaterialSpecularFeature
{
    public MaterialMetalnessMapFeature(IComputeScalar metalnessMap)
    {
        MetalnessMap = metalnessMap;
    }

    public IComputeScalar MetalnessMap { get; set; }
}

public sealed class MaterialSpecularMicrofacetModelFeature : IMaterialSpecularModelFeature
{
}

public sealed class MaterialGlossinessMapFeature : IMaterialMicroSurfaceFeature
{
    public MaterialGlossinessMapFeature(IComputeScalar glossinessMap)
    {
        GlossinessMap = glossinessMap;
    }

    public IComputeScalar GlossinessMap { get; set; }
}

/// <summary>Context a compute node generates its shader source in.</summary>
public sealed class ShaderGeneratorContext
{
}

/// <summary>Keys a compute colour generates its shader source against.</summary>
public sealed class MaterialComputeColorKeys
{
}
