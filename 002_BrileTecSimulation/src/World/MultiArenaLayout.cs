using System;
using System.Collections.Generic;
using Stride.Core.Mathematics;

namespace BrileTec.Simulation.World;

/// <summary>
/// Marks a teleportation pad position within an arena.
/// </summary>
public struct TeleportPad
{
    public Vector3 Position { get; set; }
    public int ArenaIndex { get; set; }
    public ArenaEdge Edge { get; set; }
    public float Radius { get; set; }
    public int TerminalId { get; set; }

    /// <summary>
    /// Defaults to the PosZ edge and terminal 0.
    /// </summary>
    public TeleportPad(Vector3 position, int arenaIndex, float radius = 3f)
        : this(position, arenaIndex, ArenaEdge.PosZ, radius, 0) { }

    public TeleportPad(Vector3 position, int arenaIndex, ArenaEdge edge, float radius = 3f, int terminalId = 0)
    {
        Position = position;
        ArenaIndex = arenaIndex;
        Edge = edge;
        Radius = radius;
        TerminalId = terminalId;
    }
}

/// <summary>
/// A 3x3 grid arena world layout plus one special region outside the grid.
/// Each block is authored on a fixed 2.5-unit lattice.
/// </summary>
public class MultiArenaLayout
{
    /// <summary>
    /// The world is a uniform 3x3 grid of blocks. The special Ice+Lava region
    /// sits outside that grid.
    /// </summary>
    public const int GridSize = 3;

    /// <summary>All arenas, including the special Ice+Lava arena.</summary>
    public const int ArenaCount = 10;

    /// <summary>Ordinary arenas that occupy the regular 3x3 grid.</summary>
    public const int GridArenaCount = GridSize * GridSize;

    /// <summary>Stride units per authored map cell. Matches the 2.5-unit path grid.</summary>
    public const float AuthoredCellSize = 2.5f;

    /// <summary>Cells along each axis of an arena.</summary>
    public const int AuthoredGridCells = 80;

    /// <summary>Index of the cell at an arena's centre.</summary>
    public const int CenterCell = 40;

    /// <summary>Cells between an arena centre and its teleportation pads.</summary>
    public const float AuthoredPadOffsetCells = 30f;

    /// <summary>
    /// World offset of a cell centre inside an arena block, relative to the
    /// arena centre, which lies on cell (40, 40).
    /// </summary>
    public static float CellToLocal(int cell)
        => (cell - CenterCell) * AuthoredCellSize;

    /// <summary>The cell whose centre is nearest a given offset inside an arena block.</summary>
    public static int LocalToCell(float local)
        => (int)MathF.Floor(local / AuthoredCellSize + CenterCell + 0.5f);

    /// <summary>Layout data for each arena.</summary>
    public World.ArenaLayout[] Arenas { get; } = new World.ArenaLayout[ArenaCount];

    /// <summary>World centre of each arena.</summary>
    public Vector3[] ArenaCenters { get; } = new Vector3[ArenaCount];
    /// <summary>
    /// Full side length of each block, indexed like ArenaCenters. Callers halve it to get the reach
    /// from the centre.
    /// </summary>
    public float[] ArenaSizes { get; } = new float[ArenaCount];
    public Vector2 WorldMovementBounds { get; set; }
    public Vector2 WorldNavigationBounds { get; set; }

    /// <summary>Theme for each arena.</summary>
    public ArenaTheme[] ArenaThemes { get; } = new ArenaTheme[ArenaCount];

    // ========== Teleport Pads ==========
    public List<TeleportPad> TeleportPads { get; } = new();

    // ========== Obstacles ==========
    public List<WallSegment> AllWalls { get; } = new();
    public List<ArenaWallRole> AllWallRoles { get; } = new();
    public List<Vector3> AllSpawnPoints { get; } = new();

