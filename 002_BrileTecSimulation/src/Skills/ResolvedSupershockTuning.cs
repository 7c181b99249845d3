/*
 * Turns a supershock spec and three path ranks into one flat set of tuning values for a cast.
 * Resolve clamps each rank to 0..4, or forces 4 in god mode. It then reads per-rank tables,
 * converts charge time into ticks, scales each path's initial drawback down by that path's
 * drawback reduction, and picks a dominant path whose reduction is reported. The helpers are
 * static and keep no state.
 */
using System;
using BrileTec.Shared.GameData;

namespace BrileTec.Simulation.Skills
{
    public readonly record struct ResolvedSupershockTuning(
        int GrayBangRank,
        int RadiatPowerRank,
        int WamperRank,
        int FullChargeTicks,
        float DrawbackReduction,
        float ChannelDamageReduction,
        float MovementSpeedMultiplier,
        float RadiusMultiplier,
        float ExtraStunSeconds,
        float BurnDamageFraction,
        float WamperMinimumBenefit,
        float WamperMaximumBenefit,
        float BasicAttackBlockedUntilCharge,
        SupershockPath DominantPath)
    {
        public static ResolvedSupershockTuning Resolve(
            SupershockSpec spec,
            int grayBangRank,
            int radiatPowerRank,
            int wamperRank,
            bool godMode,
            int ticksPerSecond)
        {
            ArgumentNullException.ThrowIfNull(spec);
            int gray = ResolveRank(grayBangRank, godMode);
            int radiat = ResolveRank(radiatPowerRank, godMode);
            int wamper = ResolveRank(wamperRank, godMode);

            float radiatSpeed = Table(spec.RadiatChargeSpeedBonus, radiat);
            // Charge seconds is floored at 0.01, ticks per second at 1 and the speed bonus at 0.
            // For example, 2 s at 30 tps with a 0.5 bonus gives ceil(60 / 1.5) = 40 ticks; the
            // result is never below 1 tick.
            int chargeTicks = Math.Max(1, (int)MathF.Ceiling(
                MathF.Max(0.01f, spec.BaseChargeSeconds) * Math.Max(1, ticksPerSecond)
                / (1f + MathF.Max(0f, radiatSpeed))));

            float grayReduction = Table(spec.DrawbackReductionByRank, gray);
            float radiatReduction = Table(spec.DrawbackReductionByRank, radiat);
            float wamperReduction = Table(spec.DrawbackReductionByRank, wamper);

            // Each drawback applies only when its path has a rank. The initial penalty shrinks by
            // that path's reduction, so an extra slow of 0.5 with a 0.4 reduction becomes 0.3.
            float extraSlow = gray > 0
                ? MathF.Max(0f, spec.GrayInitialExtraSlow) * (1f - grayReduction)
                : 0f;
            float radiusPenalty = radiat > 0
                ? MathF.Max(0f, spec.RadiatInitialRadiusPenalty) * (1f - radiatReduction)
                : 0f;
            float attackBlock = wamper > 0
                ? MathF.Max(0f, spec.WamperInitialAttackBlockFraction) * (1f - wamperReduction)
                : 0f;

            SupershockPath dominant = ResolveDominantPath(gray, radiat, wamper);
            float dominantReduction = dominant switch
            {
                SupershockPath.GrayBang => grayReduction,
                SupershockPath.RadiatPower => radiatReduction,
                SupershockPath.Wamper => wamperReduction,
                _ => 0f
            };
            // Movement multiplier is 1 - baseSlow * (1 + extraSlow); a base slow of 0.4 with an
            // extra slow of 0.3 gives 0.48. Damage reduction is capped at 0.95 and the radius
            // multiplier never drops below 0.1.
            return new ResolvedSupershockTuning(
                gray, radiat, wamper,
                chargeTicks,
                dominantReduction,
                Math.Clamp(spec.BaseDamageReduction + Table(spec.GrayExtraDamageReduction, gray), 0f, 0.95f),
                Math.Clamp(1f - spec.BaseMovementSlow * (1f + extraSlow), 0f, 1f),
                Math.Clamp(1f - radiusPenalty, 0.1f, 1f),
                Table(spec.GrayExtraStunSeconds, gray),
                Table(spec.RadiatBurnDamageFraction, radiat),
                Table(spec.WamperMinimumBenefit, wamper),
                Table(spec.WamperMaximumBenefit, wamper),
                Math.Clamp(attackBlock, 0f, 1f),
                dominant);
        }

        private static int ResolveRank(int rank, bool godMode)
            => godMode ? 4 : Math.Clamp(rank, 0, 4);

        /// <summary>
        /// Ranks are 1-based. Rank 0, a null table or an empty table yields 0. A rank past the
        /// table's end reuses the last entry, so rank 4 on a 3-entry table reads values[2].
        /// </summary>
        private static float Table(float[] values, int rank)
            => rank <= 0 || values == null || values.Length == 0
                ? 0f
                : values[Math.Min(rank, values.Length) - 1];

        /// <summary>
        /// Ties go to GrayBang first, then RadiatPower, then Wamper. None is returned only when all
        /// three ranks are zero.
        /// </summary>
        private static SupershockPath ResolveDominantPath(int gray, int radiat, int wamper)
        {
            int max = Math.Max(gray, Math.Max(radiat, wamper));
            if (max <= 0) return SupershockPath.None;
            if (gray == max) return SupershockPath.GrayBang;
            if (radiat == max) return SupershockPath.RadiatPower;
            return SupershockPath.Wamper;
        }
    }
}
