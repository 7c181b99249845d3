/*
 * Exercises build placement on a 20 by 20 navigation grid. It covers a single wall placed on a
 * free cell, a blocked cell and an edge cell, and line planning between two cells with its length
 * cap. It also evaluates a planned line that crosses a blocked cell. Each grid is built from a
 * cell array, written to bytes and read back, so every test also runs through the snapshot's
 * serialization.
 */
using BrileTec.Shared.Building;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Navigation;

namespace BrileTec.Shared.Tests;

public class BuildingTests
{
    private static SnapshotBuildPlacementGrid Grid(params (int X, int Z)[] blocked)
    {
        var cells = new CellState[20, 20];
        // Cells not listed keep the enum's default value; only the listed ones become Blocked.
        foreach (var (x, z) in blocked) cells[x, z] = CellState.Blocked;
        var snapshot = NavigationGridSnapshot.FromBytes(NavigationGridSnapshot.FromCells(cells, 1f, 0f, 0f).ToBytes());
        return new SnapshotBuildPlacementGrid(snapshot);
    }

    private static BuildPieceDefinition Wall()
    {
        // The catalog is filled with its defaults before the lookup, so the wooden wall exists
        // whichever test runs first.
        GameDataCatalog.Shared.EnsureDefaults();
        Assert.True(GameDataCatalog.Shared.TryGetBuildPiece(BuildPieceTemplateIds.WoodenWall, out var wall));
        return wall;
    }

    [Fact]
    public void EvaluatorAcceptsAFreeCellAndRefusesAnOccupiedOneWithItsReason()
    {
        var request = new BuildPlacementRequest(Wall(), 0f, 0f, HasExplicitGridCell: true, GridX: 10, GridZ: 10);

        var free = BuildPlacementEvaluator.Evaluate(request, Grid());
        Assert.True(free.IsValid);
        // With an explicit grid cell, the footprint is expected to include cell (10, 10) itself.
        Assert.Contains(free.FootprintCells, c => c.GridX == 10 && c.GridZ == 10);

        var blocked = BuildPlacementEvaluator.Evaluate(request, Grid((10, 10)));
        Assert.False(blocked.IsValid);
        Assert.Equal(BuildPlacementFailureReason.BlockedFootprint, blocked.FailureReason);
        // The message must be exactly the evaluator's description of the reason, so both come from
        // one place.
        Assert.Equal(BuildPlacementEvaluator.DescribeFailure(BuildPlacementFailureReason.BlockedFootprint), blocked.FailureMessage);

        var edge = BuildPlacementEvaluator.Evaluate(request with { GridX = 0, GridZ = 10 }, Grid());
        // Column 0 lies inside the grid, yet the evaluator reports OutOfBounds there on a grid
        // with nothing blocked.
        Assert.Equal(BuildPlacementFailureReason.OutOfBounds, edge.FailureReason);
    }

    [Fact]
    public void LinePlannerPlansAnLShapeAndRefusesOnePastTheCap()
    {
        var cells = new List<BuildLineCell>();

        Assert.True(BuildLinePlanner.TryPlanCells(0, 0, 2, 1, cells));
        // From (0, 0) to (2, 1) the plan runs along X first to (2, 0), then along Z to (2, 1):
        // four cells, corner included.
        Assert.Equal(new[] { new BuildLineCell(0, 0), new(1, 0), new(2, 0), new(2, 1) }, cells);
        // From 0 to MaxLineCells along X is MaxLineCells + 1 cells, one past the cap, so planning
        // fails.
        Assert.False(BuildLinePlanner.TryPlanCells(0, 0, BuildLinePlanner.MaxLineCells, 0, cells));
        // The list held four cells from the previous plan, so a failed plan must also clear it.
        Assert.Empty(cells);
    }

    [Fact]
    public void LineEvaluationStopsAtTheFirstBlockedSegment()
    {
        var cells = new List<BuildLineCell>();
        // The plan is the five cells (5, 5) to (9, 5).
        Assert.True(BuildLinePlanner.TryPlanCells(5, 5, 9, 5, cells));

        var result = BuildLinePlacementEvaluator.Evaluate(Wall(), cells, Grid((8, 5)), 0, false, 0f, 0f, 0f);

        Assert.False(result.IsValid);
        // Cell (8, 5) is the fourth of the five cells, index 3, which is the reported failed
        // index.
        Assert.Equal(3, result.FailedSegmentIndex);
        // The count equals the failed index rather than five, since evaluation stops at the
        // blocked segment.
        Assert.Equal(3, result.SegmentCount);
    }
}
