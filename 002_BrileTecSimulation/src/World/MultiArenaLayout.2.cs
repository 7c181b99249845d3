/*
 * Models a 3-by-3 world of arenas and the teleport pads that link them. Static helpers convert
 * authored grid cells to local offsets and place pads from WorldPassageCatalog entries. Other
 * static helpers map arena indices to grid positions through
 * MultiArenaMetadata.DefaultArenaConfigs. Instance arrays indexed by arena index hold each arena's
 * layout, center, size and theme, and callers must fill them before using the instance queries.
 * Those queries find the arena containing a point, the nearest pad in reach, edge neighbours, and
 * a clamped position inside an arena.
 */
using System.Collections.Generic;
using System;
using BrileTec.Simulation.World;
using Stride.Core.Mathematics;

namespace BrileTec.Simulation.World;

public struct TeleportPad(Vector3 position, int arenaIndex, ArenaEdge edge, float radius = 3f)
{
    /// <summary>
    /// Pads built without an edge default to PosZ.
    /// </summary>
    public TeleportPad(Vector3 position, int arenaIndex, float radius = 3f) : this(position, arenaIndex, ArenaEdge.PosZ, radius)
    {
    }

    public Vector3 Position { get; set; } = position;
    public int ArenaIndex { get; set; } = arenaIndex;
    public ArenaEdge Edge { get; set; } = edge;
    public float Radius { get; set; } = radius;
}

public class MultiArenaLayout
{
    public const int GridSize = 3;
    public const int ArenaCount = GridSize * GridSize;

    public const float AuthoredCellSize = 2.5f;
    public const int AuthoredGridCells = 80;
    public const int CenterCell = AuthoredGridCells / 2;
    public const float AuthoredPadOffsetCells = 30f;

    /// <summary>
    /// Cell 40 is the arena center, so cell 41 maps to 2.5 and cell 0 maps to -100.
    /// </summary>
    public static float CellToLocal(int cell) => (cell - CenterCell) * AuthoredCellSize;
    /// <summary>
    /// Rounds to the nearest cell: local 1.3 gives floor(0.52+40+0.5)=41, while 1.2 gives 40, so
    /// CellToLocal and LocalToCell round-trip.
    /// </summary>
    public static int LocalToCell(float local) => (int)MathF.Floor(local / AuthoredCellSize + CenterCell + 0.5f);

    public Vector2 WorldMovementBounds { get; set; }

    public Vector2 WorldNavigationBounds { get; set; }

    public ArenaLayout[] Arenas { get; } = new ArenaLayout[ArenaCount];
    public Vector3[] ArenaCenters { get; } = new Vector3[ArenaCount];
    public float[] ArenaSizes { get; } = new float[ArenaCount];
    public ArenaTheme[] ArenaThemes { get; } = new ArenaTheme[ArenaCount];

    public List<TeleportPad> TeleportPads { get; } = [];
    public List<WallSegment> AllWalls { get; } = [];
    public List<ArenaWallRole> AllWallRoles { get; } = [];
    public List<Vector3> AllSpawnPoints { get; } = [];

    /// <summary>
    /// Takes the first passage leaving the arena; an arena with no outgoing passage makes the [0]
    /// index throw.
    /// </summary>
    public static Vector3 ComputePadPosition(Vector3 center, float size, int arenaIndex) =>
        CreateTeleportPads(center, size, arenaIndex)[0].Position;

    public static Vector3 ComputePadPosition(Vector3 center, float size, ArenaEdge edge)
    {
        // The pad sits one cell in from the edge but no more than 30 cells (75 units) out; size
        // 200 gives min(97.5, 75)=75, and size 40 gives 17.5.
        float offset = MathF.Min(size * 0.5f - AuthoredCellSize, AuthoredCellSize * AuthoredPadOffsetCells);
        return edge switch
        {
            ArenaEdge.NegX => new Vector3(center.X - offset, 0.1f, center.Z),
            ArenaEdge.PosX => new Vector3(center.X + offset, 0.1f, center.Z),
            ArenaEdge.NegZ => new Vector3(center.X, 0.1f, center.Z - offset),
            ArenaEdge.PosZ => new Vector3(center.X, 0.1f, center.Z + offset),
            _ => center
        };
    }

