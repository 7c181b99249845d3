/*
 * Keeps one presentation and gameplay descriptor per arena theme, looked up by the theme's integer
 * value. A built-in default table is served until Apply builds a copy in which each data-defined
 * theme with an in-range Id replaces its slot, so the data only needs the themes it changes. Get
 * and All always read whichever array is current. Hex and ToLighting turn the data's colour
 * strings and optional lighting block into engine values.
 */
using System;
using System.Collections.Generic;
using Stride.Core.Mathematics;

namespace BrileTec.Simulation.World;

/// <summary>
/// The neutral presentation baseline. Matches the colours the arenas already
/// shipped with, so a build without an ArenaThemes.json looks unchanged and
/// that data file only ever has to name the themes it changes.
/// </summary>
public static class ArenaThemeCatalog
{
    /// <summary>
    /// Get and Apply index this array by the theme's integer value, so entry order has to follow
    /// the ArenaTheme numbering.
    /// </summary>
    static readonly ArenaThemeDescriptor[] s_defaults = new[]
    {
        new ArenaThemeDescriptor(ArenaTheme.Fortress, "Starter Outpost", "Standard",
            C(122,112,94), C(94,100,112), C(128,136,148), C(196,232,250),
            C(120,118,90), C(138,120,98), C(108,106,80), C(148,140,124), C(186,204,224),
            new ArenaModifiers(1f, 1f, 1f, 1f),
            // The old dedicated torch purpose reads best warm.
            ArenaLighting.Standard with { TorchColor = C(255,178,107) }),
        new ArenaThemeDescriptor(ArenaTheme.Forest, "Forest Lake", "Verdant",
            C(102,128,94), C(90,106,92), C(126,140,120), C(132,224,170),
            C(106,138,88), C(142,122,90), C(106,138,90), C(133,128,108), C(112,218,138),
            new ArenaModifiers(1.4f, 1f, 1f, 1f), ArenaLighting.Standard),
        new ArenaThemeDescriptor(ArenaTheme.Ice, "Frostwatch Redoubt", "First Watch expedition",
            C(138,154,166), C(86,100,114), C(128,142,154), C(160,236,248),
            C(162,174,182), C(126,132,142), C(152,164,172), C(147,160,170), C(128,220,250),
            new ArenaModifiers(1.2f, 1.35f, 0.85f, 1f), ArenaLighting.Standard),
        new ArenaThemeDescriptor(ArenaTheme.Lava, "Lava Throne", "Infernal",
            C(126,84,66), C(106,80,72), C(138,106,88), C(248,168,96),
            C(94,64,50), C(80,60,52), C(92,62,50), C(64,56,54), C(250,138,66),
            new ArenaModifiers(1.3f, 1.1f, 1f, 1.4f), ArenaLighting.Standard),
        new ArenaThemeDescriptor(ArenaTheme.FortressForest, "Green Bastion", "Wild Stone",
            C(110,128,96), C(90,102,96), C(126,138,132), C(160,228,198),
            C(110,138,92), C(138,118,88), C(108,128,88), C(138,132,116), C(142,214,162),
            new ArenaModifiers(1.18f, 1f, 1f, 1f), ArenaLighting.Standard),
        new ArenaThemeDescriptor(ArenaTheme.FortressIce, "Frosthold Village", "Cold Stone",
            C(130,144,142), C(90,100,112), C(126,136,146), C(176,232,248),
            C(150,160,158), C(126,126,132), C(134,146,142), C(144,150,152), C(154,210,238),
            new ArenaModifiers(1.1f, 1.15f, 0.92f, 1f), ArenaLighting.Standard),
        new ArenaThemeDescriptor(ArenaTheme.WaystoneNeutral, "Waystone Court", "Balanced",
            C(118,124,98), C(92,102,106), C(132,140,136), C(190,220,210),
            C(122,138,96), C(136,118,92), C(118,128,90), C(138,135,120), C(188,214,188),
            new ArenaModifiers(1.08f, 1.05f, 1f, 1.05f), ArenaLighting.Standard),
        new ArenaThemeDescriptor(ArenaTheme.ForestLava, "Ashen Hamlet", "Smolder",
            C(122,98,72), C(98,92,72), C(134,118,92), C(226,174,94),
            C(108,102,62), C(112,88,60), C(110,86,60), C(92,82,66), C(220,172,84),
            new ArenaModifiers(1.24f, 1.05f, 1f, 1.18f), ArenaLighting.Standard),
        new ArenaThemeDescriptor(ArenaTheme.IceLava, "Outpost Undercroft", "First Watch dungeon",
            C(116,98,94), C(100,92,102), C(138,128,130), C(222,190,164),
            C(126,116,112), C(104,90,88), C(116,98,94), C(112,104,108), C(222,178,156),
            new ArenaModifiers(1.18f, 1.18f, 0.92f, 1.18f), ArenaLighting.Standard),
        new ArenaThemeDescriptor(ArenaTheme.ForestIce, "Rimewood Hollow", "Frost Grove",
            C(116,136,128), C(88,102,106), C(128,142,146), C(170,230,236),
            C(96,132,118), C(120,110,96), C(104,132,116), C(140,150,152), C(150,214,222),
            new ArenaModifiers(1.22f, 1.1f, 0.95f, 1.08f), ArenaLighting.Standard),
    };

