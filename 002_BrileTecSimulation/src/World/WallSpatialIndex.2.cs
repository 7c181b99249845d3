using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using VisibilityWallSeam = BrileTec.Shared.Bundles.VisibilityWallSeam;

namespace BrileTec.Simulation.World;

/// <summary>
/// Uniform-grid spatial index over wall segments for line-of-sight queries.
///
/// The grid is built once from the arena wall layout. It handles both raw wall occlusion
/// and, when an inward tolerance is given, occlusion by the seams between adjacent walls.
///
/// Allocation profile: zero per-query. The cell arrays hold wall and seam index lists that
/// are built once and never mutated.
/// </summary>
public sealed class WallSpatialIndex
{
    private readonly float _cellSize;
    private readonly float _invCellSize;
    private readonly int   _gridWidth;
    private readonly int   _gridHeight;
    private readonly float _originX;
    private readonly float _originZ;
    private readonly int[][] _cells;
    private readonly float[] _wallMinX;
    private readonly float[] _wallMaxX;
    private readonly float[] _wallMinZ;
    private readonly float[] _wallMaxZ;
    private readonly int   _wallCount;
    private readonly bool[] _wallIsRock;
    private readonly VisibilityWallSeam[] _visibilitySeams;
    private readonly int[][] _visibilitySeamCells;

    /// <summary>
    /// Build from a flat wall list (world-space centres), using 10-unit cells by default.
    /// </summary>
    public WallSpatialIndex(List<WallSegment> walls, float cellSize = 10f)
        : this(walls, VisibilityWallSeamTopology.Build(walls, 0.06f), cellSize) { }

    public int WallCount => _wallCount;
    public int GridWidth => _gridWidth;
    public int GridHeight => _gridHeight;

