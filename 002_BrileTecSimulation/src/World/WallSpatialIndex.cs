/*
 * Keeps wall boxes as XZ min/max arrays and buckets them into a uniform grid with a one-cell empty
 * margin, then answers three kinds of query. HasLineOfSight walks the grid cells the segment
 * crosses and tests only the walls and seams bucketed there. TryRaycastContact instead clips the
 * segment against every wall box to find the nearest face. The static QueryPhysicalCandidates
 * overloads look up or build a cached index for each list instance and return a PhysicalWallQuery.
 * That query yields candidate wall indices in ascending order, or every index when no grid
 * applies. A cache is rebuilt when its list's count changes or the list was modified after its
 * snapshot was taken.
 */
using System.Numerics;
using System.Runtime.CompilerServices;

namespace BrileTec.Simulation.World;

/// <summary>一様グリッド空間分割による壁AABBとの高速LOS判定。</summary>
public sealed class WallSpatialIndex
{
    /// <summary>
    /// Capacity of the inline bucket and cursor arrays in PhysicalWallQuery; a query whose cell
    /// rectangle holds more cells than this enumerates every wall instead.
    /// </summary>
    private const int MaxPhysicalCells = 32;

    /// <summary>
    /// Edge length of a square grid cell in world units; _invCellSize is its reciprocal, so CellX
    /// and CellZ can multiply instead of divide.
    /// </summary>
    private readonly float _cellSize;
    private readonly float _invCellSize;
    private readonly int _gridWidth;
    private readonly int _gridHeight;
    /// <summary>
    /// Grid origin, placed one cell below the smallest wall corner so that the lowest row and
    /// column of cells stay empty.
    /// </summary>
    private readonly float _originX;
    private readonly float _originZ;
    /// <summary>
    /// One entry per cell, indexed as cz * _gridWidth + cx; each entry lists wall indices in
    /// ascending order, or is null when no wall box overlaps that cell.
    /// </summary>
    private readonly int[][] _cells; // [cellIndex] = wall indices
    /// <summary>
    /// Per-wall AABB bounds kept in parallel arrays, all indexed by the wall's position in the list
    /// given to the constructor.
    /// </summary>
    private readonly float[] _wallMinX;
    private readonly float[] _wallMaxX;
    private readonly float[] _wallMinZ;
    private readonly float[] _wallMaxZ;
    private readonly int _wallCount;

    /// <summary>壁の岩石的意匠 (役割が <see cref="RockOccluderFootprint"/> の判定対象のとき true)。
    /// true の壁は外周未変位のまま<see cref="RockOccluderFootprint"/>の顔境界で視線と交差判定する。
    /// length 0 (= 全壁 false) は役割未照合を意味し、従来どおり壁AABBで判定する。</summary>
    private readonly bool[] _wallIsRock;
    /// <summary>
    /// Seam boxes between wall pairs; _visibilitySeamCells buckets their indices per cell exactly
    /// as _cells does for walls, and is null where a cell has no seam.
    /// </summary>
    private readonly VisibilityWallSeam[] _visibilitySeams;
    private readonly int[][] _visibilitySeamCells;

    /// <summary>
    /// Maps the cover list to a cached wall list, which is rebuilt only when the cover list
    /// changes, and then runs the wall-list overload on it.
    /// </summary>
    internal static PhysicalWallQuery QueryPhysicalCandidates(
        List<CoverProp> covers,
        float minX,
        float minZ,
        float maxX,
        float maxZ)
    {
        // ConditionalWeakTable keys on the list instance, so the cache is created on the first
        // query for that instance and is reused by later calls.
        PhysicalCoverCache cache = PhysicalCoverIndexes.GetValue(covers, static source => new PhysicalCoverCache(source));
        return QueryPhysicalCandidates(cache.GetCurrent(), minX, minZ, maxX, maxZ);
    }

    /// <summary>
    /// Returns a candidate enumerator for walls whose boxes may overlap the query rectangle; it
    /// enumerates every index whenever no grid can be used.
    /// </summary>
    internal static PhysicalWallQuery QueryPhysicalCandidates(
        List<WallSegment> walls,
        float minX,
        float minZ,
        float maxX,
        float maxZ)
    {
        // Empty wall lists and invalid query bounds fall back to a full linear scan.
        if (walls.Count == 0
            || !float.IsFinite(minX)
            || !float.IsFinite(minZ)
            || !float.IsFinite(maxX)
            || !float.IsFinite(maxZ)
            || minX > maxX
            || minZ > maxZ)
        {
            // Full-scan query over indices 0..walls.Count-1; for an empty list it yields nothing.
            return new PhysicalWallQuery(walls.Count);
        }
        PhysicalIndexCache cache = PhysicalIndexes.GetValue(
            walls,
            static source => new PhysicalIndexCache(source));
        // Index is null when CanBuildPhysicalGrid rejected the walls (non-finite or non-positive
        // extents, coordinates beyond one million, or too many cells).
        WallSpatialIndex? index = cache.GetCurrent().Index;
        return index is null ? new PhysicalWallQuery(walls.Count) : new PhysicalWallQuery(index, minX, minZ, maxX, maxZ);
    }

