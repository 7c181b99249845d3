/*
 * Computes the ground height at a point in one of ten arenas as a base offset, plus seeded relief
 * noise that fades out inside enclosed rooms, plus the layout's terrain height. Room rectangles
 * come from running the build environment analyzer once per layout with no towers. The rooms are
 * grouped by arena and cached in a weak table keyed by the layout, so they live only as long as
 * that layout object.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Procedural;
using BrileTec.Simulation.Building;

namespace BrileTec.Simulation.World;

public static class WorldObjectGround
{
    public const float BaseHeight = 0.07f;
    public const float ReliefFrequency = 0.055f;
    public const float ReliefAmplitude = 0.425f;

    private static readonly ulong Seed = DeterministicRng.HashSeed("ground", 0);
    /// <summary>
    /// Entries are keyed by object reference, so a layout changed in place keeps the plan built on
    /// its first use.
    /// </summary>
    private static readonly ConditionalWeakTable<MultiArenaLayout, GroundPlan> Plans = new();

    public static float Sample(MultiArenaLayout world, int arenaIndex, float x, float z)
    {
        // A missing layout yields zero, not BaseHeight.
        if (world is null)
            return 0f;
        if ((uint)arenaIndex >= 10)
            throw new ArgumentOutOfRangeException(nameof(arenaIndex));
        var plan = Plans.GetValue(world, CreatePlan);
        var clearance = 0f;
        foreach (var room in plan.RoomsByArena[arenaIndex])
        {
            // Each half-size is shrunk by 6, and rooms under 2 on either shrunk axis are skipped.
            // The signed distance is positive inside the shrunk rectangle, and a smoothstep over 3
            // units maps it to 0..1. Example: a 20 by 20 room gives inner 4, and a point 2.5 off
            // center in x gives distance 1.5, t 0.5 and clearance 0.5, which halves the noise
            // there.
            var innerX = MathF.Abs(room.Size.X) * 0.5f - 6f;
            var innerZ = MathF.Abs(room.Size.Y) * 0.5f - 6f;
            if (innerX < 2f || innerZ < 2f)
                continue;
            var distance = MathF.Min(innerX - MathF.Abs(x - room.Center.X), innerZ - MathF.Abs(z - room.Center.Y));
            var t = Math.Clamp(distance / 3f, 0f, 1f);
            // Overlapping rooms keep the strongest clearance; they do not add up.
            clearance = MathF.Max(clearance, t * t * (3f - 2f * t));
        }
        return BaseHeight
             + EnvironmentNoise.SampleHeight(x, z, Seed, ReliefFrequency, ReliefAmplitude) * (1f - clearance)
             + TerrainHeight.Sample(world, arenaIndex, x, z);
    }

    static GroundPlan CreatePlan(MultiArenaLayout world)
    {
        var grids = new NavigationGrid[10];
        for (var index = 0; index < grids.Length; index++)
            grids[index] = new NavigationGrid(2.5f, world.Arenas[index], 0f, world.ArenaCenters[index]);
        var snapshot = BuildEnvironmentAnalyzer.Analyze(
            Array.Empty<TowerState>(),
            index => grids[index],
            index => world.Arenas[index].Walls,
            grids.Length,
            index => world.Arenas[index].WallRoles,
            index => world.Arenas[index].Doors);
        return new GroundPlan(snapshot.EnclosedAreaOcclusions);
    }

    sealed class GroundPlan
    {
        public readonly BuildEnclosedAreaOcclusionSnapshot[][] RoomsByArena;
        public GroundPlan(IReadOnlyList<BuildEnclosedAreaOcclusionSnapshot> rooms)
        {
            var grouped = new List<BuildEnclosedAreaOcclusionSnapshot>[10];
            foreach (var room in rooms)
                if ((uint)room.ArenaIndex < 10)
                    (grouped[room.ArenaIndex] ??= new()).Add(room);
            RoomsByArena = new BuildEnclosedAreaOcclusionSnapshot[10][];
            for (var index = 0; index < RoomsByArena.Length; index++)
                RoomsByArena[index] = grouped[index]?.ToArray() ?? [];
        }
    }
}