    /// <summary>
    /// Seam and wall cell lists are built once here and never mutated, which is what lets queries
    /// run without allocating.
    /// </summary>
    internal WallSpatialIndex(
        List<WallSegment> walls,
        VisibilityWallSeam[] visibilitySeams,
        float cellSize = 10f,
        IReadOnlyList<ArenaWallRole>? wallRoles = null)
    {
        _wallCount = walls.Count;
        _cellSize  = cellSize;
        _invCellSize = 1f / cellSize;
        _wallIsRock = Array.Empty<bool>();

        // With no walls the grid is 0x0, and CellX/CellZ would clamp to -1, so HasLineOfSight must
        // return before any cell lookup.
        if (_wallCount == 0)
        {
            _wallMinX = Array.Empty<float>();
            _wallMaxX = Array.Empty<float>();
            _wallMinZ = Array.Empty<float>();
            _wallMaxZ = Array.Empty<float>();
            _visibilitySeams = Array.Empty<VisibilityWallSeam>();
            _gridWidth = 0;
            _gridHeight = 0;
            _cells = Array.Empty<int[]>();
            _visibilitySeamCells = Array.Empty<int[]>();
            return;
        }

        float minX = float.MaxValue, maxX = float.MinValue;
        float minZ = float.MaxValue, maxZ = float.MinValue;
        _wallMinX = new float[_wallCount];
        _wallMaxX = new float[_wallCount];
        _wallMinZ = new float[_wallCount];
        _wallMaxZ = new float[_wallCount];

        // Rock flags are only built when roles line up one-to-one with walls; otherwise
        // _wallIsRock stays empty and every wall is tested as a plain AABB.
        if (wallRoles is not null && wallRoles.Count == _wallCount)
        {
            _wallIsRock = new bool[_wallCount];
            for (var roleIndex = 0; roleIndex < _wallCount; roleIndex++)
            {
                _wallIsRock[roleIndex] = RockOccluderFootprint.IsRockRole(wallRoles[roleIndex]);
            }
        }

        for (var wallIndex = 0; wallIndex < _wallCount; wallIndex++)
        {
            var wall = walls[wallIndex];
            var halfX = wall.Size.X * 0.5f;
            var halfZ = wall.Size.Z * 0.5f;
            _wallMinX[wallIndex] = wall.Center.X - halfX;
            _wallMaxX[wallIndex] = wall.Center.X + halfX;
            _wallMinZ[wallIndex] = wall.Center.Z - halfZ;
            _wallMaxZ[wallIndex] = wall.Center.Z + halfZ;
            if (_wallMinX[wallIndex] < minX) minX = _wallMinX[wallIndex];
            if (_wallMaxX[wallIndex] > maxX) maxX = _wallMaxX[wallIndex];
            if (_wallMinZ[wallIndex] < minZ) minZ = _wallMinZ[wallIndex];
            if (_wallMaxZ[wallIndex] > maxZ) maxZ = _wallMaxZ[wallIndex];
        }

        // The grid gets one cell of padding below the wall bounds and two extra columns/rows
        // above, so every wall edge lands strictly inside the grid before clamping. Example: walls
        // spanning X 0..25 with 10-unit cells give origin -10 and width ceil(35/10)+2 = 6.
        _originX = minX - cellSize;
        _originZ = minZ - cellSize;
        _gridWidth  = (int)MathF.Ceiling((maxX - _originX) / cellSize) + 2;
        _gridHeight = (int)MathF.Ceiling((maxZ - _originZ) / cellSize) + 2;
        _cells = new int[_gridWidth * _gridHeight][];
        _visibilitySeams = visibilitySeams;
        _visibilitySeamCells = new int[_gridWidth * _gridHeight][];

        // Bin each wall into every cell its AABB overlaps — a wall spanning a cell-boundary
        // is registered in both cells so a ray entering from either side will test it.
        var builders = new List<int>[_gridWidth * _gridHeight];
        for (var wallIndex = 0; wallIndex < _wallCount; wallIndex++)
        {
            // CellX/CellZ clamp, so a wall bound that falls outside the grid still maps to an edge
            // cell rather than being dropped.
            var cellMinX = CellX(_wallMinX[wallIndex]);
            var cellMaxX = CellX(_wallMaxX[wallIndex]);
            var cellMinZ = CellZ(_wallMinZ[wallIndex]);
            var cellMaxZ = CellZ(_wallMaxZ[wallIndex]);
            for (var cz = cellMinZ; cz <= cellMaxZ; cz++)
            {
                for (var cx = cellMinX; cx <= cellMaxX; cx++)
                {
                    var cellIndex = cz * _gridWidth + cx;
                    var list = builders[cellIndex];
                    if (list is null)
                    {
                        list = new List<int>(4);
                        builders[cellIndex] = list;
                    }
                    list.Add(wallIndex);
                }
            }
        }

        // Seams are binned the same way as walls but in a separate grid, since they are tested
        // only when an inward tolerance and a visibility arena are both given.
        var seamBuilders = new List<int>[_gridWidth * _gridHeight];
        for (var seamIndex = 0; seamIndex < _visibilitySeams.Length; seamIndex++)
        {
            var seam = _visibilitySeams[seamIndex];
            var cellMinX = CellX(seam.MinX);
            var cellMaxX = CellX(seam.MaxX);
            var cellMinZ = CellZ(seam.MinZ);
            var cellMaxZ = CellZ(seam.MaxZ);
            for (var cz = cellMinZ; cz <= cellMaxZ; cz++)
            {
                for (var cx = cellMinX; cx <= cellMaxX; cx++)
                {
                    var cellIndex = cz * _gridWidth + cx;
                    var list = seamBuilders[cellIndex];
                    if (list is null)
                    {
                        list = new List<int>(2);
                        seamBuilders[cellIndex] = list;
                    }
                    list.Add(seamIndex);
                }
            }
        }

        // Cells that receive nothing stay null rather than holding an empty array; the query loop
        // checks for null.
        for (var i = 0; i < builders.Length; i++)
        {
            if (builders[i] is not null) _cells[i] = builders[i]!.ToArray();
            if (seamBuilders[i] is not null) _visibilitySeamCells[i] = seamBuilders[i]!.ToArray();
        }
    }

