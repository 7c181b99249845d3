/*
 * Validates a whole line of build cells by running the single-placement evaluator on each cell in
 * order and collecting one result per cell. The line fails at the first invalid cell, or at the
 * first footprint cell already claimed by an earlier segment of the same line. A failure reports
 * that segment's index along with the segments accepted so far. A line where every cell is valid
 * succeeds with all the results.
 */
using System;
using System.Collections.Generic;
using BrileTec.Shared.GameData;

namespace BrileTec.Shared.Building;

/// <summary>Result of evaluating an ordered sequence of snapped cells.</summary>
public readonly record struct BuildLinePlacementResult(
    bool IsValid, BuildPlacementFailureReason FailureReason, string FailureMessage,
    int FailedSegmentIndex, IReadOnlyList<BuildPlacementResult> Segments)
{
    public int SegmentCount => Segments.Count;
    public static BuildLinePlacementResult Success(IReadOnlyList<BuildPlacementResult> segments) => new(
        true, BuildPlacementFailureReason.None, string.Empty, -1, segments);
    /// <summary>
    /// An empty or whitespace message is replaced by the shared failure text for the reason, and a
    /// null segment list becomes an empty array, so Segments and SegmentCount are never null.
    /// </summary>
    public static BuildLinePlacementResult Failure(BuildPlacementFailureReason reason,int failedSegmentIndex, string message = null,
        IReadOnlyList<BuildPlacementResult> segments = null) => new(false, reason,
        string.IsNullOrWhiteSpace(message) ? BuildPlacementEvaluator.DescribeFailure(reason) : message,
        failedSegmentIndex, segments ?? Array.Empty<BuildPlacementResult>());
}
public static class BuildLinePlacementEvaluator
{
    public static BuildLinePlacementResult Evaluate(BuildPieceDefinition piece, IReadOnlyList<BuildLineCell> cells,
        IBuildPlacementGrid grid, int rotationDegrees, bool hasBuilderPosition, float builderWorldX,
        float builderWorldZ, float maxBuildRange, IReadOnlyList<BuildPlacementTower> existingTowers = null,
        Func<float,float,bool> isCellLevel = null)
    {
        if (piece == null || piece.Id <= 0) return BuildLinePlacementResult.Failure(BuildPlacementFailureReason.InvalidTemplate,0);
        if (grid == null) return BuildLinePlacementResult.Failure(BuildPlacementFailureReason.GridUnavailable,0);
        if (cells == null || cells.Count == 0) return BuildLinePlacementResult.Failure(BuildPlacementFailureReason.InvalidGridCell,0);
        // A line that is too long reports the last cell's index; for example, 40 cells fail at
        // index 39.
        if (cells.Count > BuildLinePlanner.MaxLineCells) return BuildLinePlacementResult.Failure(
            BuildPlacementFailureReason.LineTooLong,cells.Count-1);
        var segments = new List<BuildPlacementResult>(cells.Count);
        // Collects every grid cell occupied by accepted segments so that overlapping footprints
        // within one line are caught; the grid itself is not updated between segments.
        var footprint = new HashSet<(int,int)>();
        for (int index=0; index<cells.Count; index++)
        {
            var cell = cells[index];
            // Each cell is passed as the anchor grid cell, with the shared rotation, builder
            // position and range.
            var request = new BuildPlacementRequest(piece,0,0,rotationDegrees,true,cell.GridX,cell.GridZ,
                hasBuilderPosition,builderWorldX,builderWorldZ,maxBuildRange);
            var result = BuildPlacementEvaluator.Evaluate(request,grid,existingTowers,isCellLevel);
            if (!result.IsValid) return BuildLinePlacementResult.Failure(result.FailureReason,index,
                result.FailureMessage,segments);
            for (int cellIndex=0; cellIndex<result.FootprintCells.Count; cellIndex++)
            {
                var occupied = result.FootprintCells[cellIndex];
                if (!footprint.Add((occupied.GridX,occupied.GridZ))) return BuildLinePlacementResult.Failure(
                    BuildPlacementFailureReason.BlockedFootprint,index,segments:segments);
            }
            segments.Add(result);
        }
        return BuildLinePlacementResult.Success(segments);
    }
}
