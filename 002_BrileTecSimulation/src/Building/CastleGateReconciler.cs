/*
 * Turns the live wall pieces in every arena into a list of gate plans. Alive walls are grouped by
 * owner and arena and split into 4-connected components. The perimeter of each component's
 * bounding box is then walked to find short gaps with that owner's cells on both sides. Existing
 * generated gates go into their own set and only ever count as gaps, while a per-cell owner map
 * lets a scan reject perimeter cells held by other owners. A component yields plans only if all
 * four sides scan cleanly, and each run of one to three gap cells becomes one plan placed at the
 * run's midpoint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Navigation;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Building;

/// <summary>
/// Detects completed walls/fences that form a closed loop and plans matching server-owned castle-gate
/// entities. This is intentionally a read-only planner: callers own the actual spawn/remove side effects.
///
/// Safeguards before any plan is emitted:
/// * Boundary cells of another owner's walls invalidate the loop.
/// * Gap cells must be existing generated castle gates or open cells inside the grid.
/// * Missing/damaged segments and gaps must be one to three grid cells and must have a source cell on
///   both sides of the run.
/// </summary>
public static class CastleGateReconciler
{
    /// <summary>
    /// Owner id written into every emitted plan, so gates belong to no builder even though they are
    /// planned from one owner's walls.
    /// </summary>
    public const int ServerOwnedGatePlayerId = 0;
    /// <summary>
    /// Marks a cell claimed by walls of two different owners; for any owner id other than
    /// int.MinValue it differs from the scanned owner, so ResolveBoundaryCellStatus reports such a
    /// cell as Invalid whenever it is not in the scanned component.
    /// </summary>
    private const int MixedOwner = -2147483648;

    /// <summary>
    /// Returns an empty list when there are no alive walls. Owner-arena groups whose arena index is
    /// outside 0..arenaCount-1, or whose grid provider returns null, are skipped silently rather
    /// than throwing.
    /// </summary>
    public static IReadOnlyList<CastleGatePlan> PlanDesiredGates(
        IReadOnlyCollection<TowerState> towers,
        Func<int, NavigationGrid> gridProvider,
        int arenaCount)
    {
        if (towers == null) throw new ArgumentNullException(nameof(towers));
        if (gridProvider == null) throw new ArgumentNullException(nameof(gridProvider));

        // Three lookups are filled in one pass: owned cells per owner and arena for component
        // extraction, the owner of each arena cell for cross-owner checks, and generated-gate
        // cells that may be reused as gaps.
        var sourceCellsByOwnerArena = new Dictionary<OwnerArenaKey, HashSet<(int X, int Z)>>();
        var sourceOwnersByCell = new Dictionary<GateCellKey, int>();
        var generatedGateCells = new HashSet<GateCellKey>();

        // Existing generated gates are read-only references. Do not include them as owner source cells:
        // doing so would make a missing/opened generated gate repair from itself instead of from the
        // neighboring owner-built barrier cells.
        foreach (var tower in towers)
        {
            // Only alive pieces of kind Wall take part; cells of dead walls are left to be judged
            // as gaps by the grid.
            if (!tower.IsAlive || !IsBuildStructure(tower)) continue;
            bool isGeneratedGate = BuildPieceTemplateIds.IsGeneratedCastleGate(tower.BuildTemplateId);
            foreach (var cell in EnumerateTowerCells(tower))
            {
                var gateCell = new GateCellKey(tower.ArenaIndex, cell.X, cell.Z);
                if (isGeneratedGate)
                {
                    generatedGateCells.Add(gateCell);
                    continue;
                }

                var ownerArena = new OwnerArenaKey(tower.OwnerPlayerId, tower.ArenaIndex);
                if (!sourceCellsByOwnerArena.TryGetValue(ownerArena, out var cells))
                {
                    cells = new HashSet<(int X, int Z)>();
                    sourceCellsByOwnerArena.Add(ownerArena, cells);
                }
                cells.Add(cell);
                // Once a cell is mixed it stays mixed, because any later owner id differs from
                // MixedOwner; a repeat from the same owner just rewrites its own id.
                if (sourceOwnersByCell.TryGetValue(gateCell, out int existingOwner) && existingOwner != tower.OwnerPlayerId)
                    sourceOwnersByCell[gateCell] = MixedOwner;
                else
                    sourceOwnersByCell[gateCell] = tower.OwnerPlayerId;
            }
        }

        var desired = new List<CastleGatePlan>();
        foreach (var ownerArenaCells in sourceCellsByOwnerArena)
        {
            var ownerArena = ownerArenaCells.Key;
            if (ownerArena.ArenaIndex < 0 || ownerArena.ArenaIndex >= arenaCount) continue;
            var grid = gridProvider(ownerArena.ArenaIndex);
            if (grid == null) continue;

            // Disconnected wall groups of the same owner are judged separately, so two separate
            // enclosures each get their own gates.
            foreach (var component in ExtractConnectedComponents(ownerArenaCells.Value))
                PlanGatesForComponent(ownerArena, component, sourceOwnersByCell, generatedGateCells, grid, desired);
        }

        return desired;
    }

    /// <summary>
    /// Order-sensitive comparison: the same cells in a different order count as different. Planned
    /// runs list their cells in scan order, with increasing X for horizontal runs and increasing Z
    /// for vertical ones.
    /// </summary>
    public static bool CellsMatch(IReadOnlyList<(int X, int Z)> left, IReadOnlyList<(int X, int Z)> right)
    {
        if (left.Count != right.Count) return false;
        for (int i = 0; i < left.Count; i++)
        {
            var a = left[i];
            var b = right[i];
            if (a.X != b.X || a.Z != b.Z) return false;
        }
        return true;
    }

    private static void PlanGatesForComponent(
        OwnerArenaKey ownerArena,
        HashSet<(int X, int Z)> component,
        Dictionary<GateCellKey, int> sourceOwnersByCell,
        HashSet<GateCellKey> generatedGateCells,
        NavigationGrid grid,
        List<CastleGatePlan> desired)
    {
        // Fewer than four cells cannot surround anything. The span check below then requires a
        // bounding box of at least 3 by 3 cells.
        if (component.Count < 4)
            return;

        int minX = component.Min(cell => cell.X);
        int maxX = component.Max(cell => cell.X);
        int minZ = component.Min(cell => cell.Z);
        int maxZ = component.Max(cell => cell.Z);

        // A closed loop needs some interior area.
        if (maxX - minX < 2 || maxZ - minZ < 2)
            return;

        // Runs from all four sides are gathered here first; if any side fails, the method returns
        // before adding anything, so a component gets either all its gates or none.
        var runs = new List<MissingRun>();

        // Two horizontal and two vertical sides. Corners belong to their horizontal sides; a corner
        // must still be source-owned for the run containing it to be eligible.
        if (!ScanHorizontalSide(minX, maxX, minZ, ownerArena, component, sourceOwnersByCell, generatedGateCells, grid, runs))
            return;
        if (!ScanHorizontalSide(minX, maxX, maxZ, ownerArena, component, sourceOwnersByCell, generatedGateCells, grid, runs))
            return;
        // The vertical sides include minZ and maxZ, so the corner cells already checked by the
        // horizontal scans act as the source cells at either end.
        if (!ScanVerticalSide(minZ, maxZ, minX, ownerArena, component, sourceOwnersByCell, generatedGateCells, grid, runs))
            return;
        if (!ScanVerticalSide(minZ, maxZ, maxX, ownerArena, component, sourceOwnersByCell, generatedGateCells, grid, runs))
            return;

        foreach (var run in runs)
        {
            // Run length picks the template; a result of 0 drops just that run while the other
            // runs are still planned.
            int templateId = BuildPieceTemplateIds.ResolveCastleGateTemplateId(run.Cells.Length);
            if (templateId == 0)
                continue;

            var first = run.Cells[0];
            var last = run.Cells[^1];
            // The centre is the midpoint of the first and last cells' world positions at height 0;
            // for a single-cell run it is that cell's own world position.
            var firstWorld = grid.GridToWorld(first.X, first.Z);
            var lastWorld = grid.GridToWorld(last.X, last.Z);
            var position = new Vector3(
                (firstWorld.X + lastWorld.X) * 0.5f,
                0f,
                (firstWorld.Z + lastWorld.Z) * 0.5f);
            // horizontal: wall faces along X, so Y=0; vertical: wall faces along Z, so Y=90.
            int rotationDegrees = run.Horizontal ? 0 : 90;

            // The plan is anchored at the run's first cell, which has the lowest X for a
            // horizontal run or the lowest Z for a vertical one, and it carries the full cell
            // array.
            desired.Add(new CastleGatePlan(
                ServerOwnedGatePlayerId,
                ownerArena.ArenaIndex,
                templateId,
                rotationDegrees,
                first.X,
                first.Z,
                position,
                run.Cells));
        }
    }

    /// <summary>
    /// Walks one row at fixed z from minX to maxX, feeding each cell into the shared run state; a
    /// false result from any cell, or from closing the trailing run, aborts the whole component.
    /// </summary>
    private static bool ScanHorizontalSide(
        int minX,
        int maxX,
        int z,
        OwnerArenaKey ownerArena,
        HashSet<(int X, int Z)> component,
        Dictionary<GateCellKey, int> sourceOwnersByCell,
        HashSet<GateCellKey> generatedGateCells,
        NavigationGrid grid,
        List<MissingRun> runs)
    {
        var run = new List<(int X, int Z)>();
        int runStartIndex = -1;
        // For minX 10 and maxX 14 the side has 5 cells indexed 0..4, and only indices 1..3 can
        // hold a gap, because both ends need a flanking source cell.
        int sideLength = maxX - minX + 1;

        for (int x = minX; x <= maxX; x++)
        {
            if (!ScanBoundaryCell((x, z), x - minX, sideLength, horizontal: true,
                    ownerArena, component, sourceOwnersByCell, generatedGateCells, grid,
                    runs, run, ref runStartIndex))
            {
                return false;
            }
        }

        // Closes a run still open at the end of the row; such a run touches the last index, so
        // FinishRun rejects it.
        return FinishRun(run, runStartIndex, sideLength, horizontal: true, runs);
    }

    /// <summary>
    /// Same walk as ScanHorizontalSide, but down a column at fixed x, producing runs marked
    /// vertical.
    /// </summary>
    private static bool ScanVerticalSide(
        int minZ,
        int maxZ,
        int x,
        OwnerArenaKey ownerArena,
        HashSet<(int X, int Z)> component,
        Dictionary<GateCellKey, int> sourceOwnersByCell,
        HashSet<GateCellKey> generatedGateCells,
        NavigationGrid grid,
        List<MissingRun> runs)
    {
        var run = new List<(int X, int Z)>();
        int runStartIndex = -1;
        int sideLength = maxZ - minZ + 1;

        for (int z = minZ; z <= maxZ; z++)
        {
            if (!ScanBoundaryCell((x, z), z - minZ, sideLength, horizontal: false,
                    ownerArena, component, sourceOwnersByCell, generatedGateCells, grid,
                    runs, run, ref runStartIndex))
            {
                return false;
            }
        }

        return FinishRun(run, runStartIndex, sideLength, horizontal: false, runs);
    }

    /// <summary>
    /// Advances the run state by one cell. An owned cell closes any open run and resets the state,
    /// a gap cell opens or extends the run, and an invalid cell fails the side at once.
    /// </summary>
    private static bool ScanBoundaryCell(
        (int X, int Z) cell,
        int index,
        int sideLength,
        bool horizontal,
        OwnerArenaKey ownerArena,
        HashSet<(int X, int Z)> component,
        Dictionary<GateCellKey, int> sourceOwnersByCell,
        HashSet<GateCellKey> generatedGateCells,
        NavigationGrid grid,
        List<MissingRun> runs,
        List<(int X, int Z)> cells,
        ref int runStartIndex)
    {
        var status = ResolveBoundaryCellStatus(cell, ownerArena, component, sourceOwnersByCell, generatedGateCells, grid);
        if (status == BoundaryCellStatus.Invalid)
            return false;

        if (status == BoundaryCellStatus.Owned)
        {
            if (!FinishRun(cells, runStartIndex, sideLength, horizontal, runs))
                return false;
            runStartIndex = -1;
            cells.Clear();
            return true;
        }

        // The index is recorded only at the first gap cell, so runStartIndex marks where the run
        // began along the side.
        if (runStartIndex < 0) runStartIndex = index;
        cells.Add(cell);
        return true;
    }

    /// <summary>
    /// Validates a closed run and stores its cells; having no open run (start index -1) passes. A
    /// run starting at index 0 or ending at the last index lacks a source cell on one side and
    /// fails, and so does one longer than three. On a 5-cell side, a gap over indices 1..3 passes
    /// but 1..4 fails.
    /// </summary>
    private static bool FinishRun(
        List<(int X, int Z)> cells,
        int runStartIndex,
        int sideLength,
        bool horizontal,
        List<MissingRun> runs)
    {
        if (runStartIndex < 0)
            return true;

        int runEndIndex = runStartIndex + cells.Count - 1;
        if (runStartIndex == 0 || runEndIndex >= sideLength - 1) return false;
        if (cells.Count is < 1 or > 3) return false;

        // ToArray takes a separate array because the caller clears and reuses the list for the
        // next run.
        runs.Add(new MissingRun(cells.ToArray(), horizontal));
        return true;
    }

    /// <summary>
    /// Order matters: component membership wins first, then any source wall at the cell decides
    /// Owned or Invalid by its owner. Next, an existing generated gate counts as a gap whatever the
    /// grid's cell state is. Only the remaining cells are checked against the grid bounds and the
    /// Open state.
    /// </summary>
    private static BoundaryCellStatus ResolveBoundaryCellStatus(
        (int X, int Z) cell,
        OwnerArenaKey ownerArena,
        HashSet<(int X, int Z)> component,
        Dictionary<GateCellKey, int> sourceOwnersByCell,
        HashSet<GateCellKey> generatedGateCells,
        NavigationGrid grid)
    {
        if (component.Contains(cell)) return BoundaryCellStatus.Owned;

        var gateCell = new GateCellKey(ownerArena.ArenaIndex, cell.X, cell.Z);
        if (sourceOwnersByCell.TryGetValue(gateCell, out int sourceOwner))
        {
            // Walls are faction-specific. Other owners' walls do not complete this owner's loop and
            // cannot be used as internal gate cells either.
            return sourceOwner == ownerArena.OwnerPlayerId
                ? BoundaryCellStatus.Owned
                : BoundaryCellStatus.Invalid;
        }

        if (generatedGateCells.Contains(gateCell))
            return BoundaryCellStatus.GapEligible;
        if (!IsInsideGrid(grid, cell.X, cell.Z))
            return BoundaryCellStatus.Invalid;

        return grid.GetCell(cell.X, cell.Z) == CellState.Open
            ? BoundaryCellStatus.GapEligible
            : BoundaryCellStatus.Invalid;
    }

    /// <summary>
    /// Breadth-first flood fill over 4-neighbours; each input cell lands in exactly one component.
    /// Cells touching only diagonally are not connected, so walls joined only at a diagonal corner
    /// split into separate components. Components are produced lazily, one per iteration.
    /// </summary>
    private static IEnumerable<HashSet<(int X, int Z)>> ExtractConnectedComponents(HashSet<(int X, int Z)> cells)
    {
        var unvisited = new HashSet<(int X, int Z)>(cells);
        // The queue is shared across components and is empty each time a component is yielded.
        var queue = new Queue<(int X, int Z)>();

        while (unvisited.Count > 0)
        {
            var start = unvisited.First();
            unvisited.Remove(start);
            var component = new HashSet<(int X, int Z)> { start };
            queue.Enqueue(start);

            while (queue.Count > 0)
            {
                var cell = queue.Dequeue();
                TryAddNeighbor((cell.X + 1, cell.Z), unvisited, component, queue);
                TryAddNeighbor((cell.X - 1, cell.Z), unvisited, component, queue);
                TryAddNeighbor((cell.X, cell.Z + 1), unvisited, component, queue);
                TryAddNeighbor((cell.X, cell.Z - 1), unvisited, component, queue);
            }

            yield return component;
        }
    }

    private static void TryAddNeighbor(
        (int X, int Z) cell,
        HashSet<(int X, int Z)> unvisited,
        HashSet<(int X, int Z)> component,
        Queue<(int X, int Z)> queue)
    {
        // Remove doubles as the visited check: a cell already taken, or one that is not a wall
        // cell, is skipped, so no cell is queued twice.
        if (!unvisited.Remove(cell)) return;
        component.Add(cell);
        queue.Enqueue(cell);
    }

    private static IEnumerable<(int X, int Z)> EnumerateTowerCells(TowerState tower)
    {
        // A piece with no blocked-cell list counts as occupying its single anchor cell.
        if (tower.BlockedCells.Count == 0)
        {
            yield return (tower.GridX, tower.GridZ);
            yield break;
        }

        for (int i = 0; i < tower.BlockedCells.Count; i++)
        {
            var (cellX, cellZ) = tower.BlockedCells[i];
            yield return (cellX, cellZ);
        }
    }

    private static bool IsBuildStructure(TowerState tower)
        => tower.BuildPieceKind is BuildPieceKind.Wall;

    private static bool IsInsideGrid(NavigationGrid grid, int x, int z)
        => x >= 0 && z >= 0 && x < grid.Width && z < grid.Height;

    private readonly record struct OwnerArenaKey(int OwnerPlayerId, int ArenaIndex);
    /// <summary>
    /// Arena index is part of the key, so equal coordinates in different arenas never collide.
    /// </summary>
    private readonly record struct GateCellKey(int ArenaIndex, int X, int Z);
    private readonly record struct MissingRun((int X, int Z)[] Cells, bool Horizontal);

    private enum BoundaryCellStatus { Owned, GapEligible, Invalid }
}
