namespace BrileTec.Shared.UI;

using CombatCore.Status;

/// <summary>
/// Guide text prints the multiplier with format 0.#, so 1.5 reads as 1.5, 2.0 as 2 and 1.75 as 1.8.
/// </summary>
public static class EffectKeywordCatalog
{
    // Displayed from the same neutral stats component the simulation builds from,
    // under invariant culture, so a tuning change cannot leave the guide lying.
    public static float DefaultCriticalMultiplier =>
        CombatCore.Stats.CombatStatsComponent.Neutral.CriticalMultiplier;

    /// <summary>
    /// Resolves a focus-font rule and pins its {multiplier} to the live authored
    /// value, so retuning the stat cannot leave the guide lying about the damage.
    /// </summary>
    public static string GuideRule(string key, Func<string, string> translate) =>
        translate("effect." + key + ".rule").Replace(
            "{multiplier}",
            DefaultCriticalMultiplier.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// Only tiers 1 to 3 have numerals; any other tier yields an empty string.
    /// </summary>
    public static string Numeral(int tier)
    {
        return tier switch
        {
            1 => "I",
            2 => "II",
            3 => "III",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Poison and burn clamp tier to 1..3, so the default tier 0 gives poison.1 and tier 5 gives
    /// poison.3. Other types ignore tier; unlisted ones fall back to the lower-cased enum name, so
    /// renaming a member changes its key.
    /// </summary>
    public static string Key(StatusEffectType type, int tier = 0)
    {
        return type switch
        {
            StatusEffectType.Poison => $"poison.{Math.Clamp(tier, 1, 3)}",
            StatusEffectType.Burn => $"burn.{Math.Clamp(tier, 1, 3)}",
            StatusEffectType.Speed => "swift",
            StatusEffectType.AttackUp => "empower",
            StatusEffectType.Defend => "guard",
            _ => type.ToString().ToLowerInvariant()
        };
    }

    public static string Name(StatusEffectType type, int tier, Func<string, string> translate) =>
        translate("effect." + Key(type, tier) + ".name");

    public static string Rule(StatusEffectType type, int tier, Func<string, string> translate) =>
        translate("effect." + Key(type, tier) + ".rule");

    public static IReadOnlyList<string> GuideKeys { get; } = Array.AsReadOnly(new[]
    {
        "poison.1", "poison.2", "poison.3", "burn.1", "burn.2", "burn.3",
        "stun", "slow", "root", "swift", "shield", "regen", "empower", "guard",
        "vulnerable", "critical", "contagion", "tremor"
    });
}
