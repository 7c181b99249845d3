namespace StrideVfxForge.Core;

/// <summary>Deterministic live-instance, particle, and light budgets for runtime governance.</summary>
public sealed record VfxRuntimeBudget(int MaxInstances = 256, int MaxParticleCapacity = 12000, int MaxLights = 32, int CombatReserve = 16)
{
    /// <summary>Throws when quotas are negative or combat reserve exceeds instance capacity.</summary>
    public void Validate()
    {
        // Instances need at least one slot, while particle and light quotas may be zero; the
        // combat reserve must fit inside instance capacity, so the defaults allow 16 of 256.
        if (MaxInstances < 1 || MaxParticleCapacity < 0 || MaxLights < 0 || CombatReserve < 0 || CombatReserve > MaxInstances)
        {
            throw new ArgumentOutOfRangeException(nameof(MaxInstances), "Runtime budgets must be nonnegative and reserve cannot exceed capacity.");
        }
    }
}

/// <summary>Predicted particle and light consumption for one budget decision.</summary>
public readonly record struct VfxResourceCost(int Particles, int Lights);

/// <summary>Selected effect plus expected cost after LOD, distance fog, and quality limits.</summary>
public sealed record VfxBudgetSelection(bool Success, VfxEffectSpec? Effect, VfxResourceCost Cost, string? Error);
