using StrideVfxForge.Core;

namespace StrideVfxForge.Stride;

/// <summary>
/// What a particle material is built from: the emitter spec's mask, blend, shader and look values.
/// </summary>
public sealed record ForgeParticleMaterialSpec(
    VfxParticleMaskShape Shape,
    VfxBlendMode BlendMode,
    float AlphaAdditive,
    float SoftEdgeDistance,
    ShaderEffectSpec? Shader,
    float EmissionGain,
    float Stretch,
    float NoiseScale,
    float PhaseOffset);