    public int WallCount => _wallCount;
    public int GridWidth => _gridWidth;
    public int GridHeight => _gridHeight;

    /// <summary>
    /// 始点から終点までの線分と壁AABBとの最初の交差を求める。
    /// 戻り値 true のとき <paramref name="fraction"/> に始点から最初の交差点までの割合 [0,1] が返る。
    /// </summary>
    public bool TryRaycast(float startX, float startZ, float endX, float endZ, out float fraction)
    {
        // A miss reports fraction 1, the full segment length, so callers can use the value as the
        // travel fraction either way.
        bool hit = TryRaycastContact(startX, startZ, endX, endZ, out WallRayHit contact);
        fraction = hit ? contact.Fraction : 1f;
        return hit;
    }

    /// <summary>
    /// 始点から終点までの線分と全壁AABBとの交差を判定し、最も手前の接触を
    /// <see cref="WallRayHit"/> として返す（割合・接触点・面法線・壁番号・始点が壁内か）。
    /// 座標が非有限のときは交差なしとする。
    /// </summary>
    public bool TryRaycastContact(float startX, float startZ, float endX, float endZ, out WallRayHit hit)
    {
        // hit stays default on every path that returns false.
        hit = default;
        if (!float.IsFinite(startX) || !float.IsFinite(startZ) || !float.IsFinite(endX) || !float.IsFinite(endZ))
        {
            return false;
        }
        // Starts at 1 so the first wall is clipped to the segment's end; after each hit it
        // shrinks, so only walls entered closer than the best so far survive.
        float bestFraction = 1f;
        bool found = false;
        float dx = endX - startX;
        float dz = endZ - startZ;

        // Tests every wall box directly rather than walking the grid, so the cost grows with the
        // wall count.
        for (int i = 0; i < _wallCount; i++)
        {
            // enter and leave bound the part of the segment, as fractions, that lies inside the
            // current box; leave starts at the best hit so far, so a box entered beyond it is
            // rejected.
            float enter = 0f, leave = bestFraction;
            Vector2 normal = default, leaveNormal = default;
            // Strict inequalities: a start point lying exactly on a face does not count as inside.
            bool containsStart = startX > _wallMinX[i]
                && startX < _wallMaxX[i] && startZ > _wallMinZ[i] && startZ < _wallMaxZ[i];
            // Slab clip against the four faces in the order -X, +X, -Z, +Z. For example, a segment
            // (0,0)→(10,0) against a box with x 4..6 and z -1..1 gives enter 0.4 with normal
            // (-1,0) and leave 0.6, while the Z faces pass because p is 0 and q ≥ 0.
            if (!ClipFace(-dx, startX - _wallMinX[i], new(-1f, 0f), ref enter, ref leave, ref normal)
                || !ClipFace(dx, _wallMaxX[i] - startX, new(1f, 0f), ref enter, ref leave, ref normal)
                || !ClipFace(-dz, startZ - _wallMinZ[i], new(0f, -1f), ref enter, ref leave, ref normal)
                || !ClipFace(dz, _wallMaxZ[i] - startZ, new(0f, 1f), ref enter, ref leave, ref normal)
                || (!containsStart && enter == 0f && leave == 0f) || (found && enter >= bestFraction))
            {
                continue;
            }
            found = true;
            bestFraction = enter;
            // When the start is inside the box, enter stays 0 and the normal stays zero, so the
            // contact is the start point itself with no face normal.
            Vector2 wallPoint = new(startX + dx * enter, startZ + dz * enter);
            // Snaps the coordinate on the hit face to the box bound, so the contact lies exactly
            // on the face despite rounding in startX + dx * enter.
            if (normal.X != 0f)
            {
                wallPoint.X = normal.X < 0f ? _wallMinX[i] : _wallMaxX[i];
            }
            if (normal.Y != 0f)
            {
                wallPoint.Y = normal.Y < 0f ? _wallMinZ[i] : _wallMaxZ[i];
            }
            hit = new(enter, wallPoint, normal, i, containsStart);
        }
        return found;
    }

