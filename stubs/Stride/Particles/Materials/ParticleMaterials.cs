// Stands in for Stride (Stride.Particles.Materials): particle materials and the vertex layout they ask for.
using Stride.Particles.VertexLayouts;
using Stride.Rendering.Materials.ComputeColors;

namespace Stride.Particles.Materials;

public abstract class ParticleMaterial
{
    /// <summary>Adds the vertex elements the material reads.</summary>
    public virtual void UpdateVertexBuilder(ParticleVertexBuilder vertexBuilder)
    {
    }
}

public class ParticleMaterialComputeColor : ParticleMaterial
{
    public IComputeColor? ComputeColor { get; set; }
    public float AlphaAdditive { get; set; }
    public float SoftEdgeDistance { get; set; }
    public bool ForceTexCoords { get; set; }
}
