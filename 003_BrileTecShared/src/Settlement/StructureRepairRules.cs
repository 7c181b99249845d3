/*
 * Computes repair timing and cost: a combat lockout after damage, the missing share of health, and
 * a per-material cost that reaches half the build quantity at full damage.
 */
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;

namespace BrileTec.Shared.Settlement;

public static class StructureRepairRules
{
    public const float FullRepairCostRate = 0.5f;
    public const int CombatLockoutTicks = 500;

    public static int RemainingLockoutTicks(int currentTick, int lastDamageTick)
    {
        // A negative last-damage tick means the structure was never damaged.
        if (lastDamageTick < 0)
            return 0;
        int elapsedTicks = currentTick - lastDamageTick;
        if (elapsedTicks >= CombatLockoutTicks)
            return 0;
        // For currentTick 1200 and lastDamageTick 1000, elapsed is 200, so 300 ticks remain. A
        // current tick earlier than the damage tick clamps elapsed to 0, giving the full 500.
        return CombatLockoutTicks - Math.Max(0, elapsedTicks);
    }

    public static float MissingFraction(float health, float maxHealth)
    {
        if (!(maxHealth > 0f) || !float.IsFinite(health))
            return 0f;
        // Health above max yields 0, and health at or below zero yields 1.
        return Math.Clamp((maxHealth - health) / maxHealth, 0f, 1f);
    }

    public static int ComputeMaterialCost(int buildQuantity, float missingFraction)
    {
        int baseQuantity = Math.Max(1, buildQuantity);
        if (missingFraction <= 0f)
            return 0;
        // With build quantity 10 and missing fraction 0.3, ceil(1.5) = 2. The clamp keeps any
        // damaged repair at least 1 and never above the build quantity. A build quantity of zero
        // or below counts as 1.
        int raw = (int)MathF.Ceiling(baseQuantity * Math.Clamp(missingFraction, 0f, 1f) * FullRepairCostRate);
        return Math.Clamp(raw, 1, baseQuantity);
    }

    public static List<(int ItemTemplateId, int Quantity)> ComputeCost(
        IReadOnlyList<BuildPieceMaterialDefinition> materials,
        float missingFraction)
    {
        var result = new List<(int ItemTemplateId, int Quantity)>(materials.Count);
        if (missingFraction <= 0f)
            return result;
        for (int i = 0; i < materials.Count; i++)
        {
            var material = materials[i];
            int quantity = ComputeMaterialCost(material.Quantity, missingFraction);
            if (quantity > 0)
                result.Add((material.ItemTemplateId, quantity));
        }
        return result;
    }

    public static int LockoutSecondsRemaining(int remainingTicks)
    {
        if (remainingTicks <= 0)
            return 0;
        // Converts ticks at 50 per second, rounding up, so 51 ticks show as 2 seconds.
        return (int)MathF.Ceiling(remainingTicks / 50f);
    }
}