    /// <summary>
    /// One Liang–Barsky step: p is the segment's component along the outward face normal and q is
    /// the start's distance inside that face. Returns false once the box is missed, and otherwise
    /// narrows enter, keeping its normal, or leave.
    /// </summary>
    private static bool ClipFace(
        float p,
        float q,
        Vector2 faceNormal,
        ref float enter,
        ref float leave,
        ref Vector2 normal)
    {
        // Parallel to the face: the segment is inside this slab only if the start is (q ≥ 0,
        // including on the face); the test is an exact zero, unlike ClipSegment.
        if (p == 0f)
        {
            return q >= 0f;
        }
        float candidate = q / p;
        // p < 0 means the segment crosses this face going inward, so the crossing can only raise
        // enter.
        if (p < 0f)
        {
            if (candidate > leave)
            {
                return false;
            }
            // On a tie the first face to reach it keeps the normal, so an exact corner hit reports
            // the X face; a start lying on a face (candidate 0) still receives that face's normal.
            if (candidate > enter || (candidate == enter && normal == Vector2.Zero))
            {
                enter = candidate;
                normal = faceNormal;
            }
        }
        else
        {
            // Outgoing face: an exit before the current entry means the segment misses the box.
            if (candidate < enter)
            {
                return false;
            }
            if (candidate < leave)
            {
                leave = candidate;
            }
        }
        return true;
    }

    /// <summary>
    /// Builds the seam table from the walls with VisibilityWallSeamTopology, passing the given
    /// 0.06f parameter, then delegates without wall roles, so no wall is treated as rock.
    /// </summary>
    public WallSpatialIndex(List<WallSegment> walls, float cellSize = 10f)
        : this(walls, VisibilityWallSeamTopology.Build(walls, 0.06f), cellSize)
    {
    }

    /// <summary>
    /// Internal constructor that also takes precomputed seams and optional per-wall roles; the
    /// roles are used only when their count equals the wall count.
    /// </summary>
    internal WallSpatialIndex(
        List<WallSegment> walls,
        VisibilityWallSeam[] visibilitySeams,
        float cellSize = 10f,
        IReadOnlyList<ArenaWallRole>? wallRoles = null)
    {
        _wallCount = walls.Count;
        _cellSize = cellSize;
        _invCellSize = 1f / cellSize;
        // Empty means no roles were matched; HasLineOfSight then uses plain AABB tests for every
        // wall.
        _wallIsRock = [];
        // With no walls the grid is zero-sized; HasLineOfSight returns true at once and
        // TryRaycastContact finds nothing.
        if (_wallCount == 0)
        {
            _wallMinX = [];
            _wallMaxX = [];
            _wallMinZ = [];
            _wallMaxZ = [];
            _visibilitySeams = [];
            _gridWidth = 0;
            _gridHeight = 0;
            _cells = [];
            _visibilitySeamCells = [];
            return;
        }

        float globalMinX = float.MaxValue, globalMaxX = float.MinValue;
        float globalMinZ = float.MaxValue, globalMaxZ = float.MinValue;

        _wallMinX = new float[_wallCount];
        _wallMaxX = new float[_wallCount];
        _wallMinZ = new float[_wallCount];
        _wallMaxZ = new float[_wallCount];

        if (wallRoles != null && wallRoles.Count == _wallCount)
        {
            _wallIsRock = new bool[_wallCount];
            for (int i = 0; i < _wallCount; i++)
            {
                _wallIsRock[i] = RockOccluderFootprint.IsRockRole(wallRoles[i]);
            }
        }

        for (int i = 0; i < _wallCount; i++)
        {
            WallSegment w = walls[i];
            // Size holds full extents, so halving gives the distance from the centre to each face.
            float hx = w.Size.X * 0.5f;
            float hz = w.Size.Z * 0.5f;
            _wallMinX[i] = w.Center.X - hx;
            _wallMaxX[i] = w.Center.X + hx;
            _wallMinZ[i] = w.Center.Z - hz;
            _wallMaxZ[i] = w.Center.Z + hz;
            if (_wallMinX[i] < globalMinX) globalMinX = _wallMinX[i];
            if (_wallMaxX[i] > globalMaxX) globalMaxX = _wallMaxX[i];
            if (_wallMinZ[i] < globalMinZ) globalMinZ = _wallMinZ[i];
            if (_wallMaxZ[i] > globalMaxZ) globalMaxZ = _wallMaxZ[i];
        }

        // Pads one empty cell on each low side and adds two on the high side. For walls spanning x
        // 0..25 with cell size 10: origin -10, width ceil(35/10)+2 = 6 cells covering -10..50, and
        // the walls fall in cells 1..3.
        _originX = globalMinX - cellSize;
        _originZ = globalMinZ - cellSize;
        _gridWidth = (int)MathF.Ceiling((globalMaxX - _originX) / cellSize) + 2;
        _gridHeight = (int)MathF.Ceiling((globalMaxZ - _originZ) / cellSize) + 2;
        _cells = new int[_gridWidth * _gridHeight][];
        _visibilitySeams = visibilitySeams;
        _visibilitySeamCells = new int[_gridWidth * _gridHeight][];

        // Phase 1: collect wall indices per cell
        List<int>[] cellLists = new List<int>[_gridWidth * _gridHeight];

        // Phase 1 appends each wall to every cell its box overlaps, bounds inclusive; since wi
        // only increases, each cell's list is ascending, which PhysicalWallQuery.MoveNext relies
        // on.
        for (int wi = 0; wi < _wallCount; wi++)
        {
            int minCX = CellX(_wallMinX[wi]);
            int maxCX = CellX(_wallMaxX[wi]);
            int minCZ = CellZ(_wallMinZ[wi]);
            int maxCZ = CellZ(_wallMaxZ[wi]);

            for (int cz = minCZ; cz <= maxCZ; cz++)
            {
                for (int cx = minCX; cx <= maxCX; cx++)
                {
                    int ci = cz * _gridWidth + cx;
                    // Lists are allocated only for cells that receive a wall, so empty cells stay
                    // null.
                    cellLists[ci] ??= new List<int>(4);
                    cellLists[ci].Add(wi);
                }
            }
        }

        // Phase 2: index visibility seams per cell, separately from the
        // wall cell sets.
        List<int>[] visibilitySeamCellLists = new List<int>[_gridWidth * _gridHeight];
        // Seams go through the same overlap loop, and each seam cell list is likewise ascending.
        for (int si = 0; si < _visibilitySeams.Length; si++)
        {
            VisibilityWallSeam seam = _visibilitySeams[si];
            int minCX = CellX(seam.MinX);
            int maxCX = CellX(seam.MaxX);
            int minCZ = CellZ(seam.MinZ);
            int maxCZ = CellZ(seam.MaxZ);

            for (int cz = minCZ; cz <= maxCZ; cz++)
            {
                for (int cx = minCX; cx <= maxCX; cx++)
                {
                    int ci = cz * _gridWidth + cx;
                    visibilitySeamCellLists[ci] ??= new List<int>(2);
                    visibilitySeamCellLists[ci].Add(si);
                }
            }
        }

        // Copies the lists into arrays; cells with nothing stay null, which readers check before
        // use.
        for (int ci = 0; ci < cellLists.Length; ci++)
        {
            if (cellLists[ci] != null)
            {
                _cells[ci] = cellLists[ci].ToArray();
            }
            if (visibilitySeamCellLists[ci] != null)
            {
                _visibilitySeamCells[ci] = visibilitySeamCellLists[ci].ToArray();
            }
        }
    }

