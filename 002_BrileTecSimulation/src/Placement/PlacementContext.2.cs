using System.Collections.Generic;

namespace BrileTec.Simulation.Placement
{
    /// <summary>
    /// Shared holder for the signal between the gameplay tick thread and login-admission path
    /// for capacity / soft-cap admission throttling.
    /// </summary>
    public sealed class CapacitySignal
    {
        /// <summary>
        /// Volatile because the tick thread writes these values and the login path reads them
        /// without a lock.
        /// </summary>
        public volatile bool AdmissionThrottled = false;
        public volatile int SoftCapPerArena = int.MaxValue;
    }

    /// <summary>
    /// Picks a target arena based on the party anchor, preferred arena, and per-arena population.
    /// Stateless.
    /// </summary>
    public sealed class LoadAwarePlacementPolicy : IPlayerPlacementPolicy
    {
        // Keeping the preferred arena up to 2× the soft cap preserves locality until the
        // saturation is meaningful; the second leg of the selection still spreads new overflow
        // across the bounded slot pool.
        private const int HardCapMultiplier = 2;

        public int SelectArena(PlacementContext context)
        {
            int count = context.ArenaCount;
            if (count <= 0)
                return 0;

            // Party anchor wins first whenever its arena is eligible.
            if (IsChoosable(context, context.PartyArena))
                return context.PartyArena;

            // Preferred arena — sticky re-login location, kept up to 2× the soft cap.
            if (IsChoosable(context, context.PreferredArena))
            {
                // int.MaxValue means there is no soft cap, so the sticky arena has no ceiling
                // either.
                int hardCap = context.SoftCapPerArena == int.MaxValue
                    ? int.MaxValue
                    : SaturatingMul(context.SoftCapPerArena, HardCapMultiplier);
                // Strictly below the hard cap: with a soft cap of 50, the preferred arena takes
                // players while it holds 99 or fewer.
                if (context.ArenaPopulations[context.PreferredArena] < hardCap)
                    return context.PreferredArena;
            }

            // Stratified pick: prefer any arena strictly below the soft cap; among those,
            // use the least-loaded arena. Fall back to the least-loaded eligible arena when
            // every eligible arena is at or above soft (hard ceiling only applies to sticky arena above).
            int pickBelowSoft = -1;
            // Strict comparisons mean that on equal populations the lowest arena index wins.
            int pickMinBelow = int.MaxValue;
            int pickGlobalMin = -1;
            int pickGlobalMinPop = int.MaxValue;

            for (int i = 0; i < count; i++)
            {
                if (!context.ArenaEligible[i])
                    continue;

                int pop = context.ArenaPopulations[i];
                if (pop < pickGlobalMinPop)
                {
                    pickGlobalMinPop = pop;
                    pickGlobalMin = i;
                }

                // With no soft cap every eligible arena counts as below it, so this becomes a
                // plain least-loaded pick.
                if (pop < context.SoftCapPerArena && pop < pickMinBelow)
                {
                    pickMinBelow = pop;
                    pickBelowSoft = i;
                }
            }

            if (pickBelowSoft >= 0)
                return pickBelowSoft;

            if (pickGlobalMin >= 0)
                return pickGlobalMin;

            // Every arena is ineligible. Return preferred if valid, else 0.
            return ClampToRange(context.PreferredArena >= 0 ? context.PreferredArena : 0, count);
        }

        private static bool IsChoosable(PlacementContext c, int arena) =>
            arena >= 0 && arena < c.ArenaCount && c.ArenaEligible[arena];

        /// <summary>
        /// Clamps the product so a large soft cap cannot wrap into a negative hard cap;
        /// 1,500,000,000 × 2 gives int.MaxValue.
        /// </summary>
        private static int SaturatingMul(int a, int b)
        {
            long product = (long)a * b;
            return product >= int.MaxValue ? int.MaxValue : (int)product;
        }

        /// <summary>
        /// Keeps the fallback index inside 0..count-1, so an out-of-range preferred arena becomes
        /// the last arena.
        /// </summary>
        private static int ClampToRange(int v, int count) =>
            v < 0 ? 0 : (v >= count ? count - 1 : v);
    }

    /// <summary>
    /// Immutable snapshot of the arena load picture.
    /// </summary>
    public sealed class PlacementContext
    {
        public required int PlayerId { get; init; }
        public required int ArenaCount { get; init; }

        /// <summary>
        /// Population of each arena, indexed by arena.
        /// </summary>
        public required IReadOnlyList<int> ArenaPopulations { get; init; }
        public required IReadOnlyList<bool> ArenaEligible { get; init; }

        /// <summary>
        /// Party anchor arena (-1 if not in a party). The anchor wins whenever its arena is eligible.
        /// </summary>
        public int PartyArena { get; init; } = -1;

        /// <summary>
        /// Sticky arena from the player's persisted row. Honored unless its population reaches
        /// twice the soft cap or it is ineligible for admission.
        /// </summary>
        public int PreferredArena { get; init; } = -1;

        /// <summary>
        /// Soft cap per arena; selection strongly prefers arenas below this value.
        /// </summary>
        public int SoftCapPerArena { get; init; } = int.MaxValue;
    }
}
