/*
 * Decides whether a build piece may be placed at a requested spot, and returns the snapped centre,
 * the rotated footprint size and the covered cells. Evaluate turns the request into an anchor grid
 * cell and snaps to that cell's world position, shifting half a cell on even-sized axes. It then
 * runs ordered gates: builder range, grid bounds, footprint cells, edge exclusion, level and open
 * cells, and defensive-tower spacing. The first failing gate returns a failure carrying whatever
 * geometry has been resolved so far. The public rotation, footprint and failure-text helpers are
 * shared with callers.
 */
using BrileTec.Shared.GameData;
using BrileTec.Shared.Navigation;

namespace BrileTec.Shared.Building;

/// <summary>
/// Shared server-side truth for base-tool placement legality.
/// </summary>
public static class BuildPlacementEvaluator
{
    /// <summary>
    /// Evaluate reads the range from the request and does not fall back to this value.
    /// </summary>
    public const float DefaultMaxBuildRange = 14f;
    /// <summary>
    /// Minimum centre-to-centre distance in world units between defensive towers; it is compared
    /// squared and strictly, so towers exactly 3 apart are allowed.
    /// </summary>
    public const float DefensiveTowerMinSpacing = 3f;

    /// <summary>
    /// Players may not place pieces in the navigation-grid cells
    /// immediately adjacent to the arena edge. This keeps the mob
    /// spawn/exit ring clear so that mobs can always path around their
    /// walled room by walking the perimeter.
    /// </summary>
    public const int EdgeWallBuildExclusionCells = 2;
    /// <summary>
    /// Slack in world units, so a footprint edge that lands on the grid edge with float error still
    /// counts as inside.
    /// </summary>
    private const float BoundsTolerance = 0.01f;

