using BrileTec.Shared.Wave;

namespace BrileTec.Simulation.Spawning;

/// <summary>
/// The published wave config of an arena together with its difficulty and reward multipliers.
/// </summary>
public readonly record struct ArenaApprovedWaveConfig(
    ArenaWaveConfig Config,
    float DifficultyMultiplier,
    float RewardMultiplier,
    bool IsSurge)
{
    /// <summary>The config of an arena with no approval yet: default waves, neutral multipliers.</summary>
    public static ArenaApprovedWaveConfig Default { get; } = new(ArenaWaveConfig.Default, 1f, 1f, false);
}
