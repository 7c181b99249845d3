/*
 * Describes one arena theme as immutable value records: its display text, a palette of Color4
 * values for ground, walls and foliage, its gameplay modifiers, and its lighting tuning, which is
 * grouped in ArenaLighting.
 */
namespace BrileTec.Simulation.World;

using System.Collections.Immutable;
using BrileTec.Shared.GameData;
using BrileTec.Shared.WorldObjects;
using Stride.Core.Mathematics;

/// <summary>The colors, copy, modifiers and lighting of one arena theme.</summary>
public readonly record struct ArenaThemeDescriptor(
    ArenaTheme Theme,
    string DisplayName,
    string DifficultyLabel,
    Color4 Ground,
    Color4 Wall,
    Color4 Cap,
    Color4 Pad,
    Color4 TreeLeaf,
    Color4 TreeBark,
    Color4 Bush,
    Color4 Rock,
    Color4 Accent,
    ArenaModifiers Modifiers,
    ArenaLighting Lighting);

/// <summary>Sun, ambient, exposure, torch and flame tuning of one arena theme.</summary>
public readonly record struct ArenaLighting(
    float SunScale,
    float AmbientScale,
    float ExposureOffsetStops,
    Color4? TorchColor,
    float TorchIntensityScale,
    float TorchRangeScale,
    float TorchFlickerAmount,
    float TorchFlickerSpeed,
    float FlamePower,
    float FlameHeat,
    float FlameSmoke,
    float SootStrength)
{
    /// <summary>
    /// A baseline created once and shared: exposure shifts by 0 stops, no torch color is set, soot
    /// strength is one half, and every other value is 1.
    /// </summary>
    public static ArenaLighting Standard { get; } = new(
        1,
        1,
        0,
        null,
        1,
        1,
        1,
        1,
        1,
        1,
        1,
        .5f);
}
