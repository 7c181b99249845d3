/*
 * Works out one spawned creature's final health, damage and speed for a wave, starting from base
 * values and multiplying in player-count, wave, arena, archetype, modifier and approved-config
 * factors. Health and damage scale without an upper bound, while speed is built up as a unitless
 * factor and clamped to 0.5–1.3 only at the end before it is applied to base speed. The returned
 * plan keeps both the raw inputs and the final values.
 */
using System;

namespace BrileTec.Simulation.Spawning;

/// <summary>
/// Base fields hold the unscaled input values and Final fields the results; IsBoss is filled from
/// the archetype's boss flag.
/// </summary>
internal readonly record struct WaveSpawnStatPlan(
    int WaveNumber,
    int CreatureTemplateId,
    string CreatureName,
    string ArchetypePrefix,
    bool IsBoss,
    bool ForceMiniBoss,
    bool AppliesArenaConfig,
    BrileTec.Shared.Wave.WaveModifier Modifier,
    float BaseHealth,
    float FinalHealth,
    float BaseDamage,
    float FinalDamage,
    float BaseSpeed,
    float FinalSpeed);

internal static class WaveSpawnStatPlanner
{
    // Keep difficulty speed gains intentionally flatter than health/damage.
    internal const float MinSpeedFactor = 0.5f;
    internal const float MaxSpeedFactor = 1.3f;
    private const float SwiftModifierSpeed = 1.25f;

    public static WaveSpawnStatPlan Build(WaveSpawnStatInputs inputs)
    {
        float health = WaveDifficultyPolicy.ApplyMultiplayerHealthScaling(
            inputs.BaseHealth,
            inputs.PlayerCountAtWaveStart,
            inputs.MultiplayerHealthScale,
            inputs.HealthTiers);
        float damage = inputs.BaseDamage;
        float speedFactor = 1.0f;

        health = WaveDifficultyPolicy.ApplyWaveProgressionScale(health, inputs.WaveNumber, 0.05f);
        damage = WaveDifficultyPolicy.ApplyWaveProgressionScale(damage, inputs.WaveNumber, 0.04f);
        speedFactor = WaveDifficultyPolicy.ApplyWaveProgressionScale(speedFactor, inputs.WaveNumber, 0.01f);

        health *= inputs.ArenaHealthMultiplier;
        damage *= inputs.ArenaDamageMultiplier;
        speedFactor *= inputs.ArenaSpeedMultiplier;

        health *= inputs.ArchetypeHealthMultiplier;
        damage *= inputs.ArchetypeDamageMultiplier;
        // Under Swift the archetype speed multiplier is raised to at least 1.25, so an archetype
        // at 0.8 moves as if at 1.25, while one at 1.4 keeps 1.4.
        speedFactor *= inputs.Modifier == BrileTec.Shared.Wave.WaveModifier.Swift
            ? MathF.Max(inputs.ArchetypeSpeedMultiplier, SwiftModifierSpeed)
            : inputs.ArchetypeSpeedMultiplier;

        switch (inputs.Modifier)
        {
            case BrileTec.Shared.Wave.WaveModifier.Tanky:
                health *= MaxSpeedFactor;
                break;
            case BrileTec.Shared.Wave.WaveModifier.MiniBoss:
                // A MiniBoss wave boosts stats only for spawns flagged ForceMiniBoss; other
                // creatures in that wave are unchanged.
                if (inputs.ForceMiniBoss)
                {
                    health *= 1.5f;
                    damage *= 1.2f;
                }
                break;
        }

        if (inputs.WaveNumber == 13)
        {
            health *= 1.15f;
        }

        // Boss archetypes skip the approved arena config and difficulty multiplier entirely.
        bool appliesArenaConfig = !inputs.ArchetypeIsBoss;
        if (appliesArenaConfig)
        {
            BrileTec.Shared.Wave.ArenaWaveConfig config =
                BrileTec.Shared.Wave.ArenaWaveConfig.Clamp(inputs.ApprovedConfig);
            // Flooring at 0.01 means a zero or negative difficulty still leaves health and damage
            // positive.
            float difficultyMultiplier = Math.Max(0.01f, inputs.ApprovedDifficultyMultiplier);
            health *= config.HealthMultiplier * difficultyMultiplier;
            damage *= config.DamageMultiplier * difficultyMultiplier;
            speedFactor *= config.SpeedMultiplier;
        }

        float baseSpeed = inputs.BaseSpeed;
        // The clamp bounds all stacked speed factors together: a factor of 1.5 with base speed 4
        // gives 4 × 1.3 = 5.2.
        float finalSpeed = baseSpeed * Math.Clamp(speedFactor, MinSpeedFactor, MaxSpeedFactor);
        return new WaveSpawnStatPlan(
            inputs.WaveNumber,
            inputs.CreatureTemplateId,
            inputs.CreatureName,
            inputs.ArchetypePrefix,
            inputs.ArchetypeIsBoss,
            inputs.ForceMiniBoss,
            appliesArenaConfig,
            inputs.Modifier,
            inputs.BaseHealth,
            health,
            inputs.BaseDamage,
            damage,
            inputs.BaseSpeed,
            finalSpeed);
    }
}