    public static IReadOnlyList<ArenaEdge> GetActivePadEdges(int arenaIndex)
    {
        if (arenaIndex is < 0 or >= ArenaCount) throw new ArgumentOutOfRangeException(nameof(arenaIndex));
        return ActivePadEdges[arenaIndex];
    }

    /// <summary>
    /// Lists edges per arena index, and indices 2 and 8 have none; CreateTeleportPads reads
    /// WorldPassageCatalog instead of this table.
    /// </summary>
    private static readonly ArenaEdge[][] ActivePadEdges = [
        [ArenaEdge.PosX, ArenaEdge.NegZ],
        [ArenaEdge.NegX, ArenaEdge.NegZ],
        [],
        [ArenaEdge.PosZ],
        [ArenaEdge.NegX, ArenaEdge.PosX, ArenaEdge.NegZ],
        [ArenaEdge.PosZ, ArenaEdge.PosX],
        [ArenaEdge.PosZ, ArenaEdge.NegX, ArenaEdge.PosX],
        [ArenaEdge.PosZ, ArenaEdge.NegX, ArenaEdge.NegZ],
        []
    ];

    /// <summary>
    /// Makes one pad per passage whose Source equals arenaIndex, in catalog order, and returns an
    /// empty list when none match. The default radius here is 6, unlike the struct's default of 3.
    /// </summary>
    public static IReadOnlyList<TeleportPad> CreateTeleportPads(
        Vector3 center,
        float size,
        int arenaIndex,
        float radius = 6f)
    {
        var pads = new List<TeleportPad>();
        foreach (var passage in WorldPassageCatalog.All)
        {
            if (passage.Source != arenaIndex) continue;
            pads.Add(new TeleportPad(passage.Position(center), arenaIndex, passage.Edge, radius));
        }
        return pads;
    }

    public static ArenaEdge InferPadEdge(Vector3 arenaCenter, Vector3 padPosition)
    {
        float dx = padPosition.X - arenaCenter.X;
        float dz = padPosition.Z - arenaCenter.Z;
        // Ties go to the X axis, so a pad exactly at the center or on a diagonal counts as PosX.
        if (MathF.Abs(dx) >= MathF.Abs(dz))
            return dx >= 0f ? ArenaEdge.PosX : ArenaEdge.NegX;
        return dz >= 0f ? ArenaEdge.PosZ : ArenaEdge.NegZ;
    }

    public static ArenaEdge Opposite(ArenaEdge edge) => edge switch
    {
        ArenaEdge.NegX => ArenaEdge.PosX,
        ArenaEdge.PosX => ArenaEdge.NegX,
        ArenaEdge.NegZ => ArenaEdge.PosZ,
        ArenaEdge.PosZ => ArenaEdge.NegZ,
        _ => edge
    };

    /// <summary>
    /// Bounds are inclusive, so a point on a shared border belongs to the lower index; a point
    /// outside every arena returns -1.
    /// </summary>
    public int GetArenaIndex(float worldX, float worldZ)
    {
        for (int i = 0; i < ArenaCount; i++)
        {
            var center = ArenaCenters[i];
            float halfSize = ArenaSizes[i] * 0.5f;
            if (worldX >= center.X - halfSize && worldX <= center.X + halfSize &&
                worldZ >= center.Z - halfSize && worldZ <= center.Z + halfSize)
            {
                return i;
            }
        }

        return -1;
    }

    public Vector3 GetArenaCenter(int arenaIndex)
    {
        if (arenaIndex is < 0 or >= ArenaCount) throw new ArgumentOutOfRangeException(nameof(arenaIndex));
        return ArenaCenters[arenaIndex];
    }

    public bool TryGetEdgeNeighbor(int arenaIndex, ArenaEdge edge, out int neighborIndex)
    {
        neighborIndex = -1;
        if (arenaIndex is < 0 or >= ArenaCount) return false;

        var (gridX, gridY) = GetGridCoordinate(arenaIndex);
        // Grid Y runs opposite to world Z: PosZ moves to row Y-1 and NegZ moves to row Y+1.
        var (neighborX, neighborZ) = edge switch
        {
            ArenaEdge.NegX => (gridX - 1, gridY),
            ArenaEdge.PosX => (gridX + 1, gridY),
            ArenaEdge.PosZ => (gridX, gridY - 1),
            ArenaEdge.NegZ => (gridX, gridY + 1),
            _ => (gridX, gridY)
        };

        return TryGetArenaIndex(neighborX, neighborZ, out neighborIndex);
    }

