/*
 * Maps each tier to a label and a scaling factor; undefined tier values fall back instead of
 * throwing.
 */
namespace BrileTec.Shared.Wave;

/// <summary>
/// Player-visible names and multipliers for <see cref="DifficultyTier"/>.
/// </summary>
public static class DifficultyTierMeta
{
    /// <summary>
    /// An undefined tier value is shown as "?".
    /// </summary>
    public static string GetLabel(DifficultyTier tier) => tier switch
    {
        DifficultyTier.Starter => "Starter",
        DifficultyTier.Standard => "Standard",
        DifficultyTier.Hard => "Hard",
        DifficultyTier.Brutal => "Brutal",
        DifficultyTier.Extreme => "Extreme",
        _ => "?",
    };

    /// <summary>
    /// Factors rise from 1.00 at Starter to 2.00 at Extreme; an undefined tier gets 1, the same as
    /// Starter.
    /// </summary>
    public static float GetMultiplier(DifficultyTier tier) => tier switch
    {
        DifficultyTier.Starter => 1.00f,
        DifficultyTier.Standard => 1.15f,
        DifficultyTier.Hard => 1.35f,
        DifficultyTier.Brutal => 1.60f,
        DifficultyTier.Extreme => 2.00f,
        _ => 1f,
    };
}
