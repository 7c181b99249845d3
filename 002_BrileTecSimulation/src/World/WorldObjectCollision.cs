/*
 * Answers collision queries against the world objects placed in an arena: projectile sweeps,
 * line-of-sight tests (full 3D and flattened to the ground plane), movement sweeps and intro-fence
 * measurements. Each arena lazily gets a CollisionPlan. The plan flattens static and dynamic
 * placements into colliders with precomputed world bounds and buckets them into a 16-unit XZ grid
 * keyed by arena index. Components that cover too many cells go into a per-arena oversized list
 * instead. ColliderQuery merges the relevant buckets so each candidate index is visited once, in
 * ascending order. A plan is rebuilt when the placement count, the dynamic revision or
 * ObjectPlanHash no longer match. ApplyLastCartTransform bumps that revision so the next query
 * picks up the moved cart.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;
using BrileTec.Shared.WorldObjects;

namespace BrileTec.Simulation.World;

public static class WorldObjectCollision {
    /// <summary>
    /// Grid cell edge in world units on X and Z; height never takes part in bucketing.
    /// </summary>
    private const float BroadphaseCellSize = 16f;
    /// <summary>
    /// A component whose bounds span more than this many cells, for example 11 by 6 = 66, is listed
    /// once per arena as oversized instead of in every cell.
    /// </summary>
    private const int MaximumCellsPerComponent = 64;
    /// <summary>
    /// A query area above this many cells, for example 65 by 64 = 4160, skips the grid and walks
    /// whole arena lists or every collider.
    /// </summary>
    private const int MaximumCellsPerQuery = 4096;
    /// <summary>
    /// Read once at type initialization; only the exact value "1" switches
    /// BlocksLineOfSightProjected to the ordered ColliderQuery path.
    /// </summary>
    private static readonly bool RetainOrderedProjectedLosForDiagnostics =
        Environment.GetEnvironmentVariable(
            "ALDETO_DIAG_LEGACY_PROJECTED_LOS_QUERY") == "1";
    /// <summary>
    /// Keyed by arena instance, so a plan lives only as long as its arena; the holder lets a plan
    /// be replaced without touching the table entry.
    /// </summary>
    private static readonly ConditionalWeakTable<ArenaLayout, PlanHolder> Plans = [];

    /// <summary>
    /// Mutable box for the current plan; it also serves as the lock for rebuilding that plan.
    /// </summary>
    private sealed class PlanHolder { internal CollisionPlan Plan; }

    /// <summary>
    /// Returns the arena's cached plan, building it on first use or when stale; a plan is stale if
    /// its placement count, dynamic revision or plan hash differs from the arena's current values.
    /// </summary>
    [SuppressMessage(
        "Maintainability",
        "CA1508:Avoid dead conditional code",
        Justification = "The double-checked absence branch is reachable; CA1508 misses ConditionalWeakTable's write callback through the lock.")]
    private static CollisionPlan GetPlan(ArenaLayout arena) {
        var holder = Plans.GetValue(arena, static _ => new PlanHolder());
        // Pairs with the Volatile.Write below, so a lock-free reader sees a fully constructed
        // plan.
        var plan = Volatile.Read(ref holder.Plan);
        if (plan is not null && plan.PlacementCount == arena.ObjectPlacements.Count + arena.DynamicObjectPlacements.Count && plan.DynamicRevision == arena.DynamicObjectRevision &&
            string.Equals(plan.Revision, arena.ObjectPlanHash, StringComparison.Ordinal))
            return plan;
        // Rechecking under the lock lets concurrent callers that all saw a stale plan share a
        // single rebuild.
        lock (holder) {
            plan = holder.Plan;
            if (plan is null || plan.PlacementCount != arena.ObjectPlacements.Count + arena.DynamicObjectPlacements.Count || plan.DynamicRevision != arena.DynamicObjectRevision ||
                !string.Equals(plan.Revision, arena.ObjectPlanHash, StringComparison.Ordinal)) {
                plan = new(arena);
                Volatile.Write(ref holder.Plan, plan);
            }
            return plan;
        }
    }
    /// <summary>
    /// Floor keeps negative coordinates in the correct cell: -0.5 maps to cell -1 and 17 maps to
    /// cell 1, where truncation would give 0 and 1.
    /// </summary>
    private static int Cell(float coordinate) =>
        (int)MathF.Floor(coordinate / BroadphaseCellSize);
    /// <summary>
    /// Inclusive range sizes computed in long, so extreme cell indices cannot overflow; min 0 and
    /// max 1 on both axes gives 2 * 2 = 4.
    /// </summary>
    private static long CellCount(int minX, int maxX, int minZ, int maxZ) =>
        ((long)maxX - minX + 1) * ((long)maxZ - minZ + 1);
    private static void Add<TKey>(Dictionary<TKey, List<int>> map, TKey key, int index) where TKey : notnull {
        if (!map.TryGetValue(key, out var list))
            map[key] = list = new List<int>();
        list.Add(index);
    }
    /// <summary>
    /// Copies each list into an array and keeps element order; because collider indices are added
    /// in increasing order, every bucket ends up sorted ascending, which ColliderQuery's merge
    /// depends on.
    /// </summary>
    private static Dictionary<TKey, int[]> Freeze<TKey>(Dictionary<TKey, List<int>> source) where TKey : notnull {
        var frozen = new Dictionary<TKey, int[]>(source.Count);
        foreach (var entry in source)
            frozen.Add(entry.Key, entry.Value.ToArray());
        return frozen;
    }
    /// <summary>
    /// Moves the cart's dynamic collider to follow a point and yaw; it does nothing unless a static
    /// placement with this id and asset exists. The root is the point plus the pitch-dependent root
    /// offset rotated by yaw, and carrying tilts pitch to -0.55 rad.
    /// </summary>
    public static void ApplyLastCartTransform(ArenaLayout arena, Vector2 point, float yaw, GameDataCatalog data, bool carrying = false) {
        if (!arena.ObjectPlacements.Exists(p => p.Id == 990101 && p.AssetId == "last-cart.cart"))
            return;
        float pitch = carrying ? -0.55f : 0f;
        var rootOffset = LastCartRoute.CartRootOffset(pitch);
        var rootPosition = new Vector3(point.X, 0, point.Y) + Vector3.Transform(rootOffset, Quaternion.CreateFromAxisAngle(Vector3.UnitY, yaw));
        var rootRotation = System.Numerics.Quaternion.CreateFromYawPitchRoll(yaw, pitch, 0);
        // Exact pose equality skips the rebuild when nothing moved; any float difference at all
        // replaces the placement and bumps the revision.
        if (arena.DynamicObjectPlacements.Count == 1 && arena.DynamicObjectPlacements[0].Position == rootPosition && arena.DynamicObjectPlacements[0].Rotation == rootRotation)
            return;
        var placement = ObjectColliderMath.Resolve(
            data.WorldObjects["last-cart.cart"],
            new AuthoredObjectPlacement {
                Id = 990101,
                ArenaIndex = 0,
                AssetId = "last-cart.cart",
                Position = rootPosition,
                Rotation = rootRotation,
                Scale = LastCartRoute.CartScale
            },
            ObjectIntactState.Intact);
        // The dynamic list is emptied first, so the cart is the only dynamic placement afterwards.
        arena.DynamicObjectPlacements.Clear();
        arena.DynamicObjectPlacements.Add(placement);
        // Changing the revision makes GetPlan reject the cached plan on its next call.
        ++arena.DynamicObjectRevision;
    }
    /// <summary>
    /// Drops the holder outright; the next GetPlan starts a new holder, while plans already handed
    /// out keep working on their old snapshot.
    /// </summary>
    public static void InvalidatePlanCache(ArenaLayout arena) =>
        Plans.Remove(arena);
    /// <summary>
    /// A collider flattened for queries, with world AABB precomputed. ProjectedLosCollider is a
    /// copy forced Solid and non-jumpable when the collider blocks sight, so the movement sweep
    /// used for projected sight treats it as a wall.
    /// </summary>
    private readonly record struct CachedCollider(
        int Arena,
        int PlacementId,
        ResolvedObjectCollider Collider,
        Vector3 Minimum,
        Vector3 Maximum,
        ResolvedObjectCollider ProjectedLosCollider);

    /// <summary>
    /// Immutable snapshot of an arena's colliders plus the lookup tables built from it; after
    /// construction it is only read.
    /// </summary>
    private sealed class CollisionPlan {
        internal readonly string Revision;
        internal readonly int PlacementCount;
        internal readonly long DynamicRevision;
        internal readonly CachedCollider[] Colliders;
        /// <summary>
        /// Keyed by (arena index, cell X, cell Z); values are ascending indices into Colliders.
        /// </summary>
        internal readonly Dictionary<(int, int, int), int[]> Cells;
        internal readonly Dictionary<int, int[]> ArenaColliders;
        /// <summary>
        /// Per arena index, the colliders whose footprint exceeded MaximumCellsPerComponent.
        /// </summary>
        internal readonly Dictionary<int, int[]> Oversized;
        /// <summary>
        /// Keyed by (arena index, placement id); a later placement with the same key overwrites an
        /// earlier one.
        /// </summary>
        internal readonly Dictionary<(int, int), ResolvedObjectPlacement> Placements;
        internal CollisionPlan(ArenaLayout arena) {
            Revision = arena.ObjectPlanHash;
            PlacementCount = arena.ObjectPlacements.Count + arena.DynamicObjectPlacements.Count;
            DynamicRevision = arena.DynamicObjectRevision;
            var colliders = new List<CachedCollider>();
            var cells = new Dictionary<(int, int, int), List<int>>();
            var arenas = new Dictionary<int, List<int>>();
            var oversized = new Dictionary<int, List<int>>();
            // Keep the cached placements private. Expose detached shallow copies
            // to findObject callers so scripts cannot mutate the immutable geometry
            // by editing the Placements/Components dictionaries or arrays.
            Placements = [];
            // A static placement is skipped when a dynamic one shares its Id, and dynamic
            // placements come last, so a dynamic placement replaces its static counterpart.
            foreach (var placement in arena.ObjectPlacements.Where(
                p => !arena.DynamicObjectPlacements.Exists(d => d.Id == p.Id))
                .Concat(arena.DynamicObjectPlacements)) {
                // The components array is cloned so that replacing entries in the arena's array
                // later cannot change this plan.
                var cached = placement with {
                    Components = (ResolvedObjectCollider[])placement.Components.Clone()
                };
                Placements[(cached.ArenaIndex, cached.Id)] = cached;
                foreach (var collider in cached.Components) {
                    var (minimum, maximum) =
                        ObjectColliderMath.GetWorldBounds(collider);
                    // The collider's index is its position in Colliders, so indices grow in
                    // insertion order.
                    var id = colliders.Count;
                    colliders.Add(new CachedCollider(
                        cached.ArenaIndex,
                        cached.Id,
                        collider,
                        minimum,
                        maximum,
                        collider.BlocksLineOfSight
                            ? collider with { Solid = true, Jumpable = false }
                            : collider));
                    Add(arenas, cached.ArenaIndex, id);
                    var minimumX = Cell(minimum.X);
                    var maximumX = Cell(maximum.X);
                    var minimumZ = Cell(minimum.Z);
                    var maximumZ = Cell(maximum.Z);
                    // A 0..40 by 0..40 footprint covers cells 0..2 on each axis, which is 9 cells
                    // and gets gridded; a 0..160 by 0..80 footprint needs 66 cells and becomes
                    // oversized.
                    if (CellCount(minimumX, maximumX, minimumZ, maximumZ) > MaximumCellsPerComponent) {
                        Add(oversized, cached.ArenaIndex, id);
                        continue;
                    }
                    for (var x = minimumX; x <= maximumX; ++x)
                        for (var z = minimumZ; z <= maximumZ; ++z)
                            Add(cells, (cached.ArenaIndex, x, z), id);
                }
            }
            Colliders = colliders.ToArray();
            Cells = Freeze(cells);
            ArenaColliders = Freeze(arenas);
            Oversized = Freeze(oversized);
        }
        /// <summary>
        /// Tests the XZ segment against sight-blocking colliders in every arena index and stops at
        /// the first blocker. A collider found in several cells may be tested more than once, which
        /// only costs time in a yes/no answer.
        /// </summary>
        internal bool BlocksProjectedLineOfSight(Vector3 start, Vector3 end) {
            const float Epsilon = .0001f;
            // The small widening pulls in neighbouring cells when an endpoint lies exactly on a
            // cell boundary.
            var minimumCellX = Cell(MathF.Min(start.X, end.X) - Epsilon);
            var maximumCellX = Cell(MathF.Max(start.X, end.X) + Epsilon);
            var minimumCellZ = Cell(MathF.Min(start.Z, end.Z) - Epsilon);
            var maximumCellZ = Cell(MathF.Max(start.Z, end.Z) + Epsilon);
            if (CellCount(minimumCellX, maximumCellX, minimumCellZ, maximumCellZ) > MaximumCellsPerQuery)
                return BlocksProjectedCandidates(start, end, Colliders);
            foreach (var arena in ArenaColliders) {
                if (Oversized.TryGetValue(arena.Key, out var oversized) &&
                    BlocksProjectedBucket(start, end, oversized))
                    return true;
                for (var x = minimumCellX; x <= maximumCellX; ++x)
                    for (var z = minimumCellZ; z <= maximumCellZ; ++z)
                        if (Cells.TryGetValue((arena.Key, x, z), out var indices) &&
                            BlocksProjectedBucket(start, end, indices))
                            return true;
            }
            return false;
        }
        /// <summary>
        /// Cheap checks come first: the sight flag, then a zero-radius XZ bounds overlap; only then
        /// is the exact projected sweep run.
        /// </summary>
        private bool BlocksProjectedBucket(Vector3 start, Vector3 end, int[] indices) {
            foreach (var index in indices) {
                var candidate = Colliders[index];
                if (!candidate.Collider.BlocksLineOfSight ||
                    !TouchesBounds(candidate.Minimum, candidate.Maximum, start, end, 0))
                    continue;
                if (BlocksProjectedCollider(candidate, start.X, start.Z, end.X, end.Z))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Same filtering as BlocksProjectedBucket, applied to the whole collider array for the
        /// oversized-query fallback.
        /// </summary>
        private static bool BlocksProjectedCandidates(
            Vector3 start,
            Vector3 end,
            CachedCollider[] candidates) {
            foreach (var candidate in candidates) {
                if (!candidate.Collider.BlocksLineOfSight ||
                    !TouchesBounds(candidate.Minimum, candidate.Maximum, start, end, 0))
                    continue;
                if (BlocksProjectedCollider(candidate, start.X, start.Z, end.X, end.Z))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Returns a struct enumerator over candidates whose bounds touch the segment widened by
        /// radius, optionally limited to one arena index.
        /// </summary>
        internal ColliderQuery Query(
            Vector3 a,
            Vector3 b,
            float radius,
            int? arenaIndex) =>
            new(this, a, b, radius, arenaIndex);
    }

    /// <summary>
    /// Enumerates candidate colliders by merging up to 32 sorted buckets through per-bucket
    /// cursors, yielding each index once in ascending order. When more buckets are needed it falls
    /// back to scanning every collider with the arena and bounds filters.
    /// </summary>
    private struct ColliderQuery {
        /// <summary>
        /// Matches the length of the two inline arrays below.
        /// </summary>
        private const int CachedBucketLimit = 32;
        private readonly CollisionPlan _plan;
        private readonly Vector3 _a;
        private readonly Vector3 _b;
        private readonly float _radius;
        private readonly int? _arenaIndex;
        private readonly int _minX;
        private readonly int _maxX;
        private readonly int _minZ;
        private readonly int _maxZ;
        private BucketCache _buckets;
        private BucketCursors _cursors;
        private int _bucketCount;
        private bool _scanAll;
        private int _index;

        internal ColliderQuery(CollisionPlan plan, Vector3 a, Vector3 b, float radius, int? arenaIndex) {
            _plan = plan; _a = a; _b = b; _radius = radius; _arenaIndex = arenaIndex;
            // The radius widens the cell range so a swept sphere near a cell edge still gathers
            // the neighbouring bucket.
            var epsilon = radius + .0001f;
            _minX = Cell(MathF.Min(a.X, b.X) - epsilon);
            _maxX = Cell(MathF.Max(a.X, b.X) + epsilon);
            _minZ = Cell(MathF.Min(a.Z, b.Z) - epsilon);
            _maxZ = Cell(MathF.Max(a.Z, b.Z) + epsilon);
            var overflow = CellCount(_minX, _maxX, _minZ, _maxZ) > MaximumCellsPerQuery;
            _buckets = default;
            _cursors = default;
            _bucketCount = 0;
            _scanAll = false;
            _index = -1;
            // With an overflowing area, whole per-arena lists are cached instead of cell buckets,
            // so a single arena usually needs just one slot.
            foreach (var arena in plan.ArenaColliders) {
                if (arenaIndex.HasValue && arena.Key != arenaIndex.Value) continue;
                if (overflow) {
                    // A false result means the query has already switched to scanning everything,
                    // so gathering further buckets is pointless.
                    if (CacheBucket(arena.Value)) continue;
                    return;
                }
                if (plan.Oversized.TryGetValue(arena.Key, out var oversized) && !CacheBucket(oversized))
                    return;
                for (var x = _minX; x <= _maxX; ++x)
                    for (var z = _minZ; z <= _maxZ; ++z)
                        if (plan.Cells.TryGetValue((arena.Key, x, z), out var indices) && !CacheBucket(indices))
                            return;
            }
        }
        /// <summary>
        /// Stores a bucket reference, or on the 33rd bucket switches the query to scan-all, clears
        /// the stored buckets and returns false so the constructor stops.
        /// </summary>
        private bool CacheBucket(int[] indices) {
            if (_bucketCount == CachedBucketLimit) {
                _scanAll = true;
                _buckets = default;
                _cursors = default;
                _bucketCount = 0;
                return false;
            }
            // A fixed member makes each enumerator safely resumable across
            // foreach statements; locals in a MoveNext do not persist.
            Span<int[]> buckets = _buckets;
            buckets[_bucketCount++] = indices;
            return true;
        }
        /// <summary>
        /// Fixed storage for 32 bucket references inside the struct, so a query needs no heap
        /// allocation.
        /// </summary>
        [InlineArray(32)]
        private struct BucketCache {
            private int[] _first;
        }
        /// <summary>
        /// One cursor per cached bucket, holding the position of the next unread index.
        /// </summary>
        [InlineArray(32)]
        private struct BucketCursors {
            private int _first;
        }
        /// <summary>
        /// Returns a copy, so foreach advances the copy and the query value itself stays at its
        /// start. Current is valid only after MoveNext returns true, since _index starts at -1.
        /// </summary>
        public readonly ColliderQuery GetEnumerator() => this;
        public readonly CachedCollider Current => _plan.Colliders[_index];
        public bool MoveNext() {
            // A default query, as MovementQuery builds when there are no placements, has no plan
            // and yields nothing.
            if (_plan is null) return false;
            if (_scanAll) {
                while (++_index < _plan.Colliders.Length) {
                    var candidate = _plan.Colliders[_index];
                    if ((!_arenaIndex.HasValue || candidate.Arena == _arenaIndex.Value) &&
                        TouchesBounds(candidate.Minimum, candidate.Maximum, _a, _b, _radius))
                        return true;
                }
                return false;
            }
            // Each pass takes the smallest index above _index across all buckets. With buckets
            // [1,4,7] and [4,5] and _index 4, the cursors move to 7 and 5 and next becomes 5.
            // Index 4, present in both buckets, was yielded only once.
            while (true) {
                var next = int.MaxValue;
                Span<int[]> buckets = _buckets;
                Span<int> cursors = _cursors;
                for (var bucket = 0; bucket < _bucketCount; ++bucket)
                    ConsiderNext(
                        buckets[bucket],
                        ref cursors[bucket],
                        _index,
                        ref next);
                // int.MaxValue stays as the sentinel only when every bucket is exhausted.
                if (next == int.MaxValue) return false;
                _index = next;
                // A candidate can overlap multiple visited cells. Consume each
                // collider from every cached bucket once; its AABB may or may
                // not touch the exact swept segment.
                var candidate = _plan.Colliders[next];
                if (TouchesBounds(candidate.Minimum, candidate.Maximum, _a, _b, _radius))
                    return true;
            }
        }
        /// <summary>
        /// Cursors only move forward and persist between calls, so each bucket is read once in
        /// total; this relies on ascending bucket order.
        /// </summary>
        private static void ConsiderNext(
            int[] indices,
            ref int cursor,
            int previous,
            ref int next) {
            while (cursor < indices.Length && indices[cursor] <= previous)
                ++cursor;
            if (cursor < indices.Length && indices[cursor] < next)
                next = indices[cursor];
        }
    }

    /// <summary>
    /// Recomputes the collider's world bounds and applies the same XZ overlap test used by the grid
    /// queries.
    /// </summary>
    internal static bool TouchesBroadphase(
        ResolvedObjectCollider collider,
        Vector3 a,
        Vector3 b,
        float radius) {
        var (minimum, maximum) = ObjectColliderMath.GetWorldBounds(collider);
        return TouchesBounds(minimum, maximum, a, b, radius);
    }

    /// <summary>
    /// Inclusive XZ overlap between the AABB and the segment's box grown by radius plus 0.0001;
    /// height is ignored. A segment at X 0..1 with radius 0.5 touches min.X 1.5, because 1.5001
    /// &gt;= 1.5.
    /// </summary>
    private static bool TouchesBounds(Vector3 minimum, Vector3 maximum, Vector3 a, Vector3 b, float radius) =>
        MathF.Max(a.X, b.X) + radius + .0001f >= minimum.X && MathF.Min(a.X, b.X) - radius - .0001f <= maximum.X &&
        MathF.Max(a.Z, b.Z) + radius + .0001f >= minimum.Z && MathF.Min(a.Z, b.Z) - radius - .0001f <= maximum.Z;

    /// <summary>
    /// Looks up placement id 5000001 in the given arena index of the cached plan; returns null when
    /// the arena is null, the placement is absent or the asset differs.
    /// </summary>
    internal static ResolvedObjectPlacement? FindIntroFence(ArenaLayout arena, int arenaIndex) {
        if (arena is null)
            return null;
        if (!GetPlan(arena).Placements.TryGetValue((arenaIndex, 5000001), out var instance) ||
            instance.AssetId != "first_watch_intro_fence")
            return null;
        return instance;
    }

    /// <summary>
    /// Same measurement without reporting the lowest contact height.
    /// </summary>
    internal static bool MeasureIntroFencePassage(ResolvedObjectPlacement fence, Vector3 startFeet, Vector3 endFeet, float radius, out int startSide, out int endSide, out float top) =>
        MeasureIntroFencePassage(fence, startFeet, endFeet, radius, out startSide, out endSide, out top, out _);

    /// <summary>
    /// Measures a move across a fence. Solid components are projected onto the fence's horizontal
    /// local Z axis to get a strip, and each side is -1, 0 or 1 against that strip widened by
    /// radius. Returns whether the move sweeps into any solid component, with the highest component
    /// top and the lowest feet height at entry or exit.
    /// </summary>
    internal static bool MeasureIntroFencePassage(
        ResolvedObjectPlacement fence,
        Vector3 startFeet,
        Vector3 endFeet,
        float radius,
        out int startSide,
        out int endSide,
        out float top,
        out float minimumContactFeet) {
        startSide = endSide = 0; top = float.NegativeInfinity; minimumContactFeet = float.PositiveInfinity;
        var depth = Vector3.Transform(Vector3.UnitZ, Quaternion.Normalize(fence.Rotation));
        depth.Y = 0;
        // A rotation that turns local Z straight up leaves no horizontal depth axis to measure
        // along.
        if (depth.LengthSquared() < .000001f) return false;
        depth = Vector3.Normalize(depth);
        var minimum = float.PositiveInfinity; var maximum = float.NegativeInfinity;
        var crossesStrip = false;
        foreach (var component in fence.Components) {
            if (!component.Solid) continue;
            // Any solid but non-jumpable component ends the measurement with false; values
            // gathered from earlier components stay in the outputs.
            if (!component.Jumpable) return false;
            var (bounds, boundsMaximum) = ObjectColliderMath.GetWorldBounds(component);
            top = MathF.Max(top, boundsMaximum.Y);
            var projected = Vector3.Dot(component.Position, depth);
            var extent = ProjectedExtent(component, depth);
            minimum = MathF.Min(minimum, projected - extent);
            maximum = MathF.Max(maximum, projected + extent);
            if (!TouchesBroadphase(component, startFeet, endFeet, radius)) continue;
            // Both ends are dropped to the component's base height, so the 1-unit-tall sweep tests
            // horizontal crossing regardless of the feet heights.
            var componentStart = new Vector3(startFeet.X, bounds.Y, startFeet.Z);
            var componentEnd = new Vector3(endFeet.X, bounds.Y, endFeet.Z);
            var stripOnly = component with { Jumpable = false };
            if (!ObjectColliderMath.SweepMovement(stripOnly, componentStart, componentEnd, radius, 1, out var entry))
                continue;
            crossesStrip = true;
            // The reverse sweep's fraction is measured from the end, so 1 minus it is the exit
            // point from the start: a reverse hit at 0.3 means exit at 0.7. Without a reverse hit,
            // exit falls back to the entry fraction.
            var exit = ObjectColliderMath.SweepMovement(
                stripOnly,
                componentEnd,
                componentStart,
                radius,
                1,
                out var reverse)
                ? 1 - reverse.Fraction
                : entry.Fraction;
            // Feet height is interpolated linearly along the move; start Y 0, end Y 1, entry 0.25
            // and exit 0.75 give a contact height of 0.25.
            var heightDelta = endFeet.Y - startFeet.Y;
            minimumContactFeet = MathF.Min(
                minimumContactFeet,
                MathF.Min(
                    startFeet.Y + heightDelta * entry.Fraction,
                    startFeet.Y + heightDelta * exit));
        }
        if (!float.IsFinite(top)) return false;
        var startedFirst = Vector3.Dot(startFeet, depth);
        var endedFirst = Vector3.Dot(endFeet, depth);
        // With strip 2..3 and radius 0.5, projections of 1.4, 2.0 and 3.6 give sides -1, 0 and 1.
        startSide = startedFirst < minimum - radius ? -1 : startedFirst > maximum + radius ? 1 : 0;
        endSide = endedFirst < minimum - radius ? -1 : endedFirst > maximum + radius ? 1 : 0;
        return crossesStrip;
    }
    /// <summary>
    /// Half-width of the collider along a world axis. For a box this is the sum of |local
    /// component| times half size; for a cylinder, the elliptical X/Z cross-section radius plus the
    /// axial Y part. An unrotated box of size (2,1,4) along Z gives 2.
    /// </summary>
    private static float ProjectedExtent(ResolvedObjectCollider collider, Vector3 axis) {
        var local = Vector3.Transform(axis, Quaternion.Conjugate(Quaternion.Normalize(collider.Rotation)));
        var half = collider.Size * .5f;
        if (collider.Shape != ObjectColliderShape.Cylinder) return MathF.Abs(local.X) * half.X + MathF.Abs(local.Y) * half.Y + MathF.Abs(local.Z) * half.Z;
        return MathF.Sqrt(local.X * local.X * half.X * half.X + local.Z * local.Z * half.Z * half.Z) + MathF.Abs(local.Y) * half.Y;
    }
    /// <summary>
    /// Sweeps a projectile sphere against projectile-blocking colliders in every arena index and
    /// keeps the hit with the smallest fraction. On equal fractions the first-found hit stays,
    /// because a later hit must be strictly smaller.
    /// </summary>
    public static bool TrySweepProjectile(
        ArenaLayout arena,
        Vector3 start,
        Vector3 end,
        float radius,
        out ObjectColliderHit hit,
        out int placementId) {
        hit = default;
        placementId = 0;
        if (arena is null || arena.ObjectPlacements.Count == 0)
            return false;
        var found = false;
        ObjectColliderHit candidate = default;
        foreach (var entry in GetPlan(arena).Query(start, end, radius, arenaIndex: null)) {
            if (!entry.Collider.BlocksProjectiles)
                continue;
            if (!ObjectColliderMath.SweepProjectile(
                    entry.Collider,
                    start,
                    end,
                    radius,
                    out candidate) ||
                found && candidate.Fraction >= hit.Fraction)
                continue;
            hit = candidate;
            placementId = entry.PlacementId;
            found = true;
        }
        return found;
    }
    /// <summary>
    /// Sight test on the ground plane: each blocker counts over its whole height, so height
    /// differences between the endpoints never matter. The grid walk in the plan is used unless the
    /// environment switch selects the ordered zero-radius query.
    /// </summary>
    public static bool BlocksLineOfSightProjected(ArenaLayout arena, float startX, float startZ, float endX, float endZ) {
        if (arena.ObjectPlacements.Count == 0) return false;
        var plan = GetPlan(arena);
        if (!RetainOrderedProjectedLosForDiagnostics)
            return plan.BlocksProjectedLineOfSight(
                new(startX, 0, startZ),
                new(endX, 0, endZ));
        foreach (var candidate in plan.Query(
                     new(startX, 0, startZ),
                     new(endX, 0, endZ),
                     0,
                     arenaIndex: null)) {
            if (!candidate.Collider.BlocksLineOfSight ||
                !BlocksProjectedCollider(
                    candidate,
                    startX,
                    startZ,
                    endX,
                    endZ))
                continue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Sweeps a zero-radius probe as tall as the collider, starting from the collider's base, so
    /// any vertical overlap counts. The 0.0001 margin, with 0.0001 as the floor, keeps flat
    /// colliders from having zero height.
    /// </summary>
    private static bool BlocksProjectedCollider(
        CachedCollider candidate,
        float startX,
        float startZ,
        float endX,
        float endZ) {
        var start = new Vector3(startX, candidate.Minimum.Y, startZ);
        var end = new Vector3(endX, candidate.Minimum.Y, endZ);
        var height = MathF.Max(
            .0001f,
            candidate.Maximum.Y - candidate.Minimum.Y + .0001f);
        return ObjectColliderMath.SweepMovement(
            candidate.ProjectedLosCollider,
            start,
            end,
            0,
            height,
            out _);
    }

    /// <summary>
    /// Exact 3D segment test; the zero-radius query only narrows candidates, and each one is still
    /// checked for both the flag and a real intersection.
    /// </summary>
    public static bool BlocksLineOfSight(ArenaLayout arena, Vector3 start, Vector3 end) {
        if (arena.ObjectPlacements.Count == 0) return false;
        foreach (var candidate in GetPlan(arena).Query(start, end, 0, arenaIndex: null)) {
            var collider = candidate.Collider;
            if (collider.BlocksLineOfSight && ObjectColliderMath.BlocksLineOfSight(collider, start, end)) return true;
        }
        return false;
    }
    /// <summary>
    /// Both overloads only forward to TrySweepMovement and report whether it found a hit.
    /// </summary>
    public static bool IsMovementBlocked(ArenaLayout arena, int arenaIndex, Vector3 startFeet, Vector3 endFeet, float radius, float actorHeight) =>
        TrySweepMovement(arena, arenaIndex, startFeet, endFeet, radius, actorHeight, out _);
    public static bool IsMovementBlocked(ArenaLayout arena, int arenaIndex, Vector3 startFeet, Vector3 endFeet, float radius, float actorHeight, out ObjectColliderHit hit) => TrySweepMovement(arena, arenaIndex, startFeet, endFeet, radius, actorHeight, out hit);
    /// <summary>
    /// Filters a ColliderQuery down to solid colliders and exposes them as an IEnumerable.
    /// GetEnumerator hands out copies, so each enumeration starts from the constructed state; Reset
    /// is unsupported.
    /// </summary>
    internal struct MovementQuery : IEnumerable<ResolvedObjectCollider>, IEnumerator<ResolvedObjectCollider> {
        private ColliderQuery _query;
        /// <summary>
        /// With no static or dynamic placements, the default query is used and no plan gets built.
        /// </summary>
        internal MovementQuery(
            ArenaLayout arena,
            int arenaIndex,
            Vector3 startFeet,
            Vector3 endFeet,
            float radius) =>
            _query = arena.ObjectPlacements.Count + arena.DynamicObjectPlacements.Count == 0
                ? default
                : GetPlan(arena).Query(startFeet, endFeet, radius, arenaIndex);
        public readonly MovementQuery GetEnumerator() => this;
        public readonly ResolvedObjectCollider Current => _query.Current.Collider;
        readonly object IEnumerator.Current => Current;

        public bool MoveNext() {
            while (_query.MoveNext())
                if (_query.Current.Collider.Solid)
                    return true;
            return false;
        }

        public readonly void Dispose() { }
        public readonly void Reset() => throw new NotSupportedException();
        readonly IEnumerator<ResolvedObjectCollider> IEnumerable<ResolvedObjectCollider>.GetEnumerator() => this;
        readonly IEnumerator IEnumerable.GetEnumerator() => this;
    }

    internal static MovementQuery QueryMovementCandidates(
        ArenaLayout arena,
        int arenaIndex,
        Vector3 startFeet,
        Vector3 endFeet,
        float radius) =>
        new(arena, arenaIndex, startFeet, endFeet, radius);

    /// <summary>
    /// Finds the nearest blocking hit for a moving actor among solid colliders of one arena index.
    /// Only objects in the arena's static list enable the search; dynamic-only arenas return false
    /// here.
    /// </summary>
    public static bool TrySweepMovement(ArenaLayout arena, int arenaIndex, Vector3 startFeet, Vector3 endFeet, float radius, float height, out ObjectColliderHit hit) {
        hit = default;
        var found = false;
        if (arena.ObjectPlacements.Count == 0) return false;
        foreach (var candidate in QueryMovementCandidates(
                     arena,
                     arenaIndex,
                     startFeet,
                     endFeet,
                     radius)) {
            // A hit at fraction <= 0.0001 is ignored only when the actor starts inside, moves
            // along its push-out direction and ends less deep or clear. For example, with start
            // push-out (0,0,0.1), a move of (0,0,1) and no overlap at the end, the hit is skipped.
            if (ObjectColliderMath.SweepMovement(candidate, startFeet, endFeet, radius, height, out var sweep) &&
                // Keep an exactly-contacting support face safe for one step.
                // Any stricter overlap is deep enough for a concrete civilian
                // shape to reject commands that would fly through the model.
                (sweep.Fraction > 0.0001f ||
                    !ObjectColliderMath.TryDepenetrateMovement(candidate, startFeet, radius, height, out var startDepenetration) ||
                    Vector3.Dot(endFeet - startFeet, startDepenetration) <= 0 ||
                    ObjectColliderMath.TryDepenetrateMovement(candidate, endFeet, radius, height, out var endDepenetration) &&
                        endDepenetration.LengthSquared() >= startDepenetration.LengthSquared()) &&
                (!found || sweep.Fraction < hit.Fraction)) {
                hit = sweep;
                found = true;
            }
        }
        return found;
    }
}