    /// <param name="isCellLevel">
    /// Optional terrain gate: returns true when every *center* of the snapped
    /// (rotated) footprint lies on level ground (elevation variation within
    /// the allowed tolerance). The caller supplies surface data (steepness plus
    /// pad-top tiers); pieces may build on near-level pads, not on mid-slope.
    /// </param>
    public static BuildPlacementResult Evaluate(
        in BuildPlacementRequest request,
        IBuildPlacementGrid grid,
        IReadOnlyList<BuildPlacementTower>? existingTowers = null,
        Func<float, float, bool>? isCellLevel = null)
    {
        // Checked before the grid, so a bad template is reported even when the grid is also
        // missing.
        if (request.Piece is null || request.Piece.Id <= 0)
            return BuildPlacementResult.Failure(BuildPlacementFailureReason.InvalidTemplate);

        if (grid is null)
            return BuildPlacementResult.Failure(BuildPlacementFailureReason.GridUnavailable);

        // Snaps any angle to the nearest quarter turn, so the footprint swap and the returned
        // rotation agree.
        int normalizedRotationDegrees = NormalizeRotationDegrees(request.RotationDegrees);

        // 1. Resolve and validate the anchor cell.
        int gridX, gridZ;
        // Without an explicit cell, the world point picks the anchor through the grid's own
        // conversion; with one, the given indices are used as they are.
        if (!request.HasExplicitGridCell)
        {
            (gridX, gridZ) = grid.WorldToGrid(request.WorldX, request.WorldZ);
        }
        else
        {
            gridX = request.GridX;
            gridZ = request.GridZ;
        }

        // The anchor itself must lie on the grid. An explicit cell outside it is reported as an
        // invalid cell, while a world point outside it is out of bounds. No footprint exists yet,
        // so the failure echoes the request's world coordinates.
        if (gridX < 0 || gridX >= grid.Width || gridZ < 0 || gridZ >= grid.Height)
        {
            return BuildPlacementResult.Failure(
                request.HasExplicitGridCell ? BuildPlacementFailureReason.InvalidGridCell : BuildPlacementFailureReason.OutOfBounds,
                snappedWorldX: request.WorldX,
                snappedWorldZ: request.WorldZ,
                gridX: gridX,
                gridZ: gridZ,
                rotationDegrees: normalizedRotationDegrees);
        }

        (float snappedWorldX, float snappedWorldZ) = grid.GridToWorld(gridX, gridZ);
        // At 90 or 270 degrees, width and depth swap; for example, a 3x1 piece rotated 90 becomes
        // 1 wide and 3 deep.
        ResolveRotatedFootprintCells(request.Piece, normalizedRotationDegrees, out float footprintWidthCells, out float footprintDepthCells);
        // Axes with an even cell count move the centre by half a cell. For example, depth 2 with
        // cell size 1 moves an anchor at z 10 to 10.5, while odd sizes keep the anchor's position.
        snappedWorldX += ResolveEvenFootprintCenterOffset(footprintWidthCells, grid.CellSize);
        snappedWorldZ += ResolveEvenFootprintCenterOffset(footprintDepthCells, grid.CellSize);
        // World size is cell count times cell size; for example, 3 cells of 2 units give 6.
        float widthWorld = Math.Max(grid.CellSize * 0.25f, footprintWidthCells * grid.CellSize);
        float depthWorld = Math.Max(grid.CellSize * 0.25f, footprintDepthCells * grid.CellSize);

        // 2. Range gate relative to the player.
        if (request.HasBuilderPosition && request.MaxBuildRange > 0f)
        {
            // Distance is measured from the snapped, offset centre rather than the raw point, and
            // compared squared to avoid a square root. The gate is skipped when there is no
            // builder position or when the range is zero or negative.
            float dx = snappedWorldX - request.BuilderWorldX;
            float dz = snappedWorldZ - request.BuilderWorldZ;
            float distSqr = (dx * dx) + (dz * dz);
            float maxRange = request.MaxBuildRange;
            // A distance exactly at the maximum range passes; for example, range 14 allows a
            // squared distance of 196.
            if (distSqr > maxRange * maxRange)
            {
                return BuildPlacementResult.Failure(
                    BuildPlacementFailureReason.OutOfRange,
                    snappedWorldX: snappedWorldX,
                    snappedWorldZ: snappedWorldZ,
                    gridX: gridX,
                    gridZ: gridZ,
                    rotationDegrees: normalizedRotationDegrees,
                    footprintWidthCells: footprintWidthCells,
                    footprintDepthCells: footprintDepthCells,
                    footprintWidthWorld: widthWorld,
                    footprintDepthWorld: depthWorld);
            }
        }

        // 3. Footprint must lie inside the playable grid bounds.
        if (!IsFootprintInsideBounds(grid, snappedWorldX, snappedWorldZ, widthWorld, depthWorld))
        {
            return BuildPlacementResult.Failure(
                BuildPlacementFailureReason.OutOfBounds,
                snappedWorldX: snappedWorldX,
                snappedWorldZ: snappedWorldZ,
                gridX: gridX,
                gridZ: gridZ,
                rotationDegrees: normalizedRotationDegrees,
                footprintWidthCells: footprintWidthCells,
                footprintDepthCells: footprintDepthCells,
                footprintWidthWorld: widthWorld,
                footprintDepthWorld: depthWorld);
        }

        // 4. Compute overlapping cells.
        BuildPlacementFootprintCell[] cells = ResolveFootprintCells(grid, snappedWorldX, snappedWorldZ, widthWorld, depthWorld);
        // The grid's overlap query can return no cells, and that case is treated as off the
        // playable area.
        if (cells.Length == 0)
        {
            return BuildPlacementResult.Failure(
                BuildPlacementFailureReason.OutOfBounds,
                snappedWorldX: snappedWorldX,
                snappedWorldZ: snappedWorldZ,
                gridX: gridX,
                gridZ: gridZ,
                rotationDegrees: normalizedRotationDegrees,
                footprintWidthCells: footprintWidthCells,
                footprintDepthCells: footprintDepthCells,
                footprintWidthWorld: widthWorld,
                footprintDepthWorld: depthWorld);
        }

        // 4.5. Hard edge exclusion: reject any placement whose footprint
        // reaches the arena edge. The build zone must never extend all
        // the way to the wall.
        if (!IsFootprintInsideBuildableInterior(grid, cells))
        {
            // Unlike the earlier bounds failures, this one carries the resolved cells, so a caller
            // can see which ones reach the edge ring.
            return BuildPlacementResult.Failure(
                BuildPlacementFailureReason.OutOfBounds,
                snappedWorldX: snappedWorldX,
                snappedWorldZ: snappedWorldZ,
                gridX: gridX,
                gridZ: gridZ,
                rotationDegrees: normalizedRotationDegrees,
                footprintWidthCells: footprintWidthCells,
                footprintDepthCells: footprintDepthCells,
                footprintWidthWorld: widthWorld,
                footprintDepthWorld: depthWorld,
                footprintCells: cells);
        }

        // 5. Every cell must be level ground (pads allowed) and empty.
        for (int i = 0; i < cells.Length; i++)
        {
            BuildPlacementFootprintCell cell = cells[i];
            // Slope is tested before occupancy for each cell, so a cell that is both sloped and
            // occupied reports SteepSlope. The loop stops at the first failing cell in the grid's
            // order. Without a level callback, only occupancy is checked.
            if (isCellLevel is not null && !isCellLevel(cell.WorldX, cell.WorldZ))
            {
                return BuildPlacementResult.Failure(
                    BuildPlacementFailureReason.SteepSlope,
                    snappedWorldX: snappedWorldX,
                    snappedWorldZ: snappedWorldZ,
                    gridX: gridX,
                    gridZ: gridZ,
                    rotationDegrees: normalizedRotationDegrees,
                    footprintWidthCells: footprintWidthCells,
                    footprintDepthCells: footprintDepthCells,
                    footprintWidthWorld: widthWorld,
                    footprintDepthWorld: depthWorld,
                    footprintCells: cells);
            }

            CellState state = grid.GetCell(cell.GridX, cell.GridZ);
            // Any state other than Open blocks the placement.
            if (state != CellState.Open)
            {
                return BuildPlacementResult.Failure(
                    BuildPlacementFailureReason.BlockedFootprint,
                    snappedWorldX: snappedWorldX,
                    snappedWorldZ: snappedWorldZ,
                    gridX: gridX,
                    gridZ: gridZ,
                    rotationDegrees: normalizedRotationDegrees,
                    footprintWidthCells: footprintWidthCells,
                    footprintDepthCells: footprintDepthCells,
                    footprintWidthWorld: widthWorld,
                    footprintDepthWorld: depthWorld,
                    footprintCells: cells);
            }
        }

        // 6. Optional defensive-tower spacing gate.
        if (request.Piece.Kind == BuildPieceKind.DefensiveTower && existingTowers is not null)
        {
            // Comparing against the squared spacing of 9 avoids square roots.
            float minSqr = DefensiveTowerMinSpacing * DefensiveTowerMinSpacing;
            for (int i = 0; i < existingTowers.Count; i++)
            {
                BuildPlacementTower tower = existingTowers[i];
                // Dead towers and other kinds never block; the whole check runs only when placing
                // a defensive tower and a tower list is given.
                if (!tower.IsAlive || tower.Kind != BuildPieceKind.DefensiveTower)
                    continue;

                // Measured from the new piece's snapped centre to the tower's stored position.
                float dx = snappedWorldX - tower.WorldX;
                float dz = snappedWorldZ - tower.WorldZ;
                float distSqr = (dx * dx) + (dz * dz);
                if (distSqr < minSqr)
                {
                    return BuildPlacementResult.Failure(
                        BuildPlacementFailureReason.TooCloseToTower,
                        snappedWorldX: snappedWorldX,
                        snappedWorldZ: snappedWorldZ,
                        gridX: gridX,
                        gridZ: gridZ,
                        rotationDegrees: normalizedRotationDegrees,
                        footprintWidthCells: footprintWidthCells,
                        footprintDepthCells: footprintDepthCells,
                        footprintWidthWorld: widthWorld,
                        footprintDepthWorld: depthWorld,
                        footprintCells: cells);
                }
            }
        }

        // Success carries the same geometry as the failures, including the cells, so callers can
        // place or preview the piece from it.
        return BuildPlacementResult.Success(
            snappedWorldX: snappedWorldX,
            snappedWorldZ: snappedWorldZ,
            gridX: gridX,
            gridZ: gridZ,
            rotationDegrees: normalizedRotationDegrees,
            footprintWidthCells: footprintWidthCells,
            footprintDepthCells: footprintDepthCells,
            footprintWidthWorld: widthWorld,
            footprintDepthWorld: depthWorld,
            footprintCells: cells);
    }