    /// <summary>
    /// Returns true iff the world-space segment from
    /// (<paramref name="startX"/>, <paramref name="startZ"/>) to
    /// (<paramref name="endX"/>, <paramref name="endZ"/>) is unoccluded by any indexed wall.
    ///
    /// When a visibility arena is given, only the static walls it includes are tested. With a
    /// positive inward tolerance, seams between two included walls block sight as well.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool HasLineOfSight(
        float startX,
        float startZ,
        float endX,
        float endZ,
        ArenaLayout? visibilityArena = null,
        MultiArenaLayout? multiArena = null,
        float inwardTolerance = 0f)
    {
        if (_wallCount == 0) return true;

        var deltaX = endX - startX;
        var deltaZ = endZ - startZ;
        var startCellX = CellX(startX);
        var startCellZ = CellZ(startZ);
        var endCellX   = CellX(endX);
        var endCellZ   = CellZ(endZ);

        // A zero delta picks +1, but on that axis the boundary parameter is float.MaxValue, so the
        // walk never steps along it.
        var stepX = deltaX >= 0f ? 1 : -1;
        var stepZ = deltaZ >= 0f ? 1 : -1;

        // Guard against zero-length rays.
        if (MathF.Abs(deltaX) < 0.0001f && MathF.Abs(deltaZ) < 0.0001f) return true;

        float deltaTx, deltaTz;

        // Parametric distances per cell boundary step. Keeps the DDA integer-stepped
        // while accumulating real parametric certainty for early exit.
        float tMaxX;
        if (MathF.Abs(deltaX) > 0.0001f)
        {
            var invX    = 1f / deltaX;
            // The first boundary is the cell's far edge when moving positive and its near edge
            // when moving negative, so tMaxX is the parameter where the ray leaves the start cell.
            var nextBoundaryX = _originX + (deltaX >= 0f ? (startCellX + 1) : startCellX) * _cellSize;
            tMaxX       = (nextBoundaryX - startX) * invX;
            deltaTx     = _cellSize * MathF.Abs(invX);
        }
        else
        {
            tMaxX = float.MaxValue;
            deltaTx = float.MaxValue;
        }

        float tMaxZ;
        if (MathF.Abs(deltaZ) > 0.0001f)
        {
            var invZ    = 1f / deltaZ;
            var nextBoundaryZ = _originZ + (deltaZ >= 0f ? (startCellZ + 1) : startCellZ) * _cellSize;
            tMaxZ       = (nextBoundaryZ - startZ) * invZ;
            deltaTz     = _cellSize * MathF.Abs(invZ);
        }
        else
        {
            tMaxZ = float.MaxValue;
            deltaTz = float.MaxValue;
        }

        // Bounded step count: cannot exceed grid width + height beyond start position.
        // The cap is a safety net, not a real limit.
        var maxSteps = _gridWidth + _gridHeight + 4;

        for (var step = 0; step < maxSteps; step++)
        {
            // Test every wall in this cell.
            if (startCellX >= 0 && startCellX < _gridWidth &&
                startCellZ >= 0 && startCellZ < _gridHeight)
            {
                var cellIdx = startCellZ * _gridWidth + startCellX;
                var walls = _cells[cellIdx];
                if (walls is not null)
                {
                    for (var w = 0; w < walls.Length; w++)
                    {
                        var wallIdx = walls[w];
                        if (visibilityArena is not null &&
                            !VisibilityOcclusionPolicy.ShouldIncludeStaticWall(visibilityArena, multiArena, wallIdx))
                        {
                            continue;
                        }

                        // Insetting by inwardTolerance shrinks each wall so a ray grazing its skin
                        // is not blocked; a negative tolerance would grow it instead.
                        var minX = _wallMinX[wallIdx] + inwardTolerance;
                        var maxX = _wallMaxX[wallIdx] - inwardTolerance;
                        var minZ = _wallMinZ[wallIdx] + inwardTolerance;
                        var maxZ = _wallMaxZ[wallIdx] - inwardTolerance;

                        // A wall whose inset-AABB has collapsed to a line or point has no
                        // interior footprint left to occlude.
                        if (minX >= maxX || minZ >= maxZ)
                        {
                            continue;
                        }

                        // Rock: test against the rock occluder footprint, not this inset
                        // AABB. See RockOccluderFootprint.
                        if (_wallIsRock.Length > 0 && _wallIsRock[wallIdx])
                        {
                            if (RockOccluderFootprint.SegmentIntersects(
                                    (_wallMinX[wallIdx] + _wallMaxX[wallIdx]) * 0.5f,
                                    (_wallMinZ[wallIdx] + _wallMaxZ[wallIdx]) * 0.5f,
                                    (_wallMaxX[wallIdx] - _wallMinX[wallIdx]) * 0.5f,
                                    (_wallMaxZ[wallIdx] - _wallMinZ[wallIdx]) * 0.5f,
                                    -inwardTolerance,
                                    startX, startZ, endX, endZ))
                            {
                                return false;
                            }
                            continue;
                        }

                        // A start point inside the inset footprint is exempt, so the same
                        // footprint serves both occlusion and endpoint exemption.
                        if (startX >= minX && startX <= maxX &&
                            startZ >= minZ && startZ <= maxZ)
                        {
                            continue;
                        }

                        if (SegmentIntersectsAabb(startX, startZ, endX, endZ, minX, maxX, minZ, maxZ))
                        {
                            return false;
                        }
                    }
                }

                // A seam counts only when both walls it joins are included, so a seam beside an
                // excluded wall never blocks sight alone.
                if (inwardTolerance > 0f && visibilityArena is not null)
                {
                    var seams = _visibilitySeamCells[startCellZ * _gridWidth + startCellX];
                    if (seams is not null)
                    {
                        for (var s = 0; s < seams.Length; s++)
                        {
                            var seam = _visibilitySeams[seams[s]];
                            if (!VisibilityOcclusionPolicy.ShouldIncludeStaticWall(
                                    visibilityArena,
                                    multiArena,
                                    seam.FirstWallIndex) ||
                                !VisibilityOcclusionPolicy.ShouldIncludeStaticWall(
                                    visibilityArena,
                                    multiArena,
                                    seam.SecondWallIndex))
                            {
                                continue;
                            }

                            // As with walls, a ray starting inside a seam box is exempt from that
                            // seam.
                            if (startX >= seam.MinX && startX <= seam.MaxX &&
                                startZ >= seam.MinZ && startZ <= seam.MaxZ)
                            {
                                continue;
                            }

                            if (SegmentIntersectsAabb(
                                    startX, startZ, endX, endZ,
                                    seam.MinX, seam.MaxX, seam.MinZ, seam.MaxZ))
                            {
                                return false;
                            }
                        }
                    }
                }
            }

            // Reaching the end cell stops the walk; the end cell's walls have already been tested
            // this iteration.
            if (startCellX == endCellX && startCellZ == endCellZ) break;

            // Advance along whichever axis has the smaller boundary parameter.
            if (tMaxX < tMaxZ)
            {
                startCellX += stepX;
                tMaxX += deltaTx;
            }
            else
            {
                startCellZ += stepZ;
                tMaxZ += deltaTz;
            }
        }

        return true;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private int CellX(float worldX) =>
        Math.Clamp((int)MathF.Floor((worldX - _originX) * _invCellSize), 0, _gridWidth - 1);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private int CellZ(float worldZ) =>
        Math.Clamp((int)MathF.Floor((worldZ - _originZ) * _invCellSize), 0, _gridHeight - 1);

    /// <summary>
    /// Liang-Barsky segment-vs-axis-aligned-box clip. 2D (X and Z only — walls are full
    /// height so Y is irrelevant). The clip short-circuits on the first miss.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool SegmentIntersectsAabb(
        float x0, float z0, float x1, float z1,
        float minX, float maxX, float minZ, float maxZ)
    {
        var t0 = 0f;
        var t1 = 1f;
        // The segment is parameterised over t in [0,1], so only hits between the two endpoints
        // count.
        var dx = x1 - x0;
        var dz = z1 - z0;

        if (!ClipSegment(-dx, x0 - minX, ref t0, ref t1)) return false;
        if (!ClipSegment(dx,  maxX - x0, ref t0, ref t1)) return false;
        if (!ClipSegment(-dz, z0 - minZ, ref t0, ref t1)) return false;
        if (!ClipSegment(dz,  maxZ - z0, ref t0, ref t1)) return false;

        return true;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool ClipSegment(float p, float q, ref float t0, ref float t1)
    {
        // A near-zero p means the segment is parallel to this slab; it then misses exactly when
        // its start lies outside (q < 0).
        if (MathF.Abs(p) < 1e-6f) return q >= 0f;
        var r = q / p;
        // p < 0 marks an entering boundary that can only raise t0; p > 0 marks a leaving one that
        // can only lower t1. The segment misses once t0 passes t1.
        if (p < 0f)
        {
            if (r > t1) return false;
            if (r > t0) t0 = r;
        }
        else
        {
            if (r < t0) return false;
            if (r < t1) t1 = r;
        }
        return true;
    }
}
