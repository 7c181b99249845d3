namespace BrileTec.Shared.Wave
{
    /// <summary>
    /// Difficulty tiers for waves.
    /// </summary>
    public enum DifficultyTier : byte
    {
        Starter,
        Standard,
        Hard,
        Brutal,
        Extreme
    }

    /// <summary>
    /// States for the wave progression system.
    /// </summary>
    public enum WaveState : byte
    {
        Idle,
        Spawning,
        Active,
        Completed
    }
}