    /// <summary>
    /// Gets the covered cells for a centre that has already been snapped. It repeats Evaluate's
    /// rotation and world-size steps but adds no even-size offset, so it expects a centre that
    /// already includes it, such as a result's snapped position.
    /// </summary>
    public static BuildPlacementFootprintCell[] ResolveFootprintCells(
        IBuildPlacementGrid grid,
        BuildPieceDefinition piece,
        float snappedWorldX,
        float snappedWorldZ,
        int rotationDegrees)
    {
        if (grid is null) throw new ArgumentNullException(nameof(grid));
        if (piece is null) throw new ArgumentNullException(nameof(piece));
        int normalizedRotationDegrees = NormalizeRotationDegrees(rotationDegrees);
        ResolveRotatedFootprintCells(piece, normalizedRotationDegrees, out float w, out float d);
        float widthWorld = Math.Max(grid.CellSize * 0.25f, w * grid.CellSize);
        float depthWorld = Math.Max(grid.CellSize * 0.25f, d * grid.CellSize);
        return ResolveFootprintCells(grid, snappedWorldX, snappedWorldZ, widthWorld, depthWorld);
    }

    /// <summary>
    /// Examples: -45 becomes 315, which is 3.5 quarter turns; MathF.Round rounds this to the even
    /// 4, which wraps to 0. 135 gives 1.5, rounds to 2, and yields 180. 100 gives about 1.11 and
    /// yields 90.
    /// </summary>
    public static int NormalizeRotationDegrees(int rotationDegrees)
    {
        int normalized = rotationDegrees % 360;
        if (normalized < 0)
            normalized += 360;

        // The % 4 folds a rounded full turn back to 0; for example, 350 gives about 3.89, which
        // rounds to 4 and becomes 0.
        int quarterTurns = (int)MathF.Round(normalized / 90f) % 4;
        if (quarterTurns < 0)
            quarterTurns += 4;
        return quarterTurns * 90;
    }