    /// <summary>始点から終点へ線分が壁に遮られるかDDA判定。</summary>
    /// <param name="visibilityArena">視認クエリとしての任意のアリーナ照合。
    /// null（既定）は従来どおり全Static壁を見る。指定時は <see cref="VisibilityOcclusionPolicy"/> が対象とする壁だけを判定する。</param>
    /// <param name="multiArena"><see cref="VisibilityOcclusionPolicy"/> に渡す複数アリーナの配置。null 可。</param>
    /// <param name="inwardTolerance">
    /// 壁AABBを各辺から内側へ縮める量。正の値かつ <paramref name="visibilityArena"/> 指定時は
    /// 壁の継ぎ目も遮蔽として判定する。
    /// </param>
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
        // No walls means nothing can block, and this also avoids indexing into the empty arrays.
        if (_wallCount == 0) return true;

        float dirX = endX - startX;
        float dirZ = endZ - startZ;
        // CellX and CellZ clamp, so an endpoint outside the grid starts or ends the walk in an
        // edge cell.
        int cellX0 = CellX(startX);
        int cellZ0 = CellZ(startZ);
        int cellX1 = CellX(endX);
        int cellZ1 = CellZ(endZ);
        int stepX = dirX >= 0 ? 1 : -1;
        int stepZ = dirZ >= 0 ? 1 : -1;

        // A segment shorter than 1e-4 on both axes counts as visible, without checking whether the
        // point lies in a wall.
        if (MathF.Abs(dirX) < 1e-4f && MathF.Abs(dirZ) < 1e-4f) return true;

        float tDeltaX;
        float tMaxXFrac, tMaxZFrac;
        float tDeltaZ;

