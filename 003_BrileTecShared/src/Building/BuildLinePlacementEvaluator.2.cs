/*
 * Validates a multi-cell build line by running each cell through BuildPlacementEvaluator as a
 * single snapped placement, stopping at the first cell that fails. Input guards run in a fixed
 * order: template, grid, empty list, then the line cap. One set of occupied footprint cells is
 * shared across the whole line, so pieces whose footprints overlap are rejected. A failure carries
 * the failing cell's index and the placements accepted before it.
 */
using System;
using System.Collections.Generic;
using BrileTec.Shared.GameData;

namespace BrileTec.Shared.Building;

/// <summary>
/// Validates a shift-click line through the existing single-cell rules,
/// preserving the failing cell index and the first valid placements.
/// </summary>
public static class BuildLinePlacementEvaluator
{
    public static BuildLinePlacementResult Evaluate(
        BuildPieceDefinition piece,
        IReadOnlyList<BuildLineCell> cells,
        IBuildPlacementGrid grid,
        int rotationDegrees,
        bool hasBuilderPosition,
        float builderWorldX,
        float builderWorldZ,
        float maxBuildRange,
        IReadOnlyList<BuildPlacementTower> existingTowers = null)
    {
        if (piece is null || piece.Id <= 0)
        {
            return BuildLinePlacementResult.Failure(
                BuildPlacementFailureReason.InvalidTemplate,
                0);
        }

        if (grid is null)
        {
            return BuildLinePlacementResult.Failure(
                BuildPlacementFailureReason.GridUnavailable,
                0);
        }

        if (cells is null || cells.Count == 0)
        {
            return BuildLinePlacementResult.Failure(
                BuildPlacementFailureReason.InvalidGridCell,
                0);
        }

        // A rejected over-long line reports the last index, for example 40 cells gives failing
        // index 39.
        if (cells.Count > BuildLinePlanner.MaxLineCells)
        {
            // Defense in depth: the server enforces the line cap on every
            // action it receives, regardless of what the client sent.
            return BuildLinePlacementResult.Failure(
                BuildPlacementFailureReason.LineTooLong,
                cells.Count - 1);
        }

        var placements = new List<BuildPlacementResult>(cells.Count);
        // Collects every footprint cell claimed by accepted placements so far, so overlap is
        // checked against the whole line and not just the previous cell.
        var coveredCells = new HashSet<(int X, int Z)>();

        for (int i = 0; i < cells.Count; i++)
        {
            BuildLineCell cell = cells[i];
            // Every cell shares the piece, rotation, builder position and range; only the grid X
            // and Z change, and the world coordinates are passed as zero.
            var request = new BuildPlacementRequest(
                piece,
                0f,
                0f,
                rotationDegrees,
                true,
                cell.GridX,
                cell.GridZ,
                hasBuilderPosition,
                builderWorldX,
                builderWorldZ,
                maxBuildRange);

            BuildPlacementResult placement = BuildPlacementEvaluator.Evaluate(
                in request,
                grid,
                existingTowers);

            if (!placement.IsValid)
            {
                // The partial list holds only cells before index i, since the failing placement is
                // never added.
                return BuildLinePlacementResult.Failure(
                    placement.FailureReason,
                    i,
                    placement.FailureMessage,
                    placements);
            }

            for (int f = 0; f < placement.FootprintCells.Count; f++)
            {
                BuildPlacementFootprintCell fp = placement.FootprintCells[f];
                // HashSet.Add returns false on a repeat, so a duplicated cell in the input, or
                // neighbouring pieces whose footprints overlap, fail at the later index.
                if (!coveredCells.Add((fp.GridX, fp.GridZ)))
                {
                    return BuildLinePlacementResult.Failure(
                        BuildPlacementFailureReason.BlockedFootprint,
                        i,
                        null,
                        placements);
                }
            }

            placements.Add(placement);
        }

        // Placements keep the same order as the input cells.
        return BuildLinePlacementResult.Success(placements);
    }
}