    /// <summary>
    /// Tries each edge in enum order; if the two arenas are not adjacent, it returns false with
    /// NegX as a placeholder edge.
    /// </summary>
    public bool TryGetEdgeToNeighbor(int arenaIndex, int neighborIndex, out ArenaEdge edge)
    {
        foreach (var current in Enum.GetValues<ArenaEdge>())
        {
            if (TryGetEdgeNeighbor(arenaIndex, current, out int otherIndex) && otherIndex == neighborIndex)
            {
                edge = current;
                return true;
            }
        }

        edge = ArenaEdge.NegX;
        return false;
    }

    public static (int X, int Y) GetGridCoordinate(int arenaIndex)
    {
        if (arenaIndex is < 0 or >= ArenaCount) throw new ArgumentOutOfRangeException(nameof(arenaIndex));
        var config = MultiArenaMetadata.DefaultArenaConfigs[arenaIndex];
        return (config.GridX, config.GridY);
    }

    /// <summary>
    /// Off-grid coordinates fail before the linear search through the configs.
    /// </summary>
    public static bool TryGetArenaIndex(int gridX, int gridY, out int arenaIndex)
    {
        arenaIndex = -1;
        if (gridX is < 0 or >= GridSize || gridY is < 0 or >= GridSize) return false;

        for (int i = 0; i < MultiArenaMetadata.DefaultArenaConfigs.Length; i++)
        {
            var config = MultiArenaMetadata.DefaultArenaConfigs[i];
            if (config.GridX == gridX && config.GridY == gridY)
            {
                arenaIndex = config.ArenaIndex;
                return true;
            }
        }

        return false;
    }

    public List<Vector3> GetSpawnPointsForArena(int arenaIndex)
    {
        // An invalid index or an arena layout not yet assigned yields a new empty list.
        if (arenaIndex < 0 || arenaIndex >= ArenaCount || Arenas[arenaIndex] == null)
            return [];
        return Arenas[arenaIndex].SpawnPoints;
    }

    /// <summary>
    /// Distance is measured in the XZ plane only. A pad counts only within its own radius, and on
    /// equal distance the earlier pad in the list is kept; null means no pad is in reach.
    /// </summary>
    public TeleportPad? GetNearestPad(float worldX, float worldZ)
    {
        TeleportPad? result = null;
        float bestDistanceSquared = float.MaxValue;

        foreach (var pad in TeleportPads)
        {
            float dx = worldX - pad.Position.X;
            float dz = worldZ - pad.Position.Z;
            float distSq = dx * dx + dz * dz;
            if (distSq <= pad.Radius * pad.Radius && distSq < bestDistanceSquared)
            {
                bestDistanceSquared = distSq;
                result = pad;
            }
        }

        return result;
    }

    public (float X, float Z) ClampToPlayableArea(float worldX, float worldZ, int arenaIndex)
    {
        // An out-of-range index is clamped to 0 or 8 rather than rejected.
        arenaIndex = Math.Clamp(arenaIndex, 0, ArenaCount - 1);
        var center = ArenaCenters[arenaIndex];
        // The area is inset 2 units from each edge but keeps a half-width of at least 2; size 100
        // gives 48, and size 4 gives 2.
        float halfPlayable = Math.Max(2f, ArenaSizes[arenaIndex] * 0.5f - 2f);
        return (
            Math.Clamp(worldX, center.X - halfPlayable, center.X + halfPlayable),
            Math.Clamp(worldZ, center.Z - halfPlayable, center.Z + halfPlayable));
    }

    /// <summary>
    /// Unknown themes fall back to the first descriptor through ArenaThemeCatalog.Get.
    /// </summary>
    public static ArenaModifiers GetModifiers(ArenaTheme theme) => ArenaThemeCatalog.Get(theme).Modifiers;
}