    /// <summary>
    /// Computes the ideal position for a teleport pad.
    /// It is placed inward from an edge by one cell, but never further from
    /// the centre than the authored pad offset.
    /// </summary>
    public static Vector3 ComputePadPosition(Vector3 center, float size, ArenaEdge edge)
    {
        // Pads sit one cell in from the edge, capped at 30 cells (75 units). For a 200-unit block,
        // min(100 - 2.5, 75) gives 75. Only blocks narrower than 155 units pull them inward. An
        // unrecognised edge returns the centre.
        float t = MathF.Min(size * 0.5f - AuthoredCellSize, AuthoredPadOffsetCells * AuthoredCellSize);
        return edge switch
        {
            ArenaEdge.NegX => new Vector3(center.X - t, 0.1f, center.Z),
            ArenaEdge.PosX => new Vector3(center.X + t, 0.1f, center.Z),
            ArenaEdge.NegZ => new Vector3(center.X, 0.1f, center.Z - t),
            ArenaEdge.PosZ => new Vector3(center.X, 0.1f, center.Z + t),
            _ => center
        };
    }

    /// <summary>
    /// Filled on first use and never rebuilt, so later changes to the passage data are not picked
    /// up.
    /// </summary>
    static IReadOnlyList<ArenaEdge>[]? s_activePadEdges;

    /// <summary>
    /// The edges of one arena that carry a main lane, derived from the passage
    /// catalog and cached on first use.
    /// </summary>
    public static IReadOnlyList<ArenaEdge> GetActivePadEdges(int arenaIndex)
    {
        // The unsigned cast rejects negative indices as well as those too large.
        if ((uint)arenaIndex >= (uint)ArenaCount)
            throw new ArgumentOutOfRangeException(nameof(arenaIndex));
        return (s_activePadEdges ??= BuildActivePadEdges())[arenaIndex];
    }

    static IReadOnlyList<ArenaEdge>[] BuildActivePadEdges()
    {
        var edges = new IReadOnlyList<ArenaEdge>[ArenaCount];
        for (int i = 0; i < ArenaCount; i++)
            edges[i] = WorldPassageCatalog.MainLaneEdges(i);
        return edges;
    }

    /// <summary>
    /// Pads for the travel terminals of one block, each facing the edge
    /// nearest its position.
    /// </summary>
    public static IReadOnlyList<TeleportPad> CreateTeleportPads(
        Vector3 center, float size, int arenaIndex)
    {
        var pads = new List<TeleportPad>();
        // Only arenas with catalog terminals get pads, so the list may be empty. Pads follow the
        // catalog's order.
        foreach (var terminal in TravelTerminalCatalog.All)
        {
            if (terminal.Arena != arenaIndex) continue;
            var local = terminal.Position(center);
            pads.Add(new TeleportPad(
                local, arenaIndex,
                InferPadEdge(center, local),
                terminal.Radius, terminal.Id));
        }
        return pads;
    }

    public static ArenaEdge InferPadEdge(Vector3 arenaCenter, Vector3 padPosition)
    {
        float dx = padPosition.X - arenaCenter.X;
        float dz = padPosition.Z - arenaCenter.Z;
        // On a tie the X axis wins, so an offset of (-3, 3) gives NegX and a zero offset gives
        // PosX.
        return MathF.Abs(dx) >= MathF.Abs(dz)
            ? (dx >= 0f ? ArenaEdge.PosX : ArenaEdge.NegX)
            : (dz >= 0f ? ArenaEdge.PosZ : ArenaEdge.NegZ);
    }

    /// <summary>
    /// Gets the opposite edge.
    /// </summary>
    public static ArenaEdge Opposite(ArenaEdge edge) => edge switch
    {
        ArenaEdge.NegX => ArenaEdge.PosX,
        ArenaEdge.PosX => ArenaEdge.NegX,
        ArenaEdge.NegZ => ArenaEdge.PosZ,
        ArenaEdge.PosZ => ArenaEdge.NegZ,
        _ => edge
    };

