namespace StrideVfxForge.Core;

using System.Collections.Generic;
using System.Linq;

public static class VfxLayerSelection
{
    // Deterministic budget selection: eligible layers in priority order, ties broken by ordinal id,
    // with particle and mesh-like layers capped by the effect's budget.
    public static IReadOnlyList<VfxLayerSpec> SelectWithinBudget(VfxEffectSpec effect, VfxQualityTier qualityTier)
    {
        // These counters are mutated inside the filter, so the cap depends on enumerating in the
        // priority order produced by SelectEligible.
        int particles = 0;
        int meshes = 0;
        return SelectEligible(effect, qualityTier)
            .Where(layer => layer.Kind switch
            {
                VfxLayerKind.Particle => ++particles <= effect.Budget.MaxParticleLayers,
                VfxLayerKind.Mesh or VfxLayerKind.Ribbon or VfxLayerKind.Decal => ++meshes <= effect.Budget.MaxMeshLayers,
                _ => true
            })
            .ToArray();
    }

    // Budget-independent: every layer eligible for this tier, priority-ordered. Shared with
    // `SelectWithinBudget`, so the two agree.
    public static IReadOnlyList<VfxLayerSpec> SelectEligible(VfxEffectSpec effect, VfxQualityTier qualityTier)
        => effect.Layers
            .Where(layer => layer.MinQualityTier <= qualityTier)
            .OrderBy(layer => layer.Priority)
            .ThenBy(layer => layer.Id, System.StringComparer.Ordinal)
            .ToArray();
}
