/*
 * Resolves lake water zones for themed arenas from a fixed table of lake specs and reports the
 * ground movement multiplier at a point. Plan returns every spec that resolves against the layout.
 * TryResolveLakeForArena finds the first resolving spec for one arena. ResolveMovementMultiplier
 * builds on that lookup. No mutable state is kept, so results depend only on the layout passed in.
 */
using System;
using System.Collections.Generic;
using Stride.Core.Mathematics;

namespace BrileTec.Simulation.World;

/// <summary>
/// Plans the lake water zones of themed arenas and resolves the shallow-water movement
/// multiplier inside them.
/// </summary>
public static partial class WaterTerrainPlanner
{
    /// <summary>
    /// These indices key the LakeSpecs entries; TryResolveForestLake passes ForestLakeArenaIndex to
    /// the per-arena lookup.
    /// </summary>
    public const int ForestLakeArenaIndex = 1;
    public const int AshenHamletArenaIndex = 7;
    public const float ForestLakeRadiusX = 18f;
    public const float ForestLakeRadiusZ = 15.6f;

    /// <summary>
    /// Canonical shallow-water ground movement multiplier.
    /// </summary>
    public const float ShallowWaterMovementMultiplier = 0.6f;

    public static IReadOnlyList<WaterZone> Plan(MultiArenaLayout? multiArena)
    {
        if (multiArena is null) return EmptyZones;

        // The list is created only when the first lake resolves, so a layout without matching
        // arenas returns the shared empty array and allocates nothing.
        List<WaterZone>? lakes = null;
        for (var index = 0; index < LakeSpecs.Length; index++)
        {
            if (TryResolveLake(multiArena, LakeSpecs[index], out var lake))
            {
                (lakes ??= new List<WaterZone>(LakeSpecs.Length)).Add(lake);
            }
        }

        return lakes ?? (IReadOnlyList<WaterZone>)EmptyZones;
    }

    public static bool TryResolveForestLake(MultiArenaLayout? multiArena, out WaterZone zone) =>
        TryResolveLakeForArena(multiArena, ForestLakeArenaIndex, out zone);

    public static bool TryResolveLakeForArena(
        MultiArenaLayout? multiArena,
        int arenaIndex,
        out WaterZone zone)
    {
        if (multiArena is not null)
        {
            for (var index = 0; index < LakeSpecs.Length; index++)
            {
                // A spec whose theme check fails does not end the search; later specs for the same
                // arena are still tried, and the first that resolves wins.
                if (LakeSpecs[index].ArenaIndex != arenaIndex) continue;
                if (TryResolveLake(multiArena, LakeSpecs[index], out zone)) return true;
            }
        }

        zone = default;
        return false;
    }

    public static float ResolveMovementMultiplier(
        MultiArenaLayout? multiArena,
        int arenaIndex,
        float worldX,
        float worldZ)
    {
        // No zone / outside the zone ⇒ plain terrain walk cost (1.0).
        if (!TryResolveLakeForArena(multiArena, arenaIndex, out var zone)) return 1f;
        // Outside the zone the walk cost stays 1; inside it, the zone's multiplier applies, which
        // TryResolveLake sets to 0.6.
        return zone.Contains(worldX, worldZ, arenaIndex) ? zone.MovementMultiplier : 1f;
    }

    private static readonly WaterZone[] EmptyZones = Array.Empty<WaterZone>();

    /// <summary>
    /// A spec resolves only when its arena exists and carries the spec's theme; the lake is then
    /// placed at the arena centre plus the spec offset, with no islands.
    /// </summary>
    private static bool TryResolveLake(MultiArenaLayout multiArena, LakeSpec spec, out WaterZone zone)
    {
        int index = spec.ArenaIndex;
        // The uint cast rejects negative indices in the same compare as too-large ones, since -1
        // becomes a huge unsigned value.
        if ((uint)index >= (uint)multiArena.Arenas.Length
            || multiArena.Arenas[index] is null
            || multiArena.ArenaThemes[index] != spec.RequiredTheme)
        {
            zone = default;
            return false;
        }

        // For the forest spec, the centre is the arena centre plus (43, 0, 21), with radii 18 by
        // 15.6.
        zone = new WaterZone(index, multiArena.ArenaCenters[index] + spec.Offset, spec.RadiusX, spec.RadiusZ,
            ShallowWaterMovementMultiplier, Array.Empty<WaterIsland>());
        return true;
    }

    /// <summary>
    /// Spec order sets the order of zones returned by Plan.
    /// </summary>
    private static readonly LakeSpec[] LakeSpecs =
    {
        new LakeSpec(ForestLakeArenaIndex, ArenaTheme.Forest, new Vector3(43f, 0f, 21f), ForestLakeRadiusX, ForestLakeRadiusZ),
        new LakeSpec(AshenHamletArenaIndex, ArenaTheme.ForestLava, new Vector3(-34f, 0f, -31f), 15f, 12.6f),
    };

    private readonly record struct LakeSpec(
        int ArenaIndex,
        ArenaTheme RequiredTheme,
        Vector3 Offset,
        float RadiusX,
        float RadiusZ);
}
