/*
 * Turns status effect types into translation keys and display text through a caller-supplied
 * translate function. Key normalizes Burn and Poison to tiered keys and other effects to lowercase
 * names; Name and Rule wrap that key as "effect.{key}.name" or ".rule". GuideRule additionally
 * substitutes the neutral critical multiplier into the rule text.
 */
using System.Globalization;
using CombatCore.Status;

namespace BrileTec.Shared.UI;

/// <summary>Growing reference for clickable effect and ailment keywords.</summary>
public static class EffectKeywordCatalog
{
	// Stable display/content order.
	public static IReadOnlyList<string> GuideKeys { get; } = Array.AsReadOnly(new[] { "poison.1", "poison.2", "poison.3", "burn.1", "burn.2", "burn.3", "stun", "slow", "root", "swift", "shield", "regen", "empower", "guard", "vulnerable", "critical", "contagion", "tremor" });

	public static float DefaultCriticalMultiplier => CombatStatsComponent.Neutral.CriticalMultiplier;
	/// <summary>
	/// The multiplier is formatted with at most one decimal and invariant culture, so 2 becomes "2"
	/// and 1.5 becomes "1.5" regardless of locale.
	/// </summary>
	public static string GuideRule(string key, Func<string, string> translate) => translate($"effect.{key}.rule").Replace("{multiplier}", DefaultCriticalMultiplier.ToString("0.#", CultureInfo.InvariantCulture));
	/// <summary>
	/// Unlike Key, this does not clamp: tier 0 or 4 yields an empty numeral.
	/// </summary>
	public static string Numeral(int tier) => tier switch { 1 => "I", 2 => "II", 3 => "III", _ => "" };
	/// <summary>
	/// Tier matters only for Burn and Poison and is clamped to 1..3, so Key(Burn, 0) is "burn.1"
	/// and Key(Poison, 7) is "poison.3".
	/// </summary>
	public static string Key(StatusEffectType type, int tier = 0) => type switch
	{
		StatusEffectType.Burn => $"burn.{Math.Clamp(tier, 1, 3)}",
		StatusEffectType.Poison => $"poison.{Math.Clamp(tier, 1, 3)}",
		StatusEffectType.Swift => "swift",
		StatusEffectType.Empower => "empower",
		StatusEffectType.Guard => "guard",
		_ => type.ToString().ToLowerInvariant(),
	};
	public static string Name(StatusEffectType type, int tier, Func<string, string> translate)
		=> translate($"effect.{Key(type, tier)}.name");
	public static string Rule(StatusEffectType type, int tier, Func<string, string> translate)
		=> translate($"effect.{Key(type, tier)}.rule");
}
