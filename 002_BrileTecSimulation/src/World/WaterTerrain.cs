/*
 * Maps multi-arena layouts to lake water zones from a fixed table of specs, and answers
 * movement-speed questions against those zones. Plan resolves every spec. TryResolveLakeForArena
 * stops at the first spec for one arena index. Both go through TryResolveLake, passing a spec's
 * arena index, required theme, offset and radii. ResolveMovementMultiplier builds on the per-arena
 * lookup and falls back to 1 when there is no layout, no lake or no containment.
 */
using System;
using System.Collections.Generic;
using Stride.Core.Mathematics;

namespace BrileTec.Simulation.World
{

    public static partial class WaterTerrainPlanner
    {
        public const int ForestLakeArenaIndex = 1;
        public const int AshenHamletArenaIndex = 7;

        public const float ForestLakeRadiusX = 18f;
        public const float ForestLakeRadiusZ = 15.6f;
        public const float ShallowWaterMovementMultiplier = 0.6f;

        private static readonly WaterZone[] EmptyZones = Array.Empty<WaterZone>();
        /// <summary>
        /// There is one spec per arena index, and this order is the order zones appear in Plan's
        /// result.
        /// </summary>
        private static readonly LakeSpec[] LakeSpecs =
        {
            new LakeSpec(ForestLakeArenaIndex, ArenaTheme.Forest, new Vector3(43f, 0f, 21f), ForestLakeRadiusX, ForestLakeRadiusZ),
            new LakeSpec(AshenHamletArenaIndex, ArenaTheme.ForestLava, new Vector3(-34f, 0f, -31f), 15f, 12.6f)
        };

        public static IReadOnlyList<WaterZone> Plan(MultiArenaLayout? multiArena)
        {
            if (multiArena is null)
            {
                return EmptyZones;
            }

            List<WaterZone>? zones = null;
            for (int i = 0; i < LakeSpecs.Length; i++)
            {
                if (TryResolveLake(multiArena, LakeSpecs[i], out WaterZone zone))
                {
                    // The list is created only once a lake resolves, so a layout with no lakes
                    // allocates nothing and gets the shared empty array back.
                    zones ??= new List<WaterZone>(LakeSpecs.Length);
                    zones.Add(zone);
                }
            }

            return zones ?? (IReadOnlyList<WaterZone>)EmptyZones;
        }

        public static bool TryResolveForestLake(MultiArenaLayout? multiArena, out WaterZone zone)
        {
            return TryResolveLakeForArena(multiArena, ForestLakeArenaIndex, out zone);
        }

        public static bool TryResolveLakeForArena(MultiArenaLayout? multiArena, int arenaIndex, out WaterZone zone)
        {
            if (multiArena is not null)
            {
                for (int i = 0; i < LakeSpecs.Length; i++)
                {
                    // The first matching spec that resolves wins; an arena index with no spec, or
                    // a null layout, yields false with a default zone.
                    if (LakeSpecs[i].ArenaIndex == arenaIndex && TryResolveLake(multiArena, LakeSpecs[i], out zone))
                    {
                        return true;
                    }
                }
            }

            zone = default;
            return false;
        }

        public static float ResolveMovementMultiplier(MultiArenaLayout? multiArena, int arenaIndex, float worldX, float worldZ)
        {
            if (!TryResolveLakeForArena(multiArena, arenaIndex, out WaterZone zone))
            {
                return 1f;
            }
            // Outside the zone, or in an arena with no resolved lake, speed stays at the neutral
            // 1; inside, the zone's own multiplier applies.
            return zone.Contains(worldX, worldZ, arenaIndex) ? zone.MovementMultiplier : 1f;
        }

        private readonly record struct LakeSpec(
            int ArenaIndex,
            ArenaTheme RequiredTheme,
            Vector3 Offset,
            float RadiusX,
            float RadiusZ);
    }
}
