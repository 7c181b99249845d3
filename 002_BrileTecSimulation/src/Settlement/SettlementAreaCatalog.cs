/*
 * Holds a replaceable, process-wide list of settlement area definitions and answers placement and
 * spawn questions against it. Apply swaps in catalog data and falls back to a built-in single
 * claim when the data yields no areas. TryResolveZone picks one area per grid cell, and
 * TryFindArea and TryGetPlacementFailure build on it. IsSpawnAllowed combines that zone lookup
 * with a test for enclosures that hold a charter anchor. TryResolveAllowedSpawnPosition searches
 * outward from a preferred point in square rings until a position passes both the grid's check and
 * IsSpawnAllowed.
 */
using BrileTec.Shared.Building;
using BrileTec.Shared.GameData;

namespace BrileTec.Simulation.Settlement;

public static class SettlementAreaCatalog
{
    /// <summary>
    /// The bounds span the whole int range and the comparisons in TryResolveZone are inclusive, so
    /// this claim matches every grid cell of its arena.
    /// </summary>
    private static readonly SettlementAreaDefinition[] DefaultAreas =
    [
        new()
        {
            Id = "homestead_vale",
            // Arena 4 (Green Bastion), the same claim GameDataDefaults.BuildSettlementAreas authors.
            ArenaIndex = 4,
            Zone = SettlementZone.BuildableClaim,
            MinGridX = int.MinValue,
            MinGridZ = int.MinValue,
            MaxGridX = int.MaxValue,
            MaxGridZ = int.MaxValue,
        },
    ];

    /// <summary>
    /// The list starts as copies, so the objects it holds are never the default instances
    /// themselves.
    /// </summary>
    private static SettlementAreaDefinition[] _areas = Clone(DefaultAreas);

    /// <summary>
    /// Apply replaces the array reference rather than editing it, so a caller holding an earlier
    /// All keeps seeing the old list.
    /// </summary>
    public static IReadOnlyList<SettlementAreaDefinition> All => _areas;

    public static void Apply(GameDataCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        Apply(catalog.SettlementAreas.Values);
    }

    /// <summary>
    /// Ordering by Id with ordinal comparison fixes the scan order no matter how the input was
    /// enumerated. This matters because TryResolveZone keeps the earlier area on equal zones. A
    /// null or empty input restores copies of the defaults.
    /// </summary>
    internal static void Apply(IEnumerable<SettlementAreaDefinition>? definitions)
    {
        var catalogAreas = definitions?
            .OrderBy(area => area.Id, StringComparer.Ordinal)
            .Select(Clone)
            .ToArray() ?? [];

        _areas = catalogAreas.Length == 0
            ? Clone(DefaultAreas)
            : catalogAreas;
    }

    /// <summary>
    /// Succeeds only when the single winning zone at the cell is BuildableClaim. If another area
    /// with a greater Zone value covers the same cell, the claim under it is not reported, and area
    /// comes back null.
    /// </summary>
    public static bool TryFindArea(
        int arenaIndex,
        int gridX,
        int gridZ,
        out SettlementAreaDefinition area)
    {
        if (TryResolveZone(arenaIndex, gridX, gridZ, out area) &&
            area.Zone == SettlementZone.BuildableClaim)
        {
            return true;
        }

        area = null!;
        return false;
    }

    public static bool TryResolveZone(
        int arenaIndex,
        int gridX,
        int gridZ,
        out SettlementAreaDefinition area)
    {
        area = null!;
        // Linear scan with inclusive bounds. Among the matching areas, the one with the
        // numerically greatest Zone wins, and on ties the first in Id order is kept.
        for (int i = 0; i < _areas.Length; i++)
        {
            SettlementAreaDefinition candidate = _areas[i];
            if (candidate.ArenaIndex != arenaIndex ||
                gridX < candidate.MinGridX || gridX > candidate.MaxGridX ||
                gridZ < candidate.MinGridZ || gridZ > candidate.MaxGridZ)
            {
                continue;
            }

            if (area is null || candidate.Zone > area.Zone)
            {
                area = candidate;
            }
        }

        return area is not null;
    }

    internal static bool TryGetPlacementFailure(
        int arenaIndex,
        IReadOnlyList<BuildPlacementFootprintCell> footprint,
        out BuildPlacementFailureReason reason)
    {
        // Cells are checked in footprint order, and the first one whose winning zone maps to a
        // restricted reason decides the result. Cells with no area, or with a zone outside the
        // three listed, do not block placement, and an empty footprint returns false with None.
        for (int i = 0; i < footprint.Count; i++)
        {
            BuildPlacementFootprintCell cell = footprint[i];
            if (!TryResolveZone(
                arenaIndex,
                cell.GridX,
                cell.GridZ,
                out SettlementAreaDefinition area))
            {
                continue;
            }

            reason = area.Zone switch
            {
                SettlementZone.RequiredRoute => BuildPlacementFailureReason.RequiredRoute,
                SettlementZone.PublicCombat => BuildPlacementFailureReason.PublicCombatZone,
                SettlementZone.CivicProtected => BuildPlacementFailureReason.CivicProtected,
                _ => BuildPlacementFailureReason.None,
            };
            if (reason != BuildPlacementFailureReason.None)
                return true;
        }

        reason = BuildPlacementFailureReason.None;
        return false;
    }

