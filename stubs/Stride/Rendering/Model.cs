// Stands in for Stride (Stride.Rendering): models, meshes, materials and their passes.
using Stride.Core.Mathematics;
using Stride.Graphics;
using Stride.Rendering.Materials;

namespace Stride.Rendering;

public sealed class Model
{
    public List<Mesh> Meshes { get; } = new();
    public List<MaterialInstance> Materials { get; } = new();
}

public sealed class Mesh
{
    public MeshDraw? Draw { get; set; }
    public int MaterialIndex { get; set; }
    public BoundingBox BoundingBox { get; set; }
}

/// <summary>The buffers and primitive layout of one draw.</summary>
public sealed class MeshDraw
{
    public PrimitiveType PrimitiveType { get; set; }
    public int DrawCount { get; set; }
    public IndexBufferBinding? IndexBuffer { get; set; }
    public VertexBufferBinding[] VertexBuffers { get; set; } = [];
}

/// <summary>A material slot of a model.</summary>
public sealed class MaterialInstance
{
    public MaterialInstance(Material? material)
    {
        Material = material;
    }

    public Material? Material { get; set; }

    public static implicit operator MaterialInstance(Material? material) => new(material);
}

/// <summary>A material built from a descriptor: one pass, transparent when the descriptor has a transparency feature.</summary>
public sealed class Material
{
    private Material(MaterialDescriptor descriptor)
    {
        Descriptor = descriptor;
        Passes.Add(new MaterialPass { HasTransparency = descriptor.Attributes.Transparency is not null });
    }

    public MaterialDescriptor Descriptor { get; }
    public List<MaterialPass> Passes { get; } = new();

    public static Material New(GraphicsDevice device, MaterialDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(descriptor);
        return new Material(descriptor);
    }
}

public sealed class MaterialPass
{
    public ParameterCollection Parameters { get; } = new();
    public CullMode? CullMode { get; set; }
    public bool HasTransparency { get; set; }
    public BlendStateDescription? BlendState { get; set; }
}
