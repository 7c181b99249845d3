/*
 * Computes the combat lockout and the material cost of repairing a damaged structure.
 * MissingFraction turns health into a 0–1 fraction, and ComputeCost applies it to each recipe
 * material through ComputeMaterialCost. The lockout helpers convert the time since the last damage
 * into ticks and whole seconds.
 */
using BrileTec.Shared.GameData;
using BrileTec.Shared.Simulation;

namespace BrileTec.Shared.Settlement;

public static class StructureRepairRules
{
    public const float FullRepairCostRate = 0.5f;
    public const int CombatLockoutTicks = SimulationTiming.TicksPerSecond * 10;

    public static int RemainingLockoutTicks(int currentTick, int lastDamageTick)
    {
        // A negative last-damage tick means there is no recorded damage, so there is no lockout.
        if (lastDamageTick < 0)
        {
            return 0;
        }

        var elapsed = currentTick - lastDamageTick;
        // Damage at tick 100 and current tick 300 give elapsed 200 and 300 ticks remaining. A
        // current tick earlier than the damage tick clamps elapsed to 0, giving the full 500.
        return elapsed >= CombatLockoutTicks ? 0 : CombatLockoutTicks - Math.Max(0, elapsed);
    }

    public static float MissingFraction(float health, float maxHealth)
    {
        // Non-positive or NaN max health, or non-finite health, yields 0. Health above max clamps
        // to 0, and negative health clamps to 1.
        return !(maxHealth > 0f) || !float.IsFinite(health)
            ? 0f
            : Math.Clamp((maxHealth - health) / maxHealth, 0f, 1f);
    }

    // ceil(buildQuantity x missingFraction x FullRepairCostRate) per material of the
    // canonical piece's own recipe; >= 1 for any nonzero damage: empty HP is never free.
    public static int ComputeMaterialCost(int buildQuantity, float missingFraction)
    {
        var safeQuantity = Math.Max(1, buildQuantity);
        if (missingFraction <= 0f)
        {
            return 0;
        }

        // Quantity 10 and missing 0.3 give 10 × 0.3 × 0.5 = 1.5, which rounds up to 2. The upper
        // clamp caps the cost at the full recipe quantity.
        var raw = (int)MathF.Ceiling(
            safeQuantity * Math.Clamp(missingFraction, 0f, 1f) * FullRepairCostRate);
        return Math.Clamp(raw, 1, safeQuantity);
    }

    public static List<(int ItemTemplateId, int Quantity)> ComputeCost(
        IReadOnlyList<BuildPieceMaterialDefinition> materials,
        float missingFraction)
    {
        var cost = new List<(int ItemTemplateId, int Quantity)>(materials.Count);
        if (missingFraction <= 0f)
        {
            return cost;
        }

        for (var index = 0; index < materials.Count; index++)
        {
            var material = materials[index];
            var quantity = ComputeMaterialCost(material.Quantity, missingFraction);
            // When missingFraction is positive, each material costs at least 1, so every material
            // appears in the list.
            if (quantity > 0)
            {
                cost.Add((material.ItemTemplateId, quantity));
            }
        }

        return cost;
    }

    /// <summary>
    /// Rounds up: 1 tick reports 1 second, and 500 ticks report 10.
    /// </summary>
    public static int LockoutSecondsRemaining(int remainingTicks) =>
        remainingTicks <= 0 ? 0 : (int)MathF.Ceiling(remainingTicks / (float)SimulationTiming.TicksPerSecond);
}
