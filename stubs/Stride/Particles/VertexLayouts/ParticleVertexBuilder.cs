// Stands in for Stride (Stride.Particles.VertexLayouts): the vertex elements a particle material asks for.
namespace Stride.Particles.VertexLayouts;

public sealed record ParticleVertexElement(string SemanticName);

public static class ParticleVertexElements
{
    public static readonly ParticleVertexElement Lifetime = new("BATCH_LIFETIME");
    public static readonly ParticleVertexElement RandSeed = new("BATCH_RANDOMSEED");
}

/// <summary>Collects vertex elements for a particle vertex layout; nothing is drawn with it here.</summary>
public sealed class ParticleVertexBuilder
{
    public void AddVertexElement(ParticleVertexElement element) => ArgumentNullException.ThrowIfNull(element);
}
