namespace StrideVfxForge.Core;

/// <summary>
/// Single source of truth for the particle-capacity and light budget rules.
/// </summary>
public static class VfxBudgetPlanner
{
    /// <summary>
    /// Resource cost of an effect as it will spawn for a context: enabled layers
    /// only, after quality tier / intensity / distance scaling and effective
    /// parameter bindings.
    /// </summary>
    public static VfxResourceCost Cost(VfxEffectSpec effect, VfxSpawnContext context, VfxParameterBinding binding)
    {
        var particles = 0;
        var lights = 0;
        foreach (var layer in VfxLayerSelection.SelectWithinBudget(effect, context.QualityTier))
        {
            if (layer.Particle is not null)
            {
                var particle = VfxEffectScaler.ApplyQualityTier(layer.Particle, context.QualityTier, context.CameraDistance, effect.Optimization ?? VfxOptimizationProfile.Default);
                particle = VfxEffectScaler.ApplyBaseIntensity(particle, effect.IntensityScale);
                particle = VfxControlEvaluator.ApplyParticleControls(particle, layer.Controls, binding, context.Intensity);
                // Capacity is taken after all scaling so the budget matches what will actually
                // spawn.
                particles += VfxSpecValidator.ResolveParticleCapacity(particle);
            }
            if (layer.Light is not null)
            {
                // Each light layer costs one light regardless of distance or quality.
                lights++;
            }
        }
        return new VfxResourceCost(particles, lights);
    }

    /// <summary>
    /// Decides whether an effect fits the remaining budget. When it does not fit
    /// as authored, low-priority layers (lowest non-zero first) are progressively
    /// disabled; if it still does not fit, the spawn is cancelled. Never thins or
    /// redistributes capacity across surviving layers.
    /// </summary>
    public static VfxBudgetSelection Select(
        VfxEffectSpec effect,
        VfxSpawnContext context,
        VfxParameterBinding binding,
        VfxRuntimeBudget budget,
        int activeInstances,
        VfxResourceCost used)
    {
        budget.Validate();
        // Ambient effects cannot use the combat reserve, e.g. MaxInstances 64 with CombatReserve 8
        // caps ambient spawns at 56 active instances.
        var instanceLimit = effect.Intent?.Importance == VfxImportanceTier.Ambient
            ? budget.MaxInstances - budget.CombatReserve
            : budget.MaxInstances;
        if (activeInstances >= instanceLimit)
        {
            return new VfxBudgetSelection(false, effect, default(VfxResourceCost), "runtime.budget.instances");
        }

        // Working copy; effect.Layers is enumerated by the loop below and must not change during
        // it.
        var layers = effect.Layers.ToList();
        var current = effect;
        var cost = Cost(current, context, binding);
        bool Fits() => used.Particles + cost.Particles <= budget.MaxParticleCapacity
                       && used.Lights + cost.Lights <= budget.MaxLights;

        // Removal order: highest priority value first, ties broken by ordinal Id so the same
        // effect always drops the same layers; Core layers are never removed.
        foreach (var removable in effect.Layers
                     .Where(l => l.Priority != VfxLayerPriority.Core)
                     .OrderByDescending(l => l.Priority)
                     .ThenBy(l => l.Id, StringComparer.Ordinal))
        {
            // Checked before each removal, so an effect that fits as authored keeps every layer
            // and later layers are only dropped while it still overflows.
            if (Fits())
            {
                break;
            }
            layers.Remove(removable);
            // Rebuilt from the untouched original each time; the passed copy keeps the Layers
            // property independent of the working list.
            current = WithLayers(effect, layers.ToList());
            cost = Cost(current, context, binding);
        }

        if (!Fits())
        {
            // Reached when even the remaining layers overflow; the untrimmed effect is returned
            // with zero cost.
            return new VfxBudgetSelection(false, effect, default(VfxResourceCost), "runtime.budget.core_capacity");
        }
        return new VfxBudgetSelection(true, current, cost, null);
    }

    internal static VfxEffectSpec WithLayers(VfxEffectSpec e, List<VfxLayerSpec> layers) => new()
    {
        Id = e.Id, SchemaVersion = e.SchemaVersion, Category = e.Category, DurationSeconds = e.DurationSeconds,
        QualityTier = e.QualityTier, PaletteId = e.PaletteId, PrimaryColor = e.PrimaryColor, SecondaryColor = e.SecondaryColor,
        IntensityScale = e.IntensityScale, Intent = e.Intent, Parameters = e.Parameters, Layers = layers, Events = e.Events,
        Budget = e.Budget, Optimization = e.Optimization, Levels = e.Levels, Proxies = e.Proxies,
    };
}
