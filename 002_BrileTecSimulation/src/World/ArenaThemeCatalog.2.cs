/*
 * Keeps one appearance-and-rules descriptor per arena theme, stored at the position matching the
 * theme's integer value. It starts from built-in defaults. Readers go through Get or All, and both
 * read whichever array s_descriptors currently points to. Apply builds a new array from a copy of
 * the defaults, overlays entries from game data, and then swaps the reference. Hex and ToLighting
 * turn the game data's strings and optional lighting block into engine colors and lighting values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BrileTec.Shared.GameData;
using BrileTec.Simulation.World;
using Stride.Core.Mathematics;
using Color4 = Stride.Core.Mathematics.Color4;

namespace BrileTec.Simulation.World;

public static class ArenaThemeCatalog
{
    private static readonly ArenaThemeDescriptor[] s_defaults =
    [
        new(ArenaTheme.Fortress, "Starter Outpost", "Standard", C(122,112,94), C(94,100,112), C(128,136,148), C(196,232,250), C(120,118,90), C(138,120,98), C(108,106,80), C(148,140,124), C(186,204,224), new(1,1,1,1), ArenaLighting.Standard with { TorchColor = C(255,178,107) }),
        new(ArenaTheme.Forest, "Forest Lake", "Verdant", C(102,128,94), C(90,106,92), C(126,140,120), C(132,224,170), C(106,138,88), C(142,122,90), C(106,138,90), C(133,128,108), C(112,218,138), new(1.4f,1,1,1), ArenaLighting.Standard),
        new(ArenaTheme.Ice, "Frostwatch Redoubt", "First Watch expedition", C(138,154,166), C(86,100,114), C(128,142,154), C(160,236,248), C(162,174,182), C(126,132,142), C(152,164,172), C(147,160,170), C(128,220,250), new(1.2f,1.35f,0.85f,1), ArenaLighting.Standard),
        new(ArenaTheme.Lava, "Lava Throne", "Infernal", C(126,84,66), C(106,80,72), C(138,106,88), C(248,168,96), C(94,64,50), C(80,60,52), C(92,62,50), C(64,56,54), C(250,138,66), new(1.3f,1.1f,1,1.4f), ArenaLighting.Standard),
        new(ArenaTheme.FortressForest, "Green Bastion", "Wild Stone", C(110,128,96), C(90,102,96), C(126,138,132), C(160,228,198), C(110,138,92), C(138,118,88), C(108,128,88), C(138,132,116), C(142,214,162), new(1.18f,1,1,1), ArenaLighting.Standard),
        new(ArenaTheme.FortressIce, "Frosthold Village", "Cold Stone", C(130,144,142), C(90,100,112), C(126,136,146), C(176,232,248), C(150,160,158), C(126,126,132), C(134,146,142), C(144,150,152), C(154,210,238), new(1.1f,1.15f,0.92f,1), ArenaLighting.Standard),
        new(ArenaTheme.WaystoneNeutral, "Waystone Court", "Balanced", C(118,124,98), C(92,102,106), C(132,140,136), C(190,220,210), C(122,138,96), C(136,118,92), C(118,128,90), C(138,135,120), C(188,214,188), new(1.08f,1.05f,1,1.05f), ArenaLighting.Standard),
        new(ArenaTheme.ForestLava, "Ashen Hamlet", "Smolder", C(122,98,72), C(98,92,72), C(134,118,92), C(226,174,94), C(108,102,62), C(112,88,60), C(110,86,60), C(92,82,66), C(220,172,84), new(1.24f,1.05f,1,1.18f), ArenaLighting.Standard),
        new(ArenaTheme.IceLava, "Outpost Undercroft", "First Watch dungeon", C(116,98,94), C(100,92,102), C(138,128,130), C(222,190,164), C(126,116,112), C(104,90,88), C(116,98,94), C(112,104,108), C(222,178,156), new(1.18f,1.18f,0.92f,1.18f), ArenaLighting.Standard)
    ];

    private static ArenaThemeDescriptor[] s_descriptors = s_defaults;
    public static IReadOnlyList<ArenaThemeDescriptor> All => s_descriptors;
    /// <summary>
    /// Casting to uint turns a negative index into a huge value, so a single comparison rejects
    /// both ends; for example, theme -1 or 99 returns descriptors[0]. The array is read once into a
    /// local so a concurrent Apply cannot swap it between the bounds check and the index.
    /// </summary>
    public static ArenaThemeDescriptor Get(ArenaTheme theme) { int i = (int)theme; var descriptors = s_descriptors; return descriptors[(uint)i < descriptors.Length ? i : 0]; }

    public static void Apply(GameDataCatalog? catalog)
    {
        // A null or empty catalog returns early and keeps whatever is current, including an
        // earlier Apply's result, rather than resetting to defaults.
        if (catalog is null || catalog.ArenaThemes.Count == 0) return;
        // Cloning leaves s_defaults untouched, so each Apply starts from the built-in values and
        // not from a previous override.
        var next = (ArenaThemeDescriptor[])s_defaults.Clone();
        foreach (var t in catalog.ArenaThemes.Values)
        {
            // Ids outside the default array are skipped, so game data can replace themes but never
            // add one; with duplicate ids, the last one enumerated wins.
            if (t.Id < 0 || t.Id >= next.Length) continue;
            next[t.Id] = new((ArenaTheme)t.Id, t.Name, t.DifficultyLabel, Hex(t.Ground), Hex(t.Wall), Hex(t.Cap), Hex(t.Pad), Hex(t.TreeLeaf), Hex(t.TreeBark), Hex(t.Bush), Hex(t.Rock), Hex(t.Accent),
                new(t.Modifiers.EnemyHealthMultiplier, t.Modifiers.EnemySpeedMultiplier, t.Modifiers.TowerRangeMultiplier, t.Modifiers.EnemyDamageMultiplier),
                ToLighting(t.Lighting));
        }
        // A single reference assignment publishes the whole new table at once.
        s_descriptors = next;
    }

    private static ArenaLighting ToLighting(ArenaThemeLighting? lighting)
    {
        // Without a lighting block the theme uses standard lighting, not the torch tint some
        // defaults carry.
        if (lighting is null) return ArenaLighting.Standard;
        // An empty or missing torch color becomes null instead of a parsed color.
        return new ArenaLighting(lighting.SunScale, lighting.AmbientScale, lighting.ExposureOffsetStops, string.IsNullOrEmpty(lighting.TorchColor) ? null : Hex(lighting.TorchColor!), lighting.TorchIntensityScale, lighting.TorchRangeScale, lighting.TorchFlickerAmount, lighting.TorchFlickerSpeed, lighting.FlamePower, lighting.FlameHeat, lighting.FlameSmoke, lighting.SootStrength);
    }

    /// <summary>
    /// Only "#RRGGBB" with exactly seven characters parses; for example, "#FF8000" gives (1, 0.502,
    /// 0, 1). "#FFF", "#RRGGBBAA" or bad digits all fall back to opaque magenta.
    /// </summary>
    private static Color4 Hex(string value) =>
        value is { Length: 7 } &&
        value[0] == '#' &&
        byte.TryParse(value.AsSpan(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte r) &&
        byte.TryParse(value.AsSpan(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte g) &&
        byte.TryParse(value.AsSpan(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte b)
            ? C(r, g, b)
            : new Color4(1f, 0f, 1f, 1f);

    /// <summary>
    /// Alpha is always 1; for example, C(255,178,107) gives (1, 0.698, 0.420, 1).
    /// </summary>
    private static Color4 C(byte r, byte g, byte b) => new(r / 255f, g / 255f, b / 255f, 1f);
}
