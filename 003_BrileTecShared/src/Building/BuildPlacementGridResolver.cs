/*
 * Picks the navigation grid snapshot against which a build placement at a world X/Z position is
 * checked. Arena grids are scanned in list order, and the first one whose bounds contain the point
 * wins. If any arena grids exist but none contains the point, resolution fails. Only when there
 * are no arena grids does it use the fallback grid and cells, which must both be non-null, wrapped
 * with 0 as the first argument.
 */
using BrileTec.Shared.Navigation;

namespace BrileTec.Shared.Building;

public static class BuildPlacementGridResolver
{
    public static bool TryResolveSnapshotGridForWorld(
        float worldX,
        float worldZ,
        NavigationGridSnapshot? fallbackGrid,
        CellState[,]? fallbackCells,
        IReadOnlyList<SnapshotPlacementGridCandidate>? arenaGrids,
        out SnapshotPlacementGridCandidate resolved)
    {
        // Arena grids win. When an arena has been built but this world
        // position falls outside its bounds we must NOT fall through to
        // the global fallback grid.
        if (arenaGrids is { Count: > 0 })
        {
            for (int i = 0; i < arenaGrids.Count; i++)
            {
                SnapshotPlacementGridCandidate candidate = arenaGrids[i];
                if (IsInsideGridBounds(candidate.GridSnapshot, worldX, worldZ))
                {
                    resolved = candidate;
                    return true;
                }
            }

            resolved = default;
            return false;
        }

        if (fallbackGrid is not null && fallbackCells is not null)
        {
            resolved = new SnapshotPlacementGridCandidate(0, fallbackGrid, fallbackCells);
            return true;
        }

        resolved = default;
        return false;
    }

    public static bool IsInsideGridBounds(NavigationGridSnapshot grid, float worldX, float worldZ)
    {
        float minX = grid.OriginX;
        float minZ = grid.OriginZ;
        float maxX = minX + (grid.Width * grid.CellSize);
        float maxZ = minZ + (grid.Height * grid.CellSize);
        // Bounds are half-open. For example, with origin 0, width 10 and cell size 2, X is
        // accepted from 0 up to but excluding 20.
        return worldX >= minX && worldX < maxX && worldZ >= minZ && worldZ < maxZ;
    }
}