        // t is measured as a fraction of the whole segment. For example, start x 12, dirX 30,
        // origin -10, cell 10: cell 2, next boundary 20, tMaxXFrac 8/30 ≈ 0.27, tDeltaX 10/30 ≈
        // 0.33.
        if (MathF.Abs(dirX) > 1e-4f)
        {
            float inv = 1f / dirX;
            float nextBoundaryX = _originX + (dirX >= 0 ? cellX0 + 1 : cellX0) * _cellSize;
            tMaxXFrac = (nextBoundaryX - startX) * inv;
            tDeltaX = _cellSize * MathF.Abs(inv);
        }
        else
        {
            // An axis with almost no motion gets an infinite crossing time, so the walk never
            // steps along it.
            tMaxXFrac = float.MaxValue;
            tDeltaX = float.MaxValue;
        }

        if (MathF.Abs(dirZ) > 1e-4f)
        {
            float inv = 1f / dirZ;
            float nextBoundaryZ = _originZ + (dirZ >= 0 ? cellZ0 + 1 : cellZ0) * _cellSize;
            tMaxZFrac = (nextBoundaryZ - startZ) * inv;
            tDeltaZ = _cellSize * MathF.Abs(inv);
        }
        else
        {
            tMaxZFrac = float.MaxValue;
            tDeltaZ = float.MaxValue;
        }

        // A monotone walk between two cells crosses at most width + height cells; the extra 4 is
        // margin.
        int maxSteps = _gridWidth + _gridHeight + 4;
        for (int step = 0; step < maxSteps; step++)
        {
            // Cells outside the grid are skipped but the walk still advances.
            if (cellX0 >= 0 && cellX0 < _gridWidth && cellZ0 >= 0 && cellZ0 < _gridHeight)
            {
                int ci = cellZ0 * _gridWidth + cellX0;
                int[] cell = _cells[ci];
                if (cell != null)
                {
                    foreach (int wi in cell)
                    {
                        // With an arena given, walls the occlusion policy excludes for this query
                        // are ignored.
                        if (visibilityArena is not null
                            && !VisibilityOcclusionPolicy.ShouldIncludeStaticWall(visibilityArena, multiArena, wi))
                        {
                            continue;
                        }
                        // Shrinks the box by the tolerance on every side, so a line that only
                        // grazes the outer band of a wall is not blocked.
                        float minX = _wallMinX[wi] + inwardTolerance;
                        float maxX = _wallMaxX[wi] - inwardTolerance;
                        float minZ = _wallMinZ[wi] + inwardTolerance;
                        float maxZ = _wallMaxZ[wi] - inwardTolerance;
                        // Skip a box that the inset leaves empty or inverted.
                        if (minX >= maxX || minZ >= maxZ)
                        {
                            continue;
                        }
                        // 岩石意匠の壁は外周未変位のまま顔境界で判定する。
                        if (_wallIsRock.Length > 0 && _wallIsRock[wi])
                        {
                            if (RockOccluderFootprint.SegmentIntersects(
                                    (_wallMinX[wi] + _wallMaxX[wi]) * 0.5f,
                                    (_wallMinZ[wi] + _wallMaxZ[wi]) * 0.5f,
                                    (_wallMaxX[wi] - _wallMinX[wi]) * 0.5f,
                                    (_wallMaxZ[wi] - _wallMinZ[wi]) * 0.5f,
                                    -inwardTolerance,
                                    startX, startZ, endX, endZ))
                            {
                                return false;
                            }
                            continue;
                        }
                        // A start inside the (inset) box, bounds inclusive, ignores that wall, so
                        // a viewer standing in a wall box can still see out.
                        if (startX >= minX && startX <= maxX && startZ >= minZ && startZ <= maxZ)
                        {
                            continue;
                        }
                        // Any intersection blocks at once, so the result is true or false with no
                        // nearest-hit search; a wall spanning several cells may be tested once per
                        // cell.
                        if (SegmentIntersectsAabb(startX, startZ, endX, endZ, minX, maxX, minZ, maxZ))
                        {
                            return false;
                        }
                    }
                }

                // With an inset visibility query, the seams between walls
                // also block the line, provided both joined walls are included.
                if (inwardTolerance > 0f
                    && visibilityArena is not null
                    && _visibilitySeamCells[cellZ0 * _gridWidth + cellX0] is { } seamCell)
                {
                        foreach (int seamIndex in seamCell)
                        {
                            VisibilityWallSeam seam = _visibilitySeams[seamIndex];
                            // A seam blocks only when the policy includes both walls it joins.
                            if (!VisibilityOcclusionPolicy.ShouldIncludeStaticWall(visibilityArena, multiArena, seam.FirstWallIndex)
                                || !VisibilityOcclusionPolicy.ShouldIncludeStaticWall(visibilityArena, multiArena, seam.SecondWallIndex))
                            {
                                continue;
                            }
                            // As with walls, a start inside the seam box does not block the view.
                            if (startX >= seam.MinX && startX <= seam.MaxX
                                && startZ >= seam.MinZ && startZ <= seam.MaxZ)
                            {
                                continue;
                            }
                            if (SegmentIntersectsAabb(
                                    startX,
                                    startZ,
                                    endX,
                                    endZ,
                                    seam.MinX,
                                    seam.MaxX,
                                    seam.MinZ,
                                    seam.MaxZ))
                            {
                                return false;
                            }
                        }
                }
            }

            // Ends after testing the end cell, so both endpoint cells are always examined.
            if (cellX0 == cellX1 && cellZ0 == cellZ1) break;

            // Steps along the axis whose next boundary comes first; on a tie it steps in Z.
            if (tMaxXFrac < tMaxZFrac)
            {
                cellX0 += stepX;
                tMaxXFrac += tDeltaX;
            }
            else
            {
                cellZ0 += stepZ;
                tMaxZFrac += tDeltaZ;
            }
        }