    /// <summary>
    /// False for the special region and for any index outside 0..9.
    /// </summary>
    public static bool IsGridArena(int arenaIndex)
        => (uint)arenaIndex < ArenaCount
            && MultiArenaMetadata.DefaultArenaConfigs[arenaIndex].Kind == ArenaKind.Grid;

    /// <summary>Largest centred grid-arena extent.</summary>
    public float GridHalfExtent
    {
        get
        {
            // Reach from the world origin to the far edge of the outermost grid block, e.g. 204 +
            // 100 = 304. The special region at Z = -510 is skipped so it does not widen this. The
            // result is 0 if no grid arena exists.
            float extent = 0f;
            for (int i = 0; i < ArenaCount; i++)
            {
                if (!IsGridArena(i)) continue;
                float halfArena = ArenaSizes[i] * 0.5f;
                extent = MathF.Max(extent,
                    MathF.Max(MathF.Abs(ArenaCenters[i].X), MathF.Abs(ArenaCenters[i].Z)) + halfArena);
            }
            return extent;
        }
    }

    // ========== Arena & Portal Bookkeeping ==========

    /// <summary>
    /// Determines which arena a given world position belongs to.
    /// </summary>
    public int GetArenaIndex(float worldX, float worldZ)
    {
        // Bounds are inclusive and the first match wins. The 4-unit gaps belong to no arena, so x
        // = 102 between blocks 6 and 7 returns -1.
        for (int i = 0; i < ArenaCount; i++)
        {
            var center = ArenaCenters[i];
            float halfArena = ArenaSizes[i] * 0.5f;

            if (worldX >= center.X - halfArena && worldX <= center.X + halfArena &&
                worldZ >= center.Z - halfArena && worldZ <= center.Z + halfArena)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Retrieves the world coordinates center of the given arena index.
    /// </summary>
    public Vector3 GetArenaCenter(int arenaIndex)
    {
        if (arenaIndex < 0 || arenaIndex >= ArenaCount) throw new ArgumentOutOfRangeException(nameof(arenaIndex));
        return ArenaCenters[arenaIndex];
    }

    /// <summary>
    /// Returns the arena adjacent to the supplied arena's edge.
    /// </summary>
    public bool TryGetEdgeNeighbor(int arenaIndex, ArenaEdge edge, out int neighborIndex)
    {
        neighborIndex = -1;
        if (arenaIndex < 0 || arenaIndex >= ArenaCount) return false;

        var (gx, gy) = GetGridCoordinate(arenaIndex);
        // GridY grows toward -Z (row 0 is at Z = +204), so PosZ moves up a row. The special
        // region's (-1, -1) cell never has a grid neighbour.
        var (targetX, targetY) = edge switch
        {
            ArenaEdge.NegX => (gx - 1, gy),
            ArenaEdge.PosX => (gx + 1, gy),
            ArenaEdge.PosZ => (gx, gy - 1),
            ArenaEdge.NegZ => (gx, gy + 1),
            _ => (gx, gy)
        };

        return TryGetArenaIndex(targetX, targetY, out neighborIndex);
    }

    public bool TryGetEdgeToNeighbor(int arenaIndex, int neighborIndex, out ArenaEdge edge)
    {
        // Edges are tried in enum order and the first match is returned.
        foreach (var candidate in Enum.GetValues<ArenaEdge>())
        {
            if (TryGetEdgeNeighbor(arenaIndex, candidate, out int candidateNeighbor)
                && candidateNeighbor == neighborIndex)
            {
                edge = candidate;
                return true;
            }
        }

        // The edge is meaningless when false is returned.
        edge = ArenaEdge.NegX;
        return false;
    }

    public static (int gridX, int gridY) GetGridCoordinate(int arenaIndex)
    {
        if (arenaIndex < 0 || arenaIndex >= ArenaCount) throw new ArgumentOutOfRangeException(nameof(arenaIndex));
        var config = MultiArenaMetadata.DefaultArenaConfigs[arenaIndex];
        return (config.GridX, config.GridY);
    }

    public static bool TryGetArenaIndex(int gridX, int gridY, out int arenaIndex)
    {
        arenaIndex = -1;
        // Rejects the special region's (-1, -1) cell before the search.
        if (gridX < 0 || gridX >= GridSize || gridY < 0 || gridY >= GridSize) return false;

        // Returns the config's ArenaIndex, not the loop position. If two configs claim a cell, the
        // first one wins.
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

    /// <summary>
    /// Return the spawn points belonging specifically to a sub-arena region.
    /// </summary>
    public List<Vector3> GetSpawnPointsForArena(int arenaIndex)
    {
        // An invalid index or an arena not yet built yields a new empty list.
        if (arenaIndex < 0 || arenaIndex >= ArenaCount || Arenas[arenaIndex] == null) return new List<Vector3>();
        return Arenas[arenaIndex].SpawnPoints;
    }

    /// <summary>
    /// Finds the nearest teleport pad at the given position.
    /// </summary>
    public TeleportPad? GetNearestPad(float worldX, float worldZ)
    {
        TeleportPad? nearest = null;
        float nearestDist = float.MaxValue;

        foreach (var pad in TeleportPads)
        {
            float dx = worldX - pad.Position.X;
            float dz = worldZ - pad.Position.Z;
            float dist = dx * dx + dz * dz;

            // Only pads whose radius covers the point qualify. Squared distances avoid a square
            // root, and on equal distance the earlier pad is kept. Returns null when no pad covers
            // the point.
            if (dist <= pad.Radius * pad.Radius && dist < nearestDist)
            {
                nearestDist = dist;
                nearest = pad;
            }
        }

        return nearest;
    }

    /// <summary>
    /// Clamps the player position into the current arena's playable space.
    /// </summary>
    public (float x, float z) ClampToPlayableArea(float worldX, float worldZ, int arenaIndex)
    {
        // An out-of-range index is clamped to a real arena instead of being rejected.
        int index = Math.Clamp(arenaIndex, 0, ArenaCount - 1);
        var center = ArenaCenters[index];
        float halfArena = ArenaSizes[index] * 0.5f;
        float margin = 2f;
        // A 200-unit block allows ±98 around its centre. The floor of 2 keeps the range valid for
        // blocks under 8 units.
        float maxDist = Math.Max(margin, halfArena - margin);

        float clampedX = Math.Clamp(worldX, center.X - maxDist, center.X + maxDist);
        float clampedZ = Math.Clamp(worldZ, center.Z - maxDist, center.Z + maxDist);
        return (clampedX, clampedZ);
    }

    /// <summary>
    /// Retrieves the gameplay modifiers for the specified arena theme.
    /// </summary>
    public static ArenaModifiers GetModifiers(ArenaTheme theme)
        => ArenaThemeCatalog.Get(theme).Modifiers;
}

/// <summary>
/// Describes one arena block in the world grid.
/// </summary>
public readonly record struct ArenaLayoutConfig(
    int ArenaIndex,
    int GridX,
    int GridY,
    Vector3 Center,
    float Size,
    ArenaTheme Theme,
    ArenaKind Kind = ArenaKind.Grid);

/// <summary>
/// Static metadata describing the arena layout in world coordinates.
/// </summary>
public static class MultiArenaMetadata
{
    public static MultiArenaLayout CreateDefault()
    {
        // Only centres, sizes, themes and pads are filled here. Arenas, walls and spawn points
        // stay empty.
        var layout = new MultiArenaLayout();

        for (int i = 0; i < MultiArenaLayout.ArenaCount; i++)
        {
            // Loop position i is used as the arena index, so each config must sit at the array
            // position equal to its ArenaIndex.
            var config = DefaultArenaConfigs[i];
            layout.ArenaCenters[i] = config.Center;
            layout.ArenaSizes[i] = config.Size;
            layout.ArenaThemes[i] = config.Theme;
            layout.TeleportPads.AddRange(MultiArenaLayout.CreateTeleportPads(config.Center, config.Size, i));
        }

        return layout;
    }

    /// <summary>
    /// Arena blocks span 200 units on a 204-unit pitch, leaving a 4-unit gap
    /// between neighbouring blocks.
    /// </summary>
    public static readonly ArenaLayoutConfig[] DefaultArenaConfigs =
    [
        new ArenaLayoutConfig(ArenaIndex: 0, GridX: 0, GridY: 0, Center: new Vector3(-204f, 0f,  204f), Size: 200f, Theme: ArenaTheme.Fortress),   // Starter Outpost
        new ArenaLayoutConfig(ArenaIndex: 1, GridX: 2, GridY: 0, Center: new Vector3( 204f, 0f,  204f), Size: 200f, Theme: ArenaTheme.Forest),     // Forest Lake
        new ArenaLayoutConfig(ArenaIndex: 2, GridX: 0, GridY: 2, Center: new Vector3(-204f, 0f, -204f), Size: 200f, Theme: ArenaTheme.Ice),        // Frostwatch Redoubt
        new ArenaLayoutConfig(ArenaIndex: 3, GridX: 2, GridY: 2, Center: new Vector3( 204f, 0f, -204f), Size: 200f, Theme: ArenaTheme.Lava),       // Lava Throne
        new ArenaLayoutConfig(ArenaIndex: 4, GridX: 1, GridY: 0, Center: new Vector3(   0f, 0f,  204f), Size: 200f, Theme: ArenaTheme.FortressForest), // Green Bastion
        new ArenaLayoutConfig(ArenaIndex: 5, GridX: 0, GridY: 1, Center: new Vector3(-204f, 0f,    0f), Size: 200f, Theme: ArenaTheme.FortressIce),   // Frosthold Village
        new ArenaLayoutConfig(ArenaIndex: 6, GridX: 1, GridY: 1, Center: new Vector3(   0f, 0f,    0f), Size: 200f, Theme: ArenaTheme.WaystoneNeutral), // Waystone Court
        new ArenaLayoutConfig(ArenaIndex: 7, GridX: 2, GridY: 1, Center: new Vector3( 204f, 0f,    0f), Size: 200f, Theme: ArenaTheme.ForestLava),    // Ashen Hamlet
        // The special region sits outside the grid and takes none of its cells.
        new ArenaLayoutConfig(ArenaIndex: 8, GridX: -1, GridY: -1, Center: new Vector3(0f, 0f, -510f), Size: 200f, Theme: ArenaTheme.IceLava, Kind: ArenaKind.SpecialRegion),
        new ArenaLayoutConfig(ArenaIndex: 9, GridX: 1, GridY: 2, Center: new Vector3(0f, 0f, -204f), Size: 200f, Theme: ArenaTheme.ForestIce)       // Rimewood Hollow
    ];
}

/// <summary>
/// Gameplay multipliers an arena theme applies to enemies and towers.
/// </summary>
public readonly struct ArenaModifiers
{
    public float EnemyHealthMultiplier { get; }
    public float EnemySpeedMultiplier { get; }
    public float TowerRangeMultiplier { get; }
    public float EnemyDamageMultiplier { get; }

    /// <summary>
    /// A value of 1 leaves a stat unchanged. A default-constructed struct has every multiplier at
    /// 0. Apply passes its values in this same order.
    /// </summary>
    public ArenaModifiers(float health, float speed, float towerRange, float damage)
    {
        EnemyHealthMultiplier = health;
        EnemySpeedMultiplier = speed;
        TowerRangeMultiplier = towerRange;
        EnemyDamageMultiplier = damage;
    }
}