    internal static bool IsSpawnAllowed(
        Core.SimulationContext context,
        int arenaIndex,
        float worldX,
        float worldZ)
    {
        // Falls back to the context's default grid when the arena has none. With no grid at all,
        // the protected-zone test is skipped entirely.
        World.NavigationGrid? grid = context.GetGridForArena(arenaIndex) ??
            context.NavigationGrid;
        if (grid is not null)
        {
            var (gridX, gridZ) = grid.WorldToGrid(worldX, worldZ);
            if (TryResolveZone(arenaIndex, gridX, gridZ, out SettlementAreaDefinition area) &&
                area.Zone == SettlementZone.CivicProtected)
            {
                return false;
            }
        }

        // Returning here avoids calling RefreshBuildEnvironment when no charter exists to test
        // against.
        if (!context.Settlements.HasCharters)
            return true;

        return !IsInsideClaimedEnclosure(
            arenaIndex,
            worldX,
            worldZ,
            grid,
            context.RefreshBuildEnvironment().EnclosedAreaOcclusions,
            context.Settlements.GetChartersOrdered());
    }

    /// <summary>
    /// A point is blocked only when a single enclosed area of the same arena contains both the
    /// point and some charter's anchor, with the anchor converted from grid to world coordinates. A
    /// null grid means no anchor can be converted, so the result is false.
    /// </summary>
    internal static bool IsInsideClaimedEnclosure(
        int arenaIndex,
        float worldX,
        float worldZ,
        World.NavigationGrid? grid,
        IReadOnlyList<Building.BuildEnclosedAreaOcclusionSnapshot> enclosedAreas,
        IReadOnlyList<SettlementCharter> charters)
    {
        for (int i = 0; i < enclosedAreas.Count; i++)
        {
            Building.BuildEnclosedAreaOcclusionSnapshot area = enclosedAreas[i];
            if (area.ArenaIndex != arenaIndex ||
                !Contains(area.Center, area.Size, worldX, worldZ)) continue;

            for (int c = 0; c < charters.Count; c++)
            {
                SettlementCharter charter = charters[c];
                if (charter.ArenaIndex != arenaIndex || grid is null) continue;

                (float anchorX, float anchorZ) = grid.GridToWorld(
                    charter.AnchorGridX,
                    charter.AnchorGridZ);
                if (Contains(area.Center, area.Size, anchorX, anchorZ))
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Axis-aligned box test with inclusive edges, where the vector's Y component holds Z. For
    /// example, center (10,20) and size (4,6) accept x from 8 to 12 and z from 17 to 23.
    /// </summary>
    private static bool Contains(
        System.Numerics.Vector2 center,
        System.Numerics.Vector2 size,
        float worldX,
        float worldZ) =>
        MathF.Abs(worldX - center.X) <= size.X * 0.5f &&
        MathF.Abs(worldZ - center.Y) <= size.Y * 0.5f;

    internal static bool TryResolveAllowedSpawnPosition(
        Core.SimulationContext context,
        int arenaIndex,
        World.NavigationGrid grid,
        float preferredWorldX,
        float preferredWorldZ,
        int maxSearchRadius,
        out (float X, float Z) position)
    {
        if (grid.IsValidSpawnPosition(preferredWorldX, preferredWorldZ) &&
            IsSpawnAllowed(context, arenaIndex, preferredWorldX, preferredWorldZ))
        {
            position = (preferredWorldX, preferredWorldZ);
            return true;
        }

        // When the preferred point fails, the search works on grid cells, and a success returns
        // the cell's world position rather than the preferred coordinates. A maxSearchRadius below
        // 1 means only the preferred point is tried.
        var (preferredGridX, preferredGridZ) = grid.WorldToGrid(preferredWorldX, preferredWorldZ);
        for (int radius = 1; radius <= maxSearchRadius; radius++)
        {
            for (int gridZ = preferredGridZ - radius; gridZ <= preferredGridZ + radius; gridZ++)
            {
                for (int gridX = preferredGridX - radius; gridX <= preferredGridX + radius; gridX++)
                {
                    // Keeps only the cells on the ring's border. At radius 2 this is the 5x5
                    // square minus the inner 3x3, or 16 cells, visited row by row from the lowest
                    // Z and lowest X.
                    if (Math.Abs(gridX - preferredGridX) != radius &&
                        Math.Abs(gridZ - preferredGridZ) != radius) continue;
                    // Ring cells past the grid edges are skipped, so near a border a ring yields
                    // fewer candidates.
                    if (gridX < 0 || gridX >= grid.Width ||
                        gridZ < 0 || gridZ >= grid.Height) continue;

                    (float worldX, float worldZ) = grid.GridToWorld(gridX, gridZ);
                    if (grid.IsValidSpawnPosition(worldX, worldZ) &&
                        IsSpawnAllowed(context, arenaIndex, worldX, worldZ))
                    {
                        position = (worldX, worldZ);
                        return true;
                    }
                }
            }
        }

        position = default;
        return false;
    }

    private static SettlementAreaDefinition[] Clone(
        IEnumerable<SettlementAreaDefinition> definitions) => definitions.Select(Clone).ToArray();

    /// <summary>
    /// Copies each field into a new instance, so later changes to the source object do not reach
    /// the stored list.
    /// </summary>
    private static SettlementAreaDefinition Clone(SettlementAreaDefinition area) =>
        new()
        {
            Id = area.Id,
            ArenaIndex = area.ArenaIndex,
            Zone = area.Zone,
            MinGridX = area.MinGridX,
            MinGridZ = area.MinGridZ,
            MaxGridX = area.MaxGridX,
            MaxGridZ = area.MaxGridZ,
        };

}