        // The walk reached the end cell, or used up maxSteps, without a blocking box.
        return true;
    }

    /// <summary>
    /// Floors the offset from the origin into cell units and clamps it to the grid, so every finite
    /// coordinate maps to a valid column.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private int CellX(float worldX) =>
        Math.Clamp((int)MathF.Floor((worldX - _originX) * _invCellSize), 0, _gridWidth - 1);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private int CellZ(float worldZ) =>
        Math.Clamp((int)MathF.Floor((worldZ - _originZ) * _invCellSize), 0, _gridHeight - 1);

    /// <summary>
    /// Liang–Barsky clip of the segment over t in [0,1] against the box; a segment touching a face
    /// or corner counts as intersecting.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool SegmentIntersectsAabb(
        float x0, float z0, float x1, float z1,
        float minX, float maxX, float minZ, float maxZ)
    {
        float tmin = 0f, tmax = 1f;
        float dx = x1 - x0, dz = z1 - z0;

        if (!ClipSegment(-dx, x0 - minX, ref tmin, ref tmax)) return false;
        if (!ClipSegment(dx, maxX - x0, ref tmin, ref tmax)) return false;
        if (!ClipSegment(-dz, z0 - minZ, ref tmin, ref tmax)) return false;
        if (!ClipSegment(dz, maxZ - z0, ref tmin, ref tmax)) return false;
        return true;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool ClipSegment(float p, float q, ref float t0, ref float t1)
    {
        // Treats |p| below 1e-6 as parallel, so the segment is accepted only if the start lies
        // inside that slab.
        if (MathF.Abs(p) < 1e-6f) return q >= 0f;
        float t = q / p;
        if (p < 0f)
        {
            if (t > t1) return false;
            if (t > t0) t0 = t;
        }
        else
        {
            if (t < t0) return false;
            if (t < t1) t1 = t;
        }
        return true;
    }

    // Shared LOS/AI callers usually pass the same immutable wall list. Cache a
    // grid built only from real finite upright footprints, so sparse non-arena
    // or oversized synthetic walls cannot allocate kilometre-scale bucket grids.
    private static readonly ConditionalWeakTable<List<WallSegment>, PhysicalIndexCache> PhysicalIndexes = new();
    // Cover lists are converted to wall lists per source list and rebuilt
    // when that list changes.
    private static readonly ConditionalWeakTable<List<CoverProp>, PhysicalCoverCache> PhysicalCoverIndexes = new();

    /// <summary>
    /// Per-cover-list cache of the converted wall list; GetCurrent may be called from several
    /// threads.
    /// </summary>
    private sealed class PhysicalCoverCache
    {
        private readonly List<CoverProp> _covers;
        private CoverSnapshot _snapshot;
        private readonly object _sync = new();

        internal PhysicalCoverCache(List<CoverProp> covers)
        {
            _covers = covers;
            _snapshot = new CoverSnapshot(covers);
        }

        /// <summary>
        /// A lock-free read serves the common unchanged case; otherwise it rechecks under the lock,
        /// so only one thread rebuilds, and publishes the new snapshot with a volatile write.
        /// </summary>
        internal List<WallSegment> GetCurrent()
        {
            CoverSnapshot snapshot = Volatile.Read(ref _snapshot);
            if (snapshot.Matches(_covers))
            {
                return snapshot.Walls;
            }
            lock (_sync)
            {
                snapshot = _snapshot;
                if (!snapshot.Matches(_covers))
                {
                    Volatile.Write(ref _snapshot, snapshot = new CoverSnapshot(_covers));
                }
                return snapshot.Walls;
            }
        }
    }

    /// <summary>
    /// Records a List enumerator and the count at build time; List&lt;T&gt;'s enumerator throws
    /// InvalidOperationException once the list has been modified, which Matches uses as a change
    /// test.
    /// </summary>
    private sealed class CoverSnapshot
    {
        private readonly List<CoverProp>.Enumerator _version;
        private readonly int _count;

        internal List<WallSegment> Walls { get; }

        internal CoverSnapshot(List<CoverProp> covers)
        {
            _version = covers.GetEnumerator();
            _count = covers.Count;
            // Each snapshot creates a new wall list, so the wall-index cache keyed on it starts
            // fresh after every cover change.
            Walls = new List<WallSegment>(covers.Count);
            foreach (CoverProp cover in covers)
            {
                Walls.Add(new WallSegment(cover.Center, cover.Size));
            }
        }

        internal bool Matches(List<CoverProp> covers)
        {
            if (covers.Count != _count)
            {
                return false;
            }
            // Copies the stored struct enumerator, so the stored one stays at its start and can be
            // tested again on every call.
            var version = _version;
            try
            {
                version.MoveNext();
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Same double-checked pattern as PhysicalCoverCache, but the snapshot holds a built grid
    /// index, or null.
    /// </summary>
    private sealed class PhysicalIndexCache
    {
        private readonly List<WallSegment> _walls;
        private PhysicalIndexSnapshot _snapshot;
        private readonly object _sync = new();

        internal PhysicalIndexCache(List<WallSegment> walls)
        {
            _walls = walls;
            _snapshot = new PhysicalIndexSnapshot(walls);
        }

        internal PhysicalIndexSnapshot GetCurrent()
        {
            PhysicalIndexSnapshot snapshot = Volatile.Read(ref _snapshot);
            if (snapshot.Matches(_walls))
            {
                return snapshot;
            }
            lock (_sync)
            {
                snapshot = _snapshot;
                if (!snapshot.Matches(_walls))
                {
                    snapshot = new PhysicalIndexSnapshot(_walls);
                    Volatile.Write(ref _snapshot, snapshot);
                }
                return snapshot;
            }
        }
    }

    /// <summary>
    /// Holds the grid built for one state of a wall list, plus the enumerator and count used to
    /// detect changes.
    /// </summary>
    private sealed class PhysicalIndexSnapshot
    {
        private readonly List<WallSegment>.Enumerator _version;
        private readonly int _count;

        internal WallSpatialIndex? Index { get; }

        internal PhysicalIndexSnapshot(List<WallSegment> walls)
        {
            _version = walls.GetEnumerator();
            _count = walls.Count;
            if (CanBuildPhysicalGrid(walls))
            {
                // Built with no seams and a 10-unit cell, the same cell size CanBuildPhysicalGrid
                // measures.
                Index = new WallSpatialIndex(walls, [], 10f);
            }
        }

        internal bool Matches(List<WallSegment> walls)
        {
            if (walls.Count != _count)
            {
                return false;
            }
            var version = _version;
            try
            {
                version.MoveNext();
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// Rejects empty lists, any wall with a non-finite or non-positive extent, bounds beyond
        /// ±1,000,000, and grids of more than one million cells.
        /// </summary>
        private static bool CanBuildPhysicalGrid(List<WallSegment> walls)
        {
            if (walls.Count == 0)
            {
                return false;
            }
            float globalMinX = float.MaxValue, globalMinZ = float.MaxValue;
            float globalMaxX = float.MinValue, globalMaxZ = float.MinValue;
            foreach (WallSegment wall in walls)
            {
                float minX = wall.Center.X - wall.Size.X * 0.5f;
                float maxX = wall.Center.X + wall.Size.X * 0.5f;
                float minZ = wall.Center.Z - wall.Size.Z * 0.5f;
                float maxZ = wall.Center.Z + wall.Size.Z * 0.5f;
                if (!float.IsFinite(minX) || !float.IsFinite(maxX) || !float.IsFinite(minZ)
                    || !float.IsFinite(maxZ) || wall.Size.X <= 0f || wall.Size.Z <= 0f
                    || minX >= maxX || minZ >= maxZ)
                {
                    return false;
                }
                globalMinX = MathF.Min(globalMinX, minX);
                globalMaxX = MathF.Max(globalMaxX, maxX);
                globalMinZ = MathF.Min(globalMinZ, minZ);
                globalMaxZ = MathF.Max(globalMaxZ, maxZ);
            }
            const float maximumCoordinate = 1_000_000f;
            const float cellSize = 10f;
            if (MathF.Max(
                    MathF.Max(MathF.Abs(globalMinX), MathF.Abs(globalMaxX)),
                    MathF.Max(MathF.Abs(globalMinZ), MathF.Abs(globalMaxZ))) > maximumCoordinate)
            {
                return false;
            }
            // Measure the same cell grid that the constructor allocates, in
            // double, so an oversized grid is rejected before allocation.
            double width = Math.Ceiling((globalMaxX - (globalMinX - cellSize)) / cellSize) + 2.0;
            double height = Math.Ceiling((globalMaxZ - (globalMinZ - cellSize)) / cellSize) + 2.0;
            // For example, walls spanning 0..1000 on both axes give ceil(1010/10)+2 = 103 cells
            // per side, 10,609 in total, which is accepted.
            return width * height <= 1_000_000.0;
        }
    }

    /// <summary>
    /// Struct enumerator usable directly in foreach; it yields wall indices either by full scan or
    /// by merging up to 32 cell buckets.
    /// </summary>
    internal struct PhysicalWallQuery
    {
        [InlineArray(MaxPhysicalCells)]
        private struct PhysicalBuckets
        {
            private int[] _element0;
        }

        [InlineArray(MaxPhysicalCells)]
        private struct PhysicalCursors
        {
            private int _element0;
        }

        private PhysicalBuckets _buckets;
        private PhysicalCursors _cursors;
        private int _bucketCount;
        private readonly int _fullCount;
        /// <summary>
        /// Last index yielded, starting at -1; both modes advance from it.
        /// </summary>
        private int _previous;

        internal bool UsesFullScan { get; }
        public int Current { get; private set; }

        internal PhysicalWallQuery(int fullCount)
        {
            _fullCount = fullCount;
            _previous = -1;
            UsesFullScan = true;
        }

        /// <summary>
        /// The chained constructor first sets up a full scan, so every early return below leaves a
        /// valid full-scan query.
        /// </summary>
        internal PhysicalWallQuery(
            WallSpatialIndex index,
            float minX,
            float minZ,
            float maxX,
            float maxZ)
            : this(index._wallCount)
        {
            // Query rectangles that reach the padding edge or beyond stay as full scans.
            if (minX < index._originX
                || minZ < index._originZ
                || maxX > index._originX + (index._gridWidth - 1) * index._cellSize
                || maxZ > index._originZ + (index._gridHeight - 1) * index._cellSize)
            {
                return;
            }
            // Include the adjacent ring of cells; fall back to a full scan when
            // the covered cells exceed the bucket capacity.
            int minCellX = Math.Max(0, index.CellX(minX) - 1);
            int maxCellX = Math.Min(index._gridWidth - 1, index.CellX(maxX) + 1);
            int minCellZ = Math.Max(0, index.CellZ(minZ) - 1);
            int maxCellZ = Math.Min(index._gridHeight - 1, index.CellZ(maxZ) + 1);
            // A rectangle inside one cell gives 3×3 = 9 cells; one spanning 4×3 cells gives 6×5 =
            // 30, still within capacity; 5×4 gives 7×6 = 42, which falls back. The long cast keeps
            // the product from overflowing.
            if ((long)(maxCellX - minCellX + 1) * (maxCellZ - minCellZ + 1) > MaxPhysicalCells)
            {
                return;
            }
            for (int cz = minCellZ; cz <= maxCellZ; cz++)
            {
                for (int cx = minCellX; cx <= maxCellX; cx++)
                {
                    // Only non-empty cells take a bucket slot, so _bucketCount can be less than
                    // the number of cells covered.
                    int[]? bucket = index._cells[cz * index._gridWidth + cx];
                    if (bucket is not null)
                    {
                        _buckets[_bucketCount++] = bucket;
                    }
                }
            }
            // Set last, so a query only switches to bucket mode once its buckets are filled.
            UsesFullScan = false;
        }

        /// <summary>
        /// Returns a copy, so foreach advances the copy and leaves the caller's value at its start.
        /// </summary>
        public readonly PhysicalWallQuery GetEnumerator() => this;

        /// <summary>
        /// Bucket mode is a k-way merge of ascending arrays: each cursor skips values ≤ _previous
        /// and the smallest head wins. For example, [1,4] and [4,7] yield 1, 4, 7, with the shared
        /// 4 yielded once.
        /// </summary>
        public bool MoveNext()
        {
            if (UsesFullScan)
            {
                Current = ++_previous;
                return Current < _fullCount;
            }
            int next = int.MaxValue;
            for (int bucket = 0; bucket < _bucketCount; bucket++)
            {
                int[] values = _buckets[bucket];
                int cursor = _cursors[bucket];
                while (cursor < values.Length && values[cursor] <= _previous)
                {
                    cursor++;
                }
                _cursors[bucket] = cursor;
                if (cursor < values.Length)
                {
                    // Dedupe a wall that spans several bucket boundaries.
                    next = Math.Min(next, values[cursor]);
                }
            }
            // Every bucket is exhausted.
            if (next == int.MaxValue)
            {
                return false;
            }
            Current = _previous = next;
            return true;
        }
    }
}