    public static void ResolveRotatedFootprintCells(
        BuildPieceDefinition piece,
        int rotationDegrees,
        out float widthCells,
        out float depthCells)
    {
        if (piece is null) throw new ArgumentNullException(nameof(piece));

        // Widths or depths below 1, including zero or negative ones, count as one cell.
        float baseWidth = Math.Max(1f, piece.WidthCells);
        float baseDepth = Math.Max(1f, piece.DepthCells);
        // The angle is normalized again here, so callers may pass raw degrees.
        bool swap = NormalizeRotationDegrees(rotationDegrees) is 90 or 270;
        widthCells = swap ? baseDepth : baseWidth;
        depthCells = swap ? baseWidth : baseDepth;
    }

    /// <summary>
    /// Reasons not listed fall through to a generic message; the line evaluator uses this text when
    /// a failure has no message of its own.
    /// </summary>
    public static string DescribeFailure(BuildPlacementFailureReason reason)
    {
        return reason switch
        {
            BuildPlacementFailureReason.PlayerUnavailable => "Player not ready.",
            BuildPlacementFailureReason.InvalidTemplate => "Invalid template.",
            BuildPlacementFailureReason.ArenaUnavailable => "Outside an active arena.",
            BuildPlacementFailureReason.GridUnavailable => "Navigation grid unavailable.",
            BuildPlacementFailureReason.InvalidGridCell => "Invalid grid cell.",
            BuildPlacementFailureReason.OutOfBounds => "Outside the buildable area.",
            BuildPlacementFailureReason.OutOfRange => "Too far away.",
            BuildPlacementFailureReason.BlockedFootprint => "Footprint is blocked.",
            BuildPlacementFailureReason.TooCloseToTower => "Too close to another tower.",
            BuildPlacementFailureReason.MissingMaterials => "Missing materials.",
            BuildPlacementFailureReason.LineTooLong => $"Wall line: max {32} segments.",
            BuildPlacementFailureReason.PlacementCapReached => "Build limit reached for this piece.",
            BuildPlacementFailureReason.PublicCombatZone => "Public combat ground cannot be claimed or built on.",
            BuildPlacementFailureReason.RequiredRoute => "Required travel routes must remain clear.",
            BuildPlacementFailureReason.CivicProtected => "Civic ground is protected from construction.",
            BuildPlacementFailureReason.SteepSlope => "The ground here is too steep to build on.",
            _ => "Placement blocked."
        };
    }

    /// <summary>
    /// Returns null for reasons that have no hint, so callers must handle a missing fix text.
    /// </summary>
    public static string? DescribeFix(BuildPlacementFailureReason reason)
    {
        return reason switch
        {
            BuildPlacementFailureReason.MissingMaterials => "Check required materials in the build menu.",
            BuildPlacementFailureReason.TooCloseToTower => "Leave more space between towers.",
            BuildPlacementFailureReason.PlacementCapReached => "Remove one of your existing pieces first.",
            BuildPlacementFailureReason.SteepSlope => "Build on the level ground below or on the flat top.",
            _ => null
        };
    }

