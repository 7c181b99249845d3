/*
 * Holds each arena's room rectangles in grid cells, converts them to world-space floor rectangles
 * around a given arena center, and answers roof and placement queries from them. Rooms split into
 * enclosed and open-court sets by size, and scatter placement checks only the enclosed set,
 * padding each floor by the object's half footprint plus a fixed clearance.
 */
using System.Collections.Generic;
using System.Numerics;

namespace BrileTec.Simulation.World
{
    /// <summary>
    /// X and Z give the room's lowest cell corner; Width and Depth are counted in cells.
    /// </summary>
    public readonly record struct BlueprintRoom(int X, int Z, int Width, int Depth)
    {
        /// <summary>
        /// A room no wider and no deeper than 12 cells counts as enclosed.
        /// </summary>
        public bool IsEnclosedRoom => Width <= 12 && Depth <= 12;
    }

    public static class ArenaBlueprintCatalog
    {
        /// <summary>
        /// Cell 40 maps onto the arena center passed to the world-space conversions.
        /// </summary>
        private const int CenterCell = 40;
        private const float InteriorClearance = 1f;

        public static bool IsFullyRoofedArena(int arenaIndex) => SpecialRegionCatalog.TryGet(arenaIndex, out var definition) && definition.FullyRoofed;
        /// <summary>
        /// Arenas 0, 1, 5, 8 and 9 roof every room, arenas 2, 3, 4 and 6 roof all but their first
        /// room, and any other arena roofs none; an index outside the arena's room list is never
        /// roofed.
        /// </summary>
        public static bool IsRoofedRoom(int arenaIndex, int roomIndex) =>
            roomIndex >= 0 && roomIndex < Rooms(arenaIndex).Count
            && (arenaIndex switch
            {
                0 or 1 or 5 or 8 or 9 => true,
                2 or 3 or 4 or 6 => roomIndex > 0,
                _ => false
            });
        private static BlueprintRoom R(int x, int z, int width, int depth) =>
            new(x, z, width, depth);

        /// <summary>
        /// Indexed by arena number, and room order matters because roof checks treat room 0
        /// specially.
        /// </summary>
        private static readonly IReadOnlyList<BlueprintRoom>[] RoomsByArena = new[]
        {
            new[] { R(14, 53, 8, 7), R(55, 19, 7, 7), R(61, 19, 6, 7) },
            new[] { R(54, 20, 8, 7) },
            new[] { R(52, 12, 10, 10), R(15, 50, 9, 9) },
            new[] { R(25, 23, 30, 34), R(29, 51, 8, 5), R(29, 25, 8, 4), R(43, 34, 12, 12), R(43, 23, 12, 12), R(43, 45, 12, 12), R(25, 35, 8, 11) },
            new[] { R(25, 23, 30, 30), R(34, 46, 12, 7), R(46, 47, 8, 5), R(30, 24, 8, 4), R(36, 9, 8, 8) },
            new[] { R(14, 54, 8, 7), R(15, 14, 9, 7), R(55, 16, 10, 8) },
            new[] { R(25, 25, 30, 30), R(34, 9, 12, 4) },
            new[] { R(17, 54, 8, 7), R(55, 17, 9, 8) },
            UndercroftLayout.Rooms,
            new[] { R(14, 14, 10, 8), R(16, 55, 8, 7) }
        };

        /// <summary>
        /// An unknown arena index yields an empty list rather than throwing, so every caller sees
        /// no rooms.
        /// </summary>
        public static IReadOnlyList<BlueprintRoom> Rooms(int arenaIndex) =>
            arenaIndex < 0 || arenaIndex >= RoomsByArena.Length ? System.Array.Empty<BlueprintRoom>() : RoomsByArena[arenaIndex];
        public static IReadOnlyList<(float MinX, float MinZ, float MaxX, float MaxZ)> GetInteriorRegionsWorld(int arenaIndex, float centerX, float centerZ) =>
            GetRoomFloorsWorld(arenaIndex, centerX, centerZ, enclosed: true);
        public static IReadOnlyList<(float MinX, float MinZ, float MaxX, float MaxZ)> GetOpenCourtRegionsWorld(int arenaIndex, float centerX, float centerZ) =>
            GetRoomFloorsWorld(arenaIndex, centerX, centerZ, enclosed: false);
        private static IReadOnlyList<(float MinX, float MinZ, float MaxX, float MaxZ)> GetRoomFloorsWorld(
            int arenaIndex, float centerX, float centerZ, bool enclosed)
        {
            var regions = new List<(float MinX, float MinZ, float MaxX, float MaxZ)>();
            const float cell = 2.5f;
            foreach (var room in Rooms(arenaIndex))
            {
                if (room.IsEnclosedRoom != enclosed) continue;
                // The floor trims one cell off the low edge and two off the high edge; for R(14,
                // 53, 8, 7) at center 0 this gives X -62.5 to -50 and Z 35 to 45.
                var minX = centerX + (room.X + 1 - CenterCell) * cell;
                var maxX = centerX + (room.X + room.Width - 2 - CenterCell) * cell;
                var minZ = centerZ + (room.Z + 1 - CenterCell) * cell;
                var maxZ = centerZ + (room.Z + room.Depth - 2 - CenterCell) * cell;
                regions.Add((minX, minZ, maxX, maxZ));
            }
            return regions;
        }
        public static bool IsScatterInsideEnclosedRoom(
            int arenaIndex,
            float centerX,
            float centerZ,
            float x,
            float z,
            float footprint)
        {
            foreach (var (minX, minZ, maxX, maxZ) in GetInteriorRegionsWorld(arenaIndex, centerX, centerZ))
                if (IsInsideRect(x, z, footprint, minX, minZ, maxX, maxZ)) return true;
            return false;
        }
        private static bool IsInsideRect(float x, float z, float footprint, float minX, float minZ, float maxX, float maxZ)
        {
            // A footprint of 2 widens each side by 2, and the strict comparisons leave points
            // exactly on that padded edge outside.
            var half = footprint * 0.5f + InteriorClearance;
            return x > minX - half && x < maxX + half && z > minZ - half && z < maxZ + half;
        }
    }
}
