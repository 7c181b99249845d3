/*
 * Immutable snapshot of host rendering state, holding flags for shader preview, bloom and
 * composite plus counts of layers, particles, lights and emitters. Constructor parameters after
 * the first three default to false or zero, and the init-only properties default to zero or false
 * unless set.
 */
namespace StrideVfxForge.Core;

public sealed record VfxHostDiagnostics(
    int FallbackLayers,
    bool ShaderPreviewEnabled,
    bool FullscreenCompositeActive,
    bool ParticleShaderEnabled = false,
    int ParticleShaderFallbacks = 0,
    int ActiveShaderParticleEmitters = 0,
    int AttachedMeshLayers = 0)
{
    public bool BloomAvailable { get; init; }
    public bool CompositeInstalled { get; init; }
    public int LivingParticles { get; init; }
    public int ParticleCapacity { get; init; }
    public int Lights { get; init; }
    public int DrapeBuffers { get; init; }
    public int RetainedEmitters { get; init; }
    public long ReusedEmitters { get; init; }
    public int RetiredInstances { get; init; }
}
