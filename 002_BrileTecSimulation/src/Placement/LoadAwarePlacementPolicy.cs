namespace BrileTec.Simulation.Placement;

/// <summary>
/// Load-aware placement: party coherence first, then the preferred arena while it
/// is under the hard cap, then the least-populated arena under the soft cap.
/// Eligibility-filtered, deterministic, and clamped to the arena range.
/// </summary>
public sealed class LoadAwarePlacementPolicy : IPlayerPlacementPolicy
{
    /// <summary>A preferred arena is accepted while strictly below <c>SoftCapPerArena * HardCapMultiplier</c>.</summary>
    private const int HardCapMultiplier = 2;

    public int SelectArena(PlacementContext context)
    {
        var arenaCount = context.ArenaCount;
        // With no arenas, 0 is returned.
        if (arenaCount <= 0)
            return 0;

        // 1. Party coherence overrides all load preferences.
        if (IsChoosable(context, context.PartyArena))
            return context.PartyArena;

        // 2. Keep the preferred arena while it is below the hard cap.
        if (IsChoosable(context, context.PreferredArena))
        {
            // The hard cap is twice the soft cap, and an unlimited soft cap stays unlimited. A
            // soft cap of 50 keeps the preferred arena open up to 99 players.
            var hardCap = context.SoftCapPerArena == int.MaxValue
                ? int.MaxValue
                : SaturatingMul(context.SoftCapPerArena, HardCapMultiplier);
            if (context.ArenaPopulations[context.PreferredArena] < hardCap)
                return context.PreferredArena;
        }

        // 3. Least-populated arena under the soft cap (lowest index wins ties).
        var bestUnderSoftCap = -1;
        var bestUnderSoftCapPop = int.MaxValue;
        var bestOverall = -1;
        var bestOverallPop = int.MaxValue;
        // A single pass tracks both the least-populated arena under the soft cap and the
        // least-populated arena overall. The strict < keeps the lowest index on ties.
        for (var index = 0; index < arenaCount; index++)
        {
            if (!context.ArenaEligible[index])
                continue;
            var pop = context.ArenaPopulations[index];
            if (pop < bestOverallPop)
            {
                bestOverallPop = pop;
                bestOverall = index;
            }
            if (pop < context.SoftCapPerArena && pop < bestUnderSoftCapPop)
            {
                bestUnderSoftCapPop = pop;
                bestUnderSoftCap = index;
            }
        }

        if (bestUnderSoftCap >= 0)
            return bestUnderSoftCap;

        // 4. Every eligible arena at the soft cap: accept least-populated anyway.
        if (bestOverall >= 0)
            return bestOverall;

        // 5. No eligible arena: fall back to the clamped preference.
        return ClampToRange(context.PreferredArena >= 0 ? context.PreferredArena : 0, arenaCount);
    }

    /// <summary>
    /// The -1 "none" values fail the range check.
    /// </summary>
    private static bool IsChoosable(PlacementContext c, int arena)
        => arena >= 0 && arena < c.ArenaCount && c.ArenaEligible[arena];

    private static int SaturatingMul(int a, int b)
    {
        var product = (long)a * b;
        // Any product at or above int.MaxValue saturates to int.MaxValue.
        return product >= int.MaxValue ? int.MaxValue : (int)product;
    }

    /// <summary>
    /// Clamps into 0..count-1; count is always positive when this is called.
    /// </summary>
    private static int ClampToRange(int value, int count)
        => value < 0 ? 0 : (value >= count ? count - 1 : value);
}
