/*
 * Maps an arena theme to a fixed scatter density profile through a switch, and any theme not
 * listed falls back to ScatterDensityProfile.Default. A new profile is constructed on each call.
 * ScatterKeepClear reads a profile's GroveOpenness to decide whether meadows and the grove test
 * apply.
 */
using BrileTec.Shared.Procedural;

namespace BrileTec.Simulation.World;

/// <summary>One scatter density profile per <see cref="ArenaTheme"/>.</summary>
public static class ScatterThemeProfiles
{
    /// <summary>
    /// Some themes pass identical arguments, such as Ice and IceLava, so they scatter alike.
    /// </summary>
    public static ScatterDensityProfile Get(ArenaTheme theme)
    {
        return theme switch
        {
            ArenaTheme.Fortress => new ScatterDensityProfile(1.0f, 0.70f, 44, 0.7f, 4, 0.7f, 0, 0.33f),
            ArenaTheme.Forest => new ScatterDensityProfile(2.0f, 0.85f, 220, 0.6f, 7, 0.5f, 2, 0.3f),
            ArenaTheme.Ice => new ScatterDensityProfile(0.0f, 0.0f, 0, 1.0f, 0, 0.6f, 0, 0f),
            ArenaTheme.Lava => new ScatterDensityProfile(1.0f, 0.35f, 160, 0.6f, 11, 0.5f, 2, 0.32f),
            ArenaTheme.FortressForest => new ScatterDensityProfile(1.0f, 0.70f, 44, 0.7f, 4, 0.7f, 1, 0.33f),
            ArenaTheme.FortressIce => new ScatterDensityProfile(0.95f, 0.55f, 150, 0.6f, 6, 0.5f, 1, 0.34f),
            ArenaTheme.WaystoneNeutral => new ScatterDensityProfile(0.9f, 0.6f, 44, 0.7f, 4, 0.7f, 0, 0.33f),
            ArenaTheme.ForestLava => new ScatterDensityProfile(1.45f, 0.40f, 200, 0.6f, 9, 0.5f, 2, 0.35f),
            ArenaTheme.IceLava => new ScatterDensityProfile(0.0f, 0.0f, 0, 1.0f, 0, 0.6f, 0, 0f),
            ArenaTheme.ForestIce => new ScatterDensityProfile(1.6f, 0.75f, 180, 0.6f, 6, 0.55f, 1, 0.32f),
            _ => ScatterDensityProfile.Default
        };
    }
}
