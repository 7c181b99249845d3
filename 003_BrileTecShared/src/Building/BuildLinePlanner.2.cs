using System;
using System.Collections.Generic;

namespace BrileTec.Shared.Building;

/// <summary>
/// Pure grid-cell planner for shift-click line building.
/// This class only decides WHICH cells get filled.
/// </summary>
public static class BuildLinePlanner
{
    public const int MaxLineCells = 32;

    /// <summary>
    /// Number of distinct cells in the 4-neighbor Manhattan path,
    /// including both endpoints.
    /// </summary>
    public static int CountCells(int startGridX, int startGridZ, int endGridX, int endGridZ)
    {
        // Example: (0,0) to (3,-2) gives 1 + 3 + 2 = 6 cells. Very distant endpoints can overflow
        // the subtraction.
        return 1 + Math.Abs(endGridX - startGridX) + Math.Abs(endGridZ - startGridZ);
    }

    /// <summary>
    /// Push every cell on an X-first Manhattan path between the endpoints
    /// into <paramref name="destination"/>. Returns false (and leaves the
    /// destination cleared) when the line would exceed the cell cap.
    /// </summary>
    public static bool TryPlanCells(
        int startGridX,
        int startGridZ,
        int endGridX,
        int endGridZ,
        List<BuildLineCell> destination)
    {
        if (destination is null)
        {
            throw new ArgumentNullException(nameof(destination));
        }

        // Cleared before the cap check so a rejected line never leaves stale cells behind.
        destination.Clear();

        if (CountCells(startGridX, startGridZ, endGridX, endGridZ) > MaxLineCells)
        {
            return false;
        }

        destination.Add(new BuildLineCell(startGridX, startGridZ));

        // Sign gives -1, 0 or +1, so the walk runs toward the end in either direction and skips
        // when equal.
        int stepX = Math.Sign(endGridX - startGridX);
        int curX = startGridX;
        while (curX != endGridX)
        {
            curX += stepX;
            destination.Add(new BuildLineCell(curX, startGridZ));
        }

        // The Z leg starts from the corner (endGridX, startGridZ); the start cell was already
        // added, so the corner appears once.
        int stepZ = Math.Sign(endGridZ - startGridZ);
        int curZ = startGridZ;
        while (curZ != endGridZ)
        {
            curZ += stepZ;
            // Example: (0,0) to (2,1) yields (0,0), (1,0), (2,0), (2,1).
            destination.Add(new BuildLineCell(endGridX, curZ));
        }

        return true;
    }
}
