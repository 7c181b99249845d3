/*
 * Turns one creature's base health, damage and speed into its adjusted values for a wave spawn by
 * passing them through a fixed chain of factors. Health first gets player-count scaling, then all
 * three stats get wave progression scaling with a rate per stat. Next come arena and archetype
 * multipliers, the wave modifier, a wave-13 health bump and, for non-boss archetypes only, the
 * clamped approved config and difficulty multiplier. Every step after the policy calls is a plain
 * multiplication, so their order changes the result only by float rounding. The plan keeps both
 * base and adjusted values and records whether approval was applied.
 */
using System;
using BrileTec.Shared.Wave;

namespace BrileTec.Simulation.Spawning;

/// <summary>
/// Pure wave spawn stat math: approved config, difficulty approval, wave progression,
/// multiplayer HP scaling, wave modifiers, and skipping the approval multiplier for bosses.
/// This class does NO random sampling, soul calculation, or simulation state mutation.
/// </summary>
internal static class WaveSpawnStatPlanner
{
    public static WaveSpawnStatPlan Build(WaveSpawnStatInputs inputs)
    {
        // 1. Base creature stats: Wave Progression Scale
        float adjustedHealth = inputs.BaseHealth;
        float adjustedDamage = inputs.BaseDamage;
        float adjustedSpeed = inputs.BaseSpeed;

        // Health is scaled for the player count before the progression call, so progression
        // receives the already player-adjusted health; damage and speed get no player-count
        // scaling.
        adjustedHealth = WaveDifficultyPolicy.ApplyMultiplayerHealthScaling(
            adjustedHealth,
            inputs.PlayerCountAtWaveStart,
            inputs.MultiplayerHealthScale,
            inputs.HealthTiers);
        // Each stat passes its own rate to the shared progression function, with health given the
        // largest rate and speed the smallest.
        adjustedHealth = WaveDifficultyPolicy.ApplyWaveProgressionScale(adjustedHealth, inputs.WaveNumber, 0.05f);
        adjustedDamage = WaveDifficultyPolicy.ApplyWaveProgressionScale(adjustedDamage, inputs.WaveNumber, 0.04f);
        adjustedSpeed = WaveDifficultyPolicy.ApplyWaveProgressionScale(adjustedSpeed, inputs.WaveNumber, 0.01f);

        // 2. Combine Arena Multipliers + Archetype Multipliers
        adjustedHealth *= inputs.ArenaHealthMultiplier;
        adjustedDamage *= inputs.ArenaDamageMultiplier;
        adjustedSpeed *= inputs.ArenaSpeedMultiplier;

        adjustedHealth *= inputs.ArchetypeHealthMultiplier;
        adjustedDamage *= inputs.ArchetypeDamageMultiplier;
        adjustedSpeed *= inputs.ArchetypeSpeedMultiplier;

        // 3. Wave Modifier Application
        switch (inputs.Modifier)
        {
            case WaveModifier.Swift:
                adjustedSpeed *= 1.25f;
                break;
            case WaveModifier.Armored:
                adjustedHealth *= 1.30f;
                break;
            // MiniBossWave changes stats only when ForceMiniBoss is set, and any modifier not
            // listed here leaves the stats unchanged.
            case WaveModifier.MiniBossWave:
                if (inputs.ForceMiniBoss)
                {
                    adjustedHealth *= 1.5f;
                    adjustedDamage *= 1.2f;
                }

                break;
        }

        // Wave 13 gets an extra 15% health whatever the modifier or boss status, so 200 health
        // becomes 230.
        if (inputs.WaveNumber == 13)
            adjustedHealth *= 1.15f;

        // Boss archetypes skip the whole approval block, and the flag is stored in the plan so
        // callers can see which path was taken.
        bool applyApprovalMultiplier = !inputs.ArchetypeIsBoss;
        if (applyApprovalMultiplier)
        {
            var approved = ArenaWaveConfig.Clamp(inputs.ApprovedConfig);
            // Flooring the difficulty multiplier at 0.01 stops a zero or negative value from
            // zeroing or flipping stats; for example, 0 combined with an approved health
            // multiplier of 1.2 scales health by 0.012. Speed gets only the approved speed
            // multiplier, not the difficulty multiplier.
            float safeMultiplier = Math.Max(0.01f, inputs.ApprovedDifficultyMultiplier);
            adjustedHealth *= approved.HealthMultiplier * safeMultiplier;
            adjustedDamage *= approved.DamageMultiplier * safeMultiplier;
            adjustedSpeed *= approved.SpeedMultiplier;
        }

        return new WaveSpawnStatPlan(
            inputs.WaveNumber,
            inputs.CreatureTemplateId,
            inputs.CreatureName,
            inputs.ArchetypePrefix,
            inputs.ArchetypeIsBoss,
            inputs.ForceMiniBoss,
            applyApprovalMultiplier,
            inputs.Modifier,
            inputs.BaseHealth,
            adjustedHealth,
            inputs.BaseDamage,
            adjustedDamage,
            inputs.BaseSpeed,
            adjustedSpeed);
    }
}
