/*
 * Plans and checks actor movement across arenas and holds the world lab's persisted state.
 * WorldLabRoadPlanner runs a breadth-first search over main passages to get an arena sequence,
 * then stitches each hop's main-road polylines into WorldLabWaypoints. CanWalkApproach tests
 * whether a short straight segment is walkable against the grid, towers, layout walls and world
 * objects. AdvanceCrossedSeam moves a route index past a crossing waypoint once the actor is near
 * it on the far side. A per-context RoadCache is shared by these methods, and WorldLabState and
 * WorldLabCity carry counters, events and schedules that are written out as JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Navigation;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Movement;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.WorldLab;

/// <summary>
/// X and Z are world coordinates in ArenaIndex; Crossing is set only on the last vertex of a
/// forward road read, which is tagged with the destination arena.
/// </summary>
public sealed record WorldLabWaypoint(float X, float Z, int ArenaIndex, bool Crossing = false);

/// <summary>Resolves a long path through the catalog-owned road geometry.</summary>
public static class WorldLabRoadPlanner
{
    /// <summary>
    /// Keyed weakly on the context, so each cache lives only as long as its SimulationContext and
    /// needs no explicit removal.
    /// </summary>
    private static readonly ConditionalWeakTable<SimulationContext, RoadCache> Caches = new();

    private sealed class RoadCache
    {
        /// <summary>
        /// Reused result buffer for QueryTowersInRadius; every CanWalkApproach call on the same
        /// context shares this one list.
        /// </summary>
        public readonly List<(int TowerId, float Distance)> Towers = new();
        /// <summary>
        /// Starts at -1 so the first PlanAvoiding call resolves routes unless ArenaRoutesRevision
        /// itself is -1.
        /// </summary>
        public long Revision = -1;
        public ArenaRouteDefinition[] Routes = Array.Empty<ArenaRouteDefinition>();
        /// <summary>
        /// Compiled road polylines keyed by route Id with ordinal comparison; cleared whenever
        /// Routes is re-resolved so stale geometry is not reused.
        /// </summary>
        public Dictionary<string, Vector2[]> Vertices =
            new(StringComparer.Ordinal);
    }

    public static bool CanWalkApproach(
        SimulationContext context,
        int arenaIndex,
        float fromX,
        float fromZ,
        float toX,
        float toZ,
        float radius = 0.55f)
    {
        float distance = Vector2.Distance(
            new Vector2(fromX, fromZ),
            new Vector2(toX, toZ));
        // NaN or infinite coordinates, segments longer than 12 units, and a missing layout or
        // arena grid all count as not walkable.
        if (!float.IsFinite(distance) || distance > 12.0f ||
            context.ArenaLayout is not { } layout ||
            context.GetGridForArena(arenaIndex) is not { } grid)
        {
            return false;
        }
        // Samples every 0.25 units along the segment, end points included: a length of 3 gives 12
        // steps and 13 checked points, and a zero length still gives one step, checking the start
        // twice.
        int samples = Math.Max(1, (int)MathF.Ceiling(distance / 0.25f));
        for (int sample = 0; sample <= samples; sample++)
        {
            float progress = sample / (float)samples;
            var cell = grid.WorldToGrid(
                fromX + (toX - fromX) * progress,
                fromZ + (toZ - fromZ) * progress);
            // Points that fall outside the grid are treated like blocked cells.
            if (cell.X < 0 || cell.X >= grid.Width ||
                cell.Z < 0 || cell.Z >= grid.Height ||
                grid.GetCell(cell.X, cell.Z) == CellState.Blocked)
            {
                return false;
            }
        }
        var cache = Caches.GetValue(context, _ => new RoadCache());
        var obstacles = cache.Towers;
        // The query circle sits at the segment midpoint with radius half the length plus the actor
        // radius, so it encloses the whole swept segment.
        context.QueryTowersInRadius(
            new Vector3((fromX + toX) * 0.5f, 0f, (fromZ + toZ) * 0.5f),
            distance * 0.5f + radius,
            obstacles);
        foreach (var obstacle in obstacles)
        {
            var tower = context.GetTowerIfExists(obstacle.TowerId);
            // Towers in other arenas, or with no physics body at the current tick, cannot block.
            if (tower is null || tower.ArenaIndex != arenaIndex ||
                !PhysicsMovementSystem.ShouldHaveTowerBody(
                    tower,
                    context.CurrentTick))
            {
                continue;
            }
            // Walls and doors with a known build piece are swept as boxes at height 1, with the
            // box centred at half its height above the tower position.
            if (tower.BuildPieceKind is
                    BuildPieceKind.Wall or BuildPieceKind.Door &&
                context.GameData.TryGetBuildPiece(
                    tower.BuildTemplateId,
                    out var definition))
            {
                var size = PhysicsMovementSystem
                    .ResolveStructureBoxSize(
                        definition,
                        tower.Rotation,
                        grid.CellSize);
                float impactT = 1f;
                var impactPoint = default(Vector3);
                var impactNormal = default(Vector3);
                // Only whether the sweep hits matters; the impact time, point and normal are
                // discarded.
                if (WallCollisionHelper.TryIntersectProjectileBox(
                        new Vector3(fromX, 1f, fromZ),
                        new Vector3(toX, 1f, toZ),
                        new Vector3(tower.Position.X, size.Y * 0.5f, tower.Position.Z),
                        (Vector3)size,
                        radius,
                        ref impactT,
                        ref impactPoint,
                        ref impactNormal))
                {
                    return false;
                }
                continue;
            }
            // Circle test for structures without a resolved box.
            var start = new Vector2(fromX, fromZ);
            var delta = new Vector2(toX - fromX, toZ - fromZ);
            var center = new Vector2(tower.Position.X, tower.Position.Z);
            // Projects the tower centre onto the segment and clamps to 0..1. Example: from (0,0)
            // to (10,0) with centre (4,3) gives amount 0.4, closest point (4,0) and distance
            // squared 9; a tower radius 2 plus 0.55 gives 6.5025, so it does not block.
            float amount = delta.LengthSquared() == 0f
                ? 0f
                : Math.Clamp(
                    Vector2.Dot(center - start, delta) / delta.LengthSquared(),
                    0f,
                    1f);
            float distanceSquared = Vector2.DistanceSquared(
                center,
                start + delta * amount);
            // When the closest point is the start, the tower blocks only if the move does not head
            // away from its centre, so an actor already overlapping a tower can still step out of
            // it.
            if (distanceSquared < MathF.Pow(tower.Radius + radius, 2f) &&
                (amount != 0f || Vector2.Dot(start - center, delta) <= 0f))
            {
                return false;
            }
        }
        // After towers, the segment must also clear the layout walls and the world objects, whose
        // ends are placed at the sampled ground height.
        bool wallBlocked = WallCollisionHelper.TryIntersectAnyWall(
            layout,
            fromX,
            fromZ,
            toX,
            toZ,
            radius,
            out _,
            out _,
            out _,
            0.0f);
        return !wallBlocked &&
               !WorldObjectCollision.IsMovementBlocked(
                   layout,
                   arenaIndex,
                   new Vector3(
                       fromX,
                       WorldObjectGround.Sample(context.MultiArena, arenaIndex, fromX, fromZ),
                       fromZ),
                   new Vector3(
                       toX,
                       WorldObjectGround.Sample(context.MultiArena, arenaIndex, toX, toZ),
                       toZ),
                   radius,
                   3f);
    }

    /// <summary>Moves the map-level route only after the actor has stepped over
    /// the seam sign.</summary>
    public static int AdvanceCrossedSeam(
        IReadOnlyList<WorldLabWaypoint> route,
        int index,
        int arena,
        float x,
        float z)
    {
        // Nothing changes when the index is past the end or the current waypoint is already in the
        // actor's arena.
        if (index >= route.Count || route[index].ArenaIndex == arena)
        {
            return index;
        }
        // Only the first crossing at or after index is considered. Example: sign at (100,50) in
        // arena 2 and actor in arena 2 at (105,48) gives 5+2=7, within 12, so the index moves to
        // just past the sign.
        for (int candidate = index; candidate < route.Count; candidate++)
        {
            var sign = route[candidate];
            if (!sign.Crossing)
            {
                continue;
            }
            return sign.ArenaIndex == arena &&
                   MathF.Abs(x - sign.X) + MathF.Abs(z - sign.Z) <= 12.0f
                ? candidate + 1
                : index;
        }
        return index;
    }

    /// <summary>
    /// Same as PlanAvoiding with no arenas to avoid.
    /// </summary>
    public static List<WorldLabWaypoint> Plan(SimulationContext context,
        int fromArena, int toArena, float toX, float toZ)
    {
        return PlanAvoiding(context, fromArena, toArena, toX, toZ, null);
    }

    /// <summary>
    /// Returns an empty list when the target arena cannot be reached or a hop lacks usable road
    /// geometry; otherwise the last waypoint is always the target point.
    /// </summary>
    internal static List<WorldLabWaypoint> PlanAvoiding(
        SimulationContext context,
        int fromArena,
        int toArena,
        float toX,
        float toZ,
        IReadOnlySet<int>? avoid)
    {
        // Breadth-first search over the main passages, skipping arena 3.
        var predecessor = new Dictionary<int, int>
        {
            [fromArena] = -1
        };
        var queue = new Queue<int>();
        queue.Enqueue(fromArena);
        // Stops once the target has a predecessor. Neighbours are visited in ascending order, so
        // equal-length routes resolve to the lowest arena indices. Avoided arenas are skipped
        // unless they are the target, but arena 3 is excluded even as a target.
        while (queue.TryDequeue(out int arena) &&
               !predecessor.ContainsKey(toArena))
        {
            foreach (int neighbor in WorldPassageCatalog.All
                         .Where(p => p.Source == arena &&
                                     p.Lane == PassageLane.Main)
                         .Select(p => p.Destination)
                         .Where(a => a != 3 &&
                                     (a == toArena ||
                                      avoid?.Contains(a) != true))
                         .Distinct()
                         .Order())
            {
                // TryAdd keeps the first predecessor found, so each arena is enqueued once.
                if (predecessor.TryAdd(neighbor, arena))
                {
                    queue.Enqueue(neighbor);
                }
            }
        }
        if (!predecessor.ContainsKey(toArena))
        {
            return new List<WorldLabWaypoint>();
        }
        var mapRoute = new List<int>();
        // Walks predecessors back to the -1 sentinel stored for fromArena; when fromArena equals
        // toArena the map route has one arena and only the target waypoint is produced.
        for (int arena = toArena; arena != -1; arena = predecessor[arena])
        {
            mapRoute.Add(arena);
        }
        mapRoute.Reverse();
        RoadCache cache = Caches.GetValue(context, _ => new RoadCache());
        // Routes are re-resolved and compiled vertices dropped only when the game data revision
        // changes.
        if (cache.Revision != context.GameData.ArenaRoutesRevision)
        {
            cache.Routes = ArenaRouteCatalog.Resolve(context.GameData).ToArray();
            cache.Vertices.Clear();
            cache.Revision = context.GameData.ArenaRoutesRevision;
        }
        ArenaRouteDefinition[] routes = cache.Routes;
        var points = new List<WorldLabWaypoint>();
        // Appends the main road in source that has a point leading to destination, choosing the
        // lowest ordinal Id when several match. The polyline is the first span's start followed by
        // every span's end.
        bool ReadDirection(int source, int destination, bool reverse)
        {
            var road = routes
                .Where(r => r.ArenaIndex == source &&
                            r.RoadClass == "Main" &&
                            r.Points.Any(p =>
                                p.PassageDestination == destination))
                .OrderBy(r => r.Id, StringComparer.Ordinal)
                .FirstOrDefault();
            if (road is null)
            {
                return false;
            }
            var sourceCenter = context.MultiArena.ArenaCenters[source];
            if (!cache.Vertices.TryGetValue(road.Id, out Vector2[]? compiled))
            {
                var roadSpans = RouteGeometry.CompileShaped(
                    road,
                    new Vector2(sourceCenter.X, sourceCenter.Z),
                    routes).Spans;
                if (roadSpans.Count == 0)
                {
                    return false;
                }
                compiled = new[] { roadSpans[0].A }
                    .Concat(roadSpans.Select(span => span.B))
                    .ToArray();
                cache.Vertices.Add(road.Id, compiled);
            }
            var vertices = compiled.ToList();
            // Flips the stored order when the road's first point is the passage to destination, so
            // the passage vertex ends up last; a reverse read flips again so it starts at the
            // passage, and its first vertex is then skipped.
            if (road.Points[0].PassageDestination == destination)
            {
                vertices.Reverse();
            }
            if (reverse)
            {
                vertices.Reverse();
            }
            int start = reverse ? 1 : 0;
            for (int i = start; i < vertices.Count; i++)
            {
                var vertex = vertices[i];
                // Only the last vertex of a forward read is an endpoint; it skips edge trimming
                // and walkability snapping and becomes a Crossing waypoint in the destination
                // arena.
                bool endpoint = !reverse && i == vertices.Count - 1;
                // Non-endpoint vertices within 5 units of the arena edge are dropped. Example:
                // size 200 gives limit 100, so with centre X 0 a vertex at X 97 exceeds 95 and is
                // skipped.
                float limit = context.MultiArena.ArenaSizes[source] / 2f;
                if (!endpoint &&
                    (MathF.Abs(vertex.X - sourceCenter.X) > limit - 5f ||
                     MathF.Abs(vertex.Y - sourceCenter.Z) > limit - 5f))
                {
                    continue;
                }
                var grid = context.GetGridForArena(source);
                // An unwalkable vertex is moved to the nearest valid cell; if there is none, or it
                // lies farther than the road's half width, the whole plan fails.
                if (!endpoint && !grid.IsWalkable(vertex.X, vertex.Y))
                {
                    var nearest = grid.FindNearestValidCell(
                        vertex.X,
                        vertex.Y,
                        2);
                    if (nearest is null ||
                        Vector2.Distance(vertex, new Vector2(nearest.Value.X, nearest.Value.Z)) > road.HalfWidth)
                    {
                        return false;
                    }
                    vertex = new Vector2(nearest.Value.X, nearest.Value.Z);
                }
                points.Add(new WorldLabWaypoint(
                    vertex.X,
                    vertex.Y,
                    endpoint ? destination : source,
                    endpoint));
            }
            return true;
        }
        // Each hop needs the forward road in its source arena and the reversed road in its
        // destination arena; any failure discards every waypoint gathered so far.
        for (int index = 0; index + 1 < mapRoute.Count; index++)
        {
            int source = mapRoute[index];
            int destination = mapRoute[index + 1];
            if (!ReadDirection(source, destination, false) ||
                !ReadDirection(destination, source, true))
            {
                return new List<WorldLabWaypoint>();
            }
        }
        points.Add(new WorldLabWaypoint(toX, toZ, toArena));
        return points;
    }
}

/// <summary>
/// Holds the world lab's serialisable state; sorted dictionaries keep key order deterministic in
/// the JSON written by WriteState.
/// </summary>
public sealed class WorldLabState
{
    /// <summary>
    /// Most events kept in Events; older ones are dropped and counted in OmittedEvents.
    /// </summary>
    public const int RetainedEventLimit = 128;
    public int Version { get; set; } = 1;
    public int ScenarioId { get; set; }
    public string ScenarioKey { get; set; } = "";
    public string ScenarioRevision { get; set; } = "";
    public ulong Seed { get; set; }
    public long NextShipmentId { get; set; } = 1;
    public long NextStrategyTick { get; set; } = 60_000L;
    public bool EndowmentsApplied { get; set; }
    public SortedDictionary<int, WorldLabClanPolicy> ClanPolicies { get; set; } = new();
    public List<WorldLabCity> Cities { get; set; } = new();
    public List<WorldLabResident> Residents { get; set; } = new();
    public List<WorldLabShipment> Shipments { get; set; } = new();
    public SortedDictionary<string, long> ResourceDeadlines { get; set; } = new(StringComparer.Ordinal);
    public long NextEventSequence { get; set; } = 1;
    public long OmittedEvents { get; set; }
    public List<WorldLabEvent> Events { get; set; } = new();
    public SortedDictionary<WorldLabTransitionKind, long> TransitionCounts { get; set; } = new();
    public SortedDictionary<int, WorldLabItemAccount> Items { get; set; } = new();
    public bool ItemsInitialized { get; set; }
    public SortedDictionary<string, long> GoldFlows { get; set; } = new(StringComparer.Ordinal);
    public long GoldOpening { get; set; }
    public long GoldFaucets { get; set; }
    public long GoldSinks { get; set; }
    public long GoldTransfers { get; set; }
    public long GoldBalanceSyncs { get; set; }
    public List<WorldLabJob> Jobs { get; set; } = new();
    public List<WorldLabDayReport> Days { get; set; } = new();

    /// <summary>
    /// Logs one resident transition and updates both global and per-resident counters. An undefined
    /// kind or a negative tick throws ArgumentOutOfRangeException, reported against kind in both
    /// cases.
    /// </summary>
    internal void RecordTransition(
        WorldLabResident resident,
        int tick,
        string outcome,
        WorldLabTransitionKind kind)
    {
        if (!Enum.IsDefined(kind) || tick < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(kind));
        }
        // Outcomes longer than 512 characters are cut to their first 512.
        if (outcome.Length > 512)
        {
            outcome = outcome[..512];
        }
        // Sequence numbers start at 1 and rise by one per call; checked arithmetic throws
        // OverflowException instead of wrapping.
        long sequence = checked(NextEventSequence++);
        TransitionCounts[kind] = checked(TransitionCounts.GetValueOrDefault(kind) + 1L);
        Events.Add(new WorldLabEvent(
            sequence,
            tick,
            resident.CityId,
            resident.ActorId,
            outcome)
        {
            Kind = kind
        });
        // Trims the oldest entries so Events never keeps more than 128; with one added per call,
        // exactly one is removed each time after the cap is reached.
        if (Events.Count > RetainedEventLimit)
        {
            int removed = Events.Count - RetainedEventLimit;
            Events.RemoveRange(0, removed);
            OmittedEvents = checked(OmittedEvents + removed);
        }
        resident.LastTransitionSequence = sequence;
        resident.LastTransitionKind = kind;
        if (kind == WorldLabTransitionKind.RecoveryConsumed)
        {
            resident.RecoveryEffects = checked(resident.RecoveryEffects + 1L);
        }
        // Observed effects and healed recoveries count as work effects and clear the prerequisite
        // with a null outcome; finished, interrupted and defeated commands pass the outcome text
        // instead.
        if (kind == WorldLabTransitionKind.ObservedEffect ||
            kind == WorldLabTransitionKind.RecoveryHealed)
        {
            resident.ObservedWorkEffects = checked(resident.ObservedWorkEffects + 1L);
            resident.LastObservedEffect = outcome;
            resident.LastObservedEffectTick = tick;
            if (kind == WorldLabTransitionKind.RecoveryHealed)
            {
                resident.RecoveryHealingEffects = checked(resident.RecoveryHealingEffects + 1L);
            }
            resident.ObservePrerequisite(tick, null);
        }
        else if (kind is WorldLabTransitionKind.CommandCompleted or
                 WorldLabTransitionKind.CommandInterrupted ||
                 kind == WorldLabTransitionKind.Defeated)
        {
            resident.ObservePrerequisite(tick, outcome);
        }
    }

    /// <summary>
    /// Writes a tag string, then the byte length, then UTF-8 JSON of the public properties; a
    /// reader must consume them in this order. The constant RetainedEventLimit is not part of the
    /// JSON.
    /// </summary>
    internal void WriteState(BinaryWriter writer)
    {
        writer.Write("world-lab-v1");
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(this);
        writer.Write(bytes.Length);
        writer.Write(bytes);
    }
}

/// <summary>
/// Per-city state: location, treasury and cost figures, stock, work counters and schedule ticks.
/// </summary>
public sealed class WorldLabCity
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int ClanId { get; set; }
    public int ArenaIndex { get; set; }
    public float X { get; set; }
    public float Z { get; set; }
    public int Capacity { get; set; }
    public decimal WorkMaterialCost { get; set; }
    public decimal ShipmentAcquisitionCost { get; set; }
    public long ShipmentRevenue { get; set; }
    public decimal ShipmentLossCost { get; set; }
    public long TransportResidentTicks { get; set; }
    public SortedDictionary<int, int> Stock { get; set; } = new();
    public SortedDictionary<int, decimal> StockPurchaseCost { get; set; } = new();
    public int InitialTreasuryGrant { get; set; }
    /// <summary>
    /// Ordinal-keyed and sorted, so flow entries enumerate and serialise in a fixed order.
    /// </summary>
    public SortedDictionary<string, long> TreasuryFlows { get; set; } = new(StringComparer.Ordinal);
    public long TreasuryReceipts { get; set; }
    public long TreasuryExpenses { get; set; }
    public bool EndowmentApplied { get; set; }
    public int[] ResourcePickupIds { get; set; } = Array.Empty<int>();
    /// <summary>
    /// Schedules start staggered: artisan work at tick 1,000, shipments at 3,000 and raids at
    /// 6,000.
    /// </summary>
    public long NextRaidTick { get; set; } = 6_000L;
    public long NextShipmentTick { get; set; } = 3_000L;
    public long NextArtisanTick { get; set; } = 1_000L;
    public long UsefulWork { get; set; }
    public long BlockedWork { get; set; }
    public long Deliveries { get; set; }
    public long ReceivedDeliveries { get; set; }
    public long MerchantDeliveries { get; set; }
    public long Losses { get; set; }
    public long Deaths { get; set; }
    public long Raids { get; set; }
    public long Crafts { get; set; }
    public long Sales { get; set; }
    public long Patrols { get; set; }
    public long NextRepairTick { get; set; }
    public int PendingRepairTowerId { get; set; }
    public float RepairPreviousHealth { get; set; }
    public long RepairIssuedTick { get; set; }
    public string LastArtisanOutcome { get; set; } = "Not yet dispatched";
    public string LastRepairOutcome { get; set; } = "Shelter intact";
}
