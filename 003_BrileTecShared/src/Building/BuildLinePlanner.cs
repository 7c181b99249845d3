using System;
using System.Collections.Generic;

namespace BrileTec.Shared.Building;

/// <summary>
/// A snapped planning cell. Cells remain ordered, so segment n is
/// evaluated from cells[n].
/// </summary>
public readonly record struct BuildLineCell(int GridX, int GridZ);
/// <summary>
/// Converts a start/end pair of already-snapped grid cells into a validated,
/// orthogonal line.
/// </summary>
public static class BuildLinePlanner
{
    public const int MaxLineCells=1<<5;
    /// <summary>
    /// This is an inclusive Manhattan count, so (0,0) to (3,2) gives 6 cells.
    /// </summary>
    public static int CountCells(int startGridX,int startGridZ,int endGridX,int endGridZ) =>
        1+Math.Abs(endGridX-startGridX)+Math.Abs(endGridZ-startGridZ);
    public static bool TryPlanCells(int startGridX,int startGridZ,int endGridX,int endGridZ,
        List<BuildLineCell> destination)
    {
        if (destination == null) throw new ArgumentNullException(nameof(destination));
        destination.Clear();
        // An overlong request returns false and leaves destination empty.
        if (CountCells(startGridX,startGridZ,endGridX,endGridZ)>MaxLineCells) return false;
        destination.Add(new BuildLineCell(startGridX,startGridZ));
        int stepX=Math.Sign(endGridX-startGridX), x=startGridX;
        while (x!=endGridX) destination.Add(new BuildLineCell(x+=stepX,startGridZ));
        // X is walked along the start row, then Z along the end column. For example, (0,0) to
        // (2,1) yields (0,0),(1,0),(2,0),(2,1).
        int stepZ=Math.Sign(endGridZ-startGridZ), z=startGridZ;
        while (z!=endGridZ) destination.Add(new BuildLineCell(endGridX,z+=stepZ));
        return true;
    }
}
