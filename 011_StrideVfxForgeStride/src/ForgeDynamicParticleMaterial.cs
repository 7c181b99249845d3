using Stride.Particles.Materials;
using Stride.Particles.VertexLayouts;

namespace StrideVfxForge.Stride;

/// <summary>
/// Appends the particle lifetime and random seed vertex attributes.
/// </summary>
public class ForgeDynamicParticleMaterial : ParticleMaterialComputeColor
{
    public override void UpdateVertexBuilder(ParticleVertexBuilder vertexBuilder)
    {
        // The base elements are kept, and lifetime and seed are appended after them.
        base.UpdateVertexBuilder(vertexBuilder);
        vertexBuilder.AddVertexElement(ParticleVertexElements.Lifetime);
        vertexBuilder.AddVertexElement(ParticleVertexElements.RandSeed);
    }
}