    /// <summary>
    /// Starts as the very same array as s_defaults; Apply publishes a fresh array instead of
    /// writing into this one, so the defaults stay untouched for later calls.
    /// </summary>
    static ArenaThemeDescriptor[] s_descriptors = s_defaults;

    /// <summary>
    /// Callers that kept the list from an earlier read still see the old table after Apply swaps in
    /// a new one.
    /// </summary>
    public static IReadOnlyList<ArenaThemeDescriptor> All => s_descriptors;

    public static ArenaThemeDescriptor Get(ArenaTheme theme)
    {
        // A theme value outside the table falls back to entry 0 instead of throwing; with ten
        // entries, (ArenaTheme)12 returns the first descriptor.
        int index = (int)theme;
        return index < 0 || index >= s_descriptors.Length ? s_descriptors[0] : s_descriptors[index];
    }

    public static void Apply(BrileTec.Shared.GameData.GameDataCatalog catalog)
    {
        // A null or empty catalog keeps whatever is current, so an earlier Apply stays in effect
        // rather than reverting to defaults.
        if (catalog == null || catalog.ArenaThemes.Count == 0)
            return;

        // Each Apply starts from the defaults, not from the last applied table, so a theme removed
        // from the data goes back to its built-in values.
        var next = (ArenaThemeDescriptor[])s_defaults.Clone();
        foreach (var definition in catalog.ArenaThemes.Values)
        {
            // Ids outside the table are dropped silently; if two definitions share an Id, the one
            // enumerated later overwrites the earlier.
            if (definition.Id < 0 || definition.Id >= next.Length)
                continue;
            var m = definition.Modifiers;
            // The whole descriptor is replaced, not merged, so any colour missing or malformed in
            // the data becomes magenta through Hex rather than keeping its default.
            next[definition.Id] = new ArenaThemeDescriptor(
                (ArenaTheme)definition.Id,
                definition.Name,
                definition.DifficultyLabel,
                Hex(definition.Ground),
                Hex(definition.Wall),
                Hex(definition.Cap),
                Hex(definition.Pad),
                Hex(definition.TreeLeaf),
                Hex(definition.TreeBark),
                Hex(definition.Bush),
                Hex(definition.Rock),
                Hex(definition.Accent),
                new ArenaModifiers(m.EnemyHealthMultiplier, m.EnemySpeedMultiplier,
                    m.TowerRangeMultiplier, m.EnemyDamageMultiplier),
                ToLighting(definition.Lighting));
        }
        // One reference assignment makes the complete new table visible at once.
        s_descriptors = next;
    }

    static ArenaLighting ToLighting(BrileTec.Shared.GameData.ArenaThemeLighting lighting)
    {
        // A theme with no lighting block gets the standard lighting.
        if (lighting == null) return ArenaLighting.Standard;
        // A null or empty torch colour stays null instead of going through Hex, so it never turns
        // into magenta.
        return new ArenaLighting(
            lighting.SunScale,
            lighting.AmbientScale,
            lighting.ExposureOffsetStops,
            string.IsNullOrEmpty(lighting.TorchColor) ? null : Hex(lighting.TorchColor),
            lighting.TorchIntensityScale,
            lighting.TorchRangeScale,
            lighting.TorchFlickerAmount,
            lighting.TorchFlickerSpeed,
            lighting.FlamePower,
            lighting.FlameHeat,
            lighting.FlameSmoke,
            lighting.SootStrength);
    }

    /// <summary>Parses the "#RRGGBB" strings the theme data uses.</summary>
    static Color4 Hex(string value)
    {
        // Accepts only '#' followed by exactly six hex digits; "#7A705E" gives r=122, g=112, b=94,
        // while "#FFF" or an eight-digit value fails the length check.
        if (value is { Length: 7 } && value[0] == '#'
            && byte.TryParse(value.AsSpan(1, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out byte r)
            && byte.TryParse(value.AsSpan(3, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out byte g)
            && byte.TryParse(value.AsSpan(5, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out byte b))
            return C(r, g, b);
        // Every rejected string, including null, lands here.
        return new Color4(1f, 0f, 1f, 1f); // magenta: a bad value is obvious in a screenshot
    }

    /// <summary>
    /// Scales each byte to 0..1 with opaque alpha; 255 becomes 1.0 and 128 about 0.502.
    /// </summary>
    static Color4 C(byte r, byte g, byte b) => new(r / 255f, g / 255f, b / 255f, 1f);
}
