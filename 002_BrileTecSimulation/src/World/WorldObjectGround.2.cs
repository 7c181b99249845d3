/*
 * Computes ground height at a point in one arena from a base offset, noise relief and terrain
 * height, flattening the relief inside enclosed rooms. The room list is built once per layout by
 * running the build environment analyzer over every arena's walls, roles and doors, and is held
 * weakly so it can be collected along with the layout.
 */
using System.Runtime.CompilerServices;
using BrileTec.Shared.Procedural;
using BrileTec.Simulation.Building;

namespace BrileTec.Simulation.World;

/// <summary>Final ground presentation surface for canonical world objects.</summary>
public static class WorldObjectGround
{
    static readonly ulong Seed = DeterministicRng.HashSeed("ground", 0);
    static readonly ConditionalWeakTable<MultiArenaLayout, GroundPlan> Plans = new();
    public const float BaseHeight = .07f;
    public const float ReliefFrequency = .055f;
    public const float ReliefAmplitude = .425f;

    public static float Sample(MultiArenaLayout? world, int arenaIndex, float x, float z)
    {
        if (world is null) return 0;
        // The unsigned cast also rejects negative indices, so only arenas 0 to 9 are accepted.
        if ((uint)arenaIndex >= 10) throw new ArgumentOutOfRangeException(nameof(arenaIndex));
        var plan = Plans.GetValue(world, CreatePlan);
        float carve = 0;
        foreach (var room in plan.Rooms)
        {
            if (room.ArenaIndex != arenaIndex) continue;
            // Each room shrinks by 6 units per side and is skipped when a half extent drops below
            // 2; edge is the depth inside that inner rectangle, smoothstepped over 3 units, e.g. a
            // 20 by 30 room gives hx 4, so 1 unit from centre removes the relief and 2.5 units off
            // keeps half.
            float hx = MathF.Abs(room.Size.X) * .5f - 6;
            float hz = MathF.Abs(room.Size.Y) * .5f - 6;
            if (hx < 2 || hz < 2) continue;
            float edge = MathF.Min(hx - MathF.Abs(x - room.Center.X), hz - MathF.Abs(z - room.Center.Y));
            float t = Math.Clamp(edge / 3, 0, 1);
            carve = MathF.Max(carve, t * t * (3 - 2 * t));
        }
        return BaseHeight + EnvironmentNoise.SampleHeight(x, z, Seed, ReliefFrequency, ReliefAmplitude) * (1 - carve) + TerrainHeight.Sample(world, arenaIndex, x, z);
    }

    static GroundPlan CreatePlan(MultiArenaLayout world)
    {
        // Builds one grid per arena and analyzes them with no towers, keeping only the
        // enclosed-area occlusions as rooms.
        var grids = new NavigationGrid[10];
        for (int i = 0; i < grids.Length; i++)
            grids[i] = new(2.5f, world.Arenas[i], 0, world.ArenaCenters[i]);
        var environment = BuildEnvironmentAnalyzer.Analyze(Array.Empty<TowerState>(), i => grids[i], i => world.Arenas[i].Walls, grids.Length,
            i => world.Arenas[i].WallRoles, i => world.Arenas[i].Doors);
        return new(environment.EnclosedAreaOcclusions);
    }

    sealed record GroundPlan(IReadOnlyList<BuildEnclosedAreaOcclusionSnapshot> Rooms);
}
