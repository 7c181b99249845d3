/*
 * Maps each arena theme to a fixed scatter density profile built from literal values. Get keeps no
 * state or cache, so the same theme gives equal values on every call. The blended themes sit near
 * their parts: ForestLava's fern coverage 1.15, fern presence 0.40 and blocker count 7 each lie
 * between the Forest and Lava values.
 */
using BrileTec.Shared.Procedural;
using Stride.Core.Mathematics;

namespace BrileTec.Simulation.World;

/// <summary>
/// Data-driven scatter density per arena theme. Themes without an entry fall back to
/// <see cref="ScatterDensityProfile.Default" />.
/// </summary>
public static class ScatterThemeProfiles
{
    /// <summary>
    /// Fortress, FortressForest and WaystoneNeutral share pair count 44, pair presence 0.70, two
    /// blockers and anchor presence 0.70. Fortress and WaystoneNeutral leave out lushPropCount, so
    /// they take whatever default the ScatterDensityProfile constructor declares; FortressForest
    /// sets it to 1.
    /// </summary>
    public static ScatterDensityProfile Get(ArenaTheme theme)
    {
        // Ice and IceLava are built identically. Forest and Lava differ only in fern coverage
        // (1.35 against 1), fern presence (0.85 against 0.35) and blockers (5 against 9). A new
        // ArenaTheme value without a case here gets the default profile without any error.
        return theme switch
        {
            ArenaTheme.Fortress => new ScatterDensityProfile(
                fernCoverageMultiplier: 1.0f,
                fernPresenceProbability: 0.70f,
                fernPairCount: 44,
                fernPairPresenceProbability: 0.70f,
                fernBlockerCount: 2,
                anchorPresenceProbability: 0.70f),
            ArenaTheme.Forest => new ScatterDensityProfile(
                fernCoverageMultiplier: 1.35f,
                fernPresenceProbability: 0.85f,
                fernPairCount: 160,
                fernPairPresenceProbability: 0.60f,
                fernBlockerCount: 5,
                anchorPresenceProbability: 0.50f,
                lushPropCount: 2),
            // Held structurally empty: every fern, pair, blocker and lush count is zero.
            ArenaTheme.Ice => new ScatterDensityProfile(
                fernCoverageMultiplier: 0f,
                fernPresenceProbability: 0f,
                fernPairCount: 0,
                fernPairPresenceProbability: 1f,
                fernBlockerCount: 0,
                anchorPresenceProbability: 0.60f,
                lushPropCount: 0),
            ArenaTheme.Lava => new ScatterDensityProfile(
                fernCoverageMultiplier: 1f,
                fernPresenceProbability: 0.35f,
                fernPairCount: 160,
                fernPairPresenceProbability: 0.60f,
                fernBlockerCount: 9,
                anchorPresenceProbability: 0.50f,
                lushPropCount: 2),
            ArenaTheme.FortressForest => new ScatterDensityProfile(
                fernCoverageMultiplier: 1.0f,
                fernPresenceProbability: 0.70f,
                fernPairCount: 44,
                fernPairPresenceProbability: 0.70f,
                fernBlockerCount: 2,
                anchorPresenceProbability: 0.70f,
                lushPropCount: 1),
            ArenaTheme.FortressIce => new ScatterDensityProfile(
                fernCoverageMultiplier: 0.75f,
                fernPresenceProbability: 0.55f,
                fernPairCount: 120,
                fernPairPresenceProbability: 0.60f,
                fernBlockerCount: 4,
                anchorPresenceProbability: 0.50f,
                lushPropCount: 1),
            // Fortress values at slightly reduced fern coverage and presence.
            ArenaTheme.WaystoneNeutral => new ScatterDensityProfile(
                fernCoverageMultiplier: 0.9f,
                fernPresenceProbability: 0.60f,
                fernPairCount: 44,
                fernPairPresenceProbability: 0.70f,
                fernBlockerCount: 2,
                anchorPresenceProbability: 0.70f),
            ArenaTheme.ForestLava => new ScatterDensityProfile(
                fernCoverageMultiplier: 1.15f,
                fernPresenceProbability: 0.40f,
                fernPairCount: 160,
                fernPairPresenceProbability: 0.60f,
                fernBlockerCount: 7,
                anchorPresenceProbability: 0.50f,
                lushPropCount: 2),
            // Held structurally empty, like ice.
            ArenaTheme.IceLava => new ScatterDensityProfile(
                fernCoverageMultiplier: 0f,
                fernPresenceProbability: 0f,
                fernPairCount: 0,
                fernPairPresenceProbability: 1f,
                fernBlockerCount: 0,
                anchorPresenceProbability: 0.60f,
                lushPropCount: 0),
            _ => ScatterDensityProfile.Default
        };
    }
}
