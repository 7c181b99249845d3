/*
 * Immutable snapshot of effect-system counters, grouped into effect and layer counts, rejection
 * causes, host failures, shader flags, and cache and index sizes. Parameters after HostFailures
 * have defaults of zero or false, so callers can leave them out.
 */
using System;
using System.Collections.Generic;

namespace StrideVfxForge.Core;

public sealed record VfxDiagnostics(
    int RegisteredEffects,
    int ActiveInstances,
    int ActiveParticleLayers,
    int ActiveMeshLayers,
    int RejectedByBudget,
    int RejectedByDistance,
    int RejectedByVisibility,
    int HostFailures,
    int ActiveFullscreenLayers = 0,
    int FallbackLayers = 0,
    bool ShaderPreviewEnabled = false,
    bool FullscreenCompositeActive = false,
    bool ParticleShaderEnabled = false,
    int ParticleShaderFallbacks = 0,
    int ActiveShaderParticleEmitters = 0,
    int AttachedMeshLayers = 0)
{
    /// <summary>
    /// The default is an empty dictionary whose string keys compare case-insensitively. An init
    /// that supplies a different dictionary also replaces this comparer.
    /// </summary>
    public IReadOnlyDictionary<string, int> ActiveEffectLayerCounts { get; init; }
        = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    public VfxHostDiagnostics HostResources { get; init; }
    public long RecipeCacheHits { get; init; }
    public long RecipeCacheMisses { get; init; }
    public int RecipeCacheCount { get; init; }
    public int HandleIndexCount { get; init; }
    public int EffectInstanceIndexCount { get; init; }
}