    /// <summary>
    /// Returns half a cell only for whole even counts of 2 or more: 2 or 4 give cellSize / 2, while
    /// 1 or 3 give 0.
    /// </summary>
    private static float ResolveEvenFootprintCenterOffset(float footprintCells, float cellSize)
    {
        int rounded = (int)MathF.Round(footprintCells);
        if (rounded <= 1 || (rounded & 1) != 0)
            return 0f;

        // Fractional sizes are rejected here; for example, 2.5 rounds to 2 but differs by 0.5, so
        // it gets no offset.
        if (!(MathF.Abs(footprintCells - rounded) <= 0.001f))
            return 0f;

        return cellSize * 0.5f;
    }

    private static BuildPlacementFootprintCell[] ResolveFootprintCells(
        IBuildPlacementGrid grid,
        float snappedWorldX,
        float snappedWorldZ,
        float widthWorld,
        float depthWorld)
    {
        // Padding 0 asks the grid for the cells under the exact box; the array keeps the order of
        // the grid's list.
        var overlapping = grid.GetCellsOverlappingBox(snappedWorldX, snappedWorldZ, widthWorld, depthWorld, 0f);
        var cells = new BuildPlacementFootprintCell[overlapping.Count];
        for (int i = 0; i < overlapping.Count; i++)
        {
            (int cellX, int cellZ) = overlapping[i];
            (float cellWorldX, float cellWorldZ) = grid.GridToWorld(cellX, cellZ);
            // Each cell's world position comes from GridToWorld, and Evaluate's level callback
            // samples that point.
            cells[i] = new BuildPlacementFootprintCell(cellX, cellZ, cellWorldX, cellWorldZ);
        }

        return cells;
    }

    /// <summary>
    /// Axis-aligned box test against the grid's world rectangle, which runs from the origin to the
    /// origin plus size times cell size. For example, with origin 0 and 40 cells of 1 unit, a
    /// 2-wide box centred at 39 (edge at 40) passes, but one centred at 39.5 (edge at 40.5) fails.
    /// </summary>
    private static bool IsFootprintInsideBounds(
        IBuildPlacementGrid grid,
        float snappedWorldX,
        float snappedWorldZ,
        float widthWorld,
        float depthWorld)
    {
        float halfW = widthWorld * 0.5f;
        float halfD = depthWorld * 0.5f;

        float minX = snappedWorldX - halfW;
        float maxX = snappedWorldX + halfW;
        float minZ = snappedWorldZ - halfD;
        float maxZ = snappedWorldZ + halfD;

        float gridMinX = grid.OriginX;
        float gridMinZ = grid.OriginZ;
        float gridMaxX = grid.OriginX + (grid.Width * grid.CellSize);
        float gridMaxZ = grid.OriginZ + (grid.Height * grid.CellSize);

        return minX >= gridMinX - BoundsTolerance
            && minZ >= gridMinZ - BoundsTolerance
            && maxX <= gridMaxX + BoundsTolerance
            && maxZ <= gridMaxZ + BoundsTolerance;
    }

    /// <summary>
    /// Returns true only when every footprint cell is at least
    /// <see cref="EdgeWallBuildExclusionCells"/> away from every edge of
    /// the navigation grid. This is the core server-side guarantee that
    /// the arena perimeter (mob spawn ring + walk path) remains clear.
    /// </summary>
    private static bool IsFootprintInsideBuildableInterior(
        IBuildPlacementGrid grid,
        IReadOnlyList<BuildPlacementFootprintCell> footprintCells)
    {
        // If the arena is too small to have an interior, the edge
        // exclusion is skipped.
        if (grid.Width <= (EdgeWallBuildExclusionCells * 2) + 1
            || grid.Height <= (EdgeWallBuildExclusionCells * 2) + 1)
        {
            // With an exclusion of 2, a grid of 5 or fewer cells on either axis skips the check
            // entirely.
            return true;
        }

        int minAllowedX = EdgeWallBuildExclusionCells;
        int minAllowedZ = EdgeWallBuildExclusionCells;
        // Example: width 20 allows X from 2 through 17, leaving two blocked cells on each side;
        // width 6 allows only 2 and 3.
        int maxAllowedXInclusive = grid.Width - 1 - EdgeWallBuildExclusionCells;
        int maxAllowedZInclusive = grid.Height - 1 - EdgeWallBuildExclusionCells;

        for (int i = 0; i < footprintCells.Count; i++)
        {
            BuildPlacementFootprintCell cell = footprintCells[i];
            // A single cell inside the edge ring rejects the whole footprint.
            if (cell.GridX < minAllowedX
                || cell.GridX > maxAllowedXInclusive
                || cell.GridZ < minAllowedZ
                || cell.GridZ > maxAllowedZInclusive)
            {
                return false;
            }
        }

        return true;
    }
}
