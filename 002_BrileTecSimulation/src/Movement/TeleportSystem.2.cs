/*
 * Validates and performs a player's move from one arena to another, either as a pad command or as
 * a crossing through an authored passage. Both entry points funnel into TryTeleportCore, which
 * runs an ordered chain of checks, each with its own rejection reason, then picks a landing point
 * and hands it to CommitTeleport. CommitTeleport moves the player and resets motion, attack and
 * targeting state. Between calls the class keeps only two per-player tick maps: post-teleport
 * invulnerability and a short cooldown after passage crossings. God-mode bypass lets several
 * checks pass with a notification instead of a rejection.
 */
#define SIM_LOG_INFO
using BrileTec.Shared.Protocol;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Systems;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Movement;

/// <summary>
/// Handles player teleportation between arenas via destination pads.
/// Resolves the player's world position into a reachable sibling pad
/// rather than trusting a client arena index or teleportation to the
/// enemy interior where movement would immediately bounce them back out.
/// </summary>
public class TeleportSystem
{
    private readonly SimulationContext _context;
    private readonly PlayerDangerTracker _dangerTracker;
    private readonly ProgressionGateSystem? _gateSystem;
    /// <summary>
    /// Ticks of protection granted after each committed teleport; see HasInvulnerability for the
    /// exclusive end.
    /// </summary>
    private const int InvulnerabilityTicks = 50;
    /// <summary>
    /// Extra world units added to each pad radius when the layout's nearest-pad lookup finds
    /// nothing, so a player just off the rim still counts as on the pad.
    /// </summary>
    private const float TeleportPadGraceDistance = 1.5f;
    private const float EdgeWalkBand = 10f;
    /// <summary>
    /// Compared against single input axes in ResolveEdgeByInput and against |InputX| + |InputY| in
    /// TryEdgeWalkCross.
    /// </summary>
    private const float EdgeWalkInputDeadzone = 0.30f;
    private const float EdgeWalkLandingInset = 0.45f;
    /// <summary>
    /// Ticks a player must wait after a successful passage crossing before TryEdgeWalkCross will
    /// move them again.
    /// </summary>
    private const int EdgeWalkCooldownTicks = 12;
    public int Priority => 130;
    public GodModeBypassNotifier? BypassNotifier { get; set; }
    /// <summary>
    /// Both maps are keyed by player id and hold the absolute tick at which the effect ends.
    /// </summary>
    private readonly Dictionary<int, int> _invulnerabilityExpiry = new();
    private readonly Dictionary<int, int> _edgeWalkCooldownExpiry = new();

    public TeleportSystem(SimulationContext context,
                          PlayerDangerTracker? dangerTracker = null,
                          ProgressionGateSystem? gateSystem = null)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        // A missing tracker is replaced by one built on the same context, so the danger check
        // always has a tracker to ask.
        _dangerTracker = dangerTracker ?? new PlayerDangerTracker(_context);
        _gateSystem = gateSystem;
    }

    /// <summary>
    /// Public form that discards the rejection reason.
    /// </summary>
    public bool TryTeleport(int playerId, int targetArenaIndex) => TryTeleport(playerId, targetArenaIndex, out _);

    /// <summary>Server command path returning an explicit rejection reason.</summary>
    internal bool TryTeleport(int playerId, int targetArenaIndex,
                              out CommandRejectionReason rejectionReason)
    {
        // Any exception from the core path is logged and reported as an invalid destination, so
        // callers get false instead of an exception.
        try
        {
            return TryTeleportCore(playerId, targetArenaIndex, out rejectionReason);
        }
        catch (Exception ex)
        {
            SimLogger.Error($"Teleport failed for player {playerId} to arena {targetArenaIndex}: {ex.Message}");
            rejectionReason = CommandRejectionReason.TeleportDestinationInvalid;
            return false;
        }
    }

    private bool TryTeleportCore(int playerId, int targetArenaIndex,
                                 out CommandRejectionReason rejectionReason)
    {
        // The checks run in a fixed order and the first failure decides the reported reason; for
        // example, a dead player standing off a pad gets TeleportPlayerUnavailable, not
        // TeleportNotOnPad.
        var multi = _context.MultiArena;
        if (multi == null)
        {
            SimLogger.Warn($"Teleport denied for player {playerId}: MultiArena not configured");
            rejectionReason = CommandRejectionReason.TeleportMultiArenaUnavailable;
            return false;
        }

        var player = _context.GetPlayerIfExists(playerId);
        if (player == null)
        {
            SimLogger.Warn($"Teleport denied: player {playerId} not found");
            rejectionReason = CommandRejectionReason.TeleportPlayerUnavailable;
            return false;
        }

        if (!player.IsAlive || !player.IsSpawned)
        {
            rejectionReason = CommandRejectionReason.TeleportPlayerUnavailable;
            return false;
        }

        // Only indices 0 through 8 pass, before any lookup uses the index.
        if (targetArenaIndex is < 0 or >= 9)
        {
            SimLogger.Warn($"Teleport denied for player {playerId}: invalid arena index {targetArenaIndex}");
            rejectionReason = CommandRejectionReason.TeleportInvalidTargetArena;
            return false;
        }

        bool bypassActive = GodModeBypass.IsActive(player);
        // When a pad is found, it decides the source arena instead of the player's recorded arena;
        // without a pad, only a bypassing player continues, and ArenaIndex is used.
        var sourcePadNullable = TryGetSourcePadWithGrace(multi, player.X, player.Y);
        if (sourcePadNullable == null)
        {
            if (!bypassActive)
            {
                rejectionReason = CommandRejectionReason.TeleportNotOnPad;
                return false;
            }
            BypassNotifier?.NotifyBypass(player, "teleport pad requirement");
        }

        int sourceArenaIndex = sourcePadNullable?.ArenaIndex ?? player.ArenaIndex;

        // The passage is looked up from the recorded arena within 7.5 units and must lead to the
        // requested target; bypass skips this and the admission check without notifying.
        var passageAtSource = WorldPassageCatalog.At(multi, player.ArenaIndex,
                                                     player.X, player.Y,
                                                     7.5f);
        if (!bypassActive && (passageAtSource == null || passageAtSource.Destination != targetArenaIndex))
        {
            rejectionReason = CommandRejectionReason.TeleportInvalidTargetArena;
            return false;
        }

        // The injected predicate runs only when set; a null predicate admits everyone.
        if (!bypassActive && PassageAdmission != null && !PassageAdmission(player, targetArenaIndex))
        {
            rejectionReason = CommandRejectionReason.TeleportBlockedBySealedGate;
            return false;
        }

        // Bypass does not waive this: a request for the arena the player already occupies is
        // rejected here.
        if (sourceArenaIndex == targetArenaIndex)
        {
            rejectionReason = CommandRejectionReason.TeleportAlreadyInTargetArena;
            return false;
        }

        // Danger and sealed-gate checks can be bypassed, but each bypass is reported through
        // BypassNotifier when one is attached.
        if (_dangerTracker.IsPlayerInDanger(playerId))
        {
            if (!bypassActive)
            {
                rejectionReason = CommandRejectionReason.TeleportBlockedByEnemies;
                return false;
            }
            BypassNotifier?.NotifyBypass(player, "combat travel lock");
        }

        if (_gateSystem != null && !_gateSystem.IsCrossingAllowed(sourceArenaIndex, targetArenaIndex))
        {
            if (!bypassActive)
            {
                rejectionReason = CommandRejectionReason.TeleportBlockedBySealedGate;
                return false;
            }
            BypassNotifier?.NotifyBypass(player, "sealed gate");
        }

        // The landing comes from the target arena's return passage or pad, never from the client's
        // position.
        var destinationPad = ResolveDestinationPad(multi, sourceArenaIndex, targetArenaIndex);
        if (destinationPad == null)
        {
            rejectionReason = CommandRejectionReason.TeleportDestinationMissing;
            return false;
        }

        var previousArenaIndex = player.ArenaIndex;
        float destinationX = destinationPad.Value.Position.X;
        float destinationZ = destinationPad.Value.Position.Z;

        NavigationGrid? destinationGrid;
        if (_context.MultiArena != null)
        {
            // The landing point must resolve to a grid in the target arena itself; a point that
            // maps to another arena or to no grid is rejected.
            if (!_context.TryResolveArenaGrid(destinationX, destinationZ,
                                              out int resolvedArenaIndex,
                                              out destinationGrid) ||
                destinationGrid == null || resolvedArenaIndex != targetArenaIndex)
            {
                rejectionReason = CommandRejectionReason.TeleportDestinationInvalid;
                return false;
            }
        }
        else
        {
            destinationGrid = _context.NavigationGrid;
        }

        // An unwalkable landing is moved to the nearest valid cell within a search limit of 30,
        // then clamped into the target arena's playable area; no valid cell means rejection.
        if (destinationGrid != null && !destinationGrid.IsValidSpawnPosition(destinationX, destinationZ))
        {
            var safePos = destinationGrid.FindNearestValidCell(destinationX, destinationZ, 30);
            if (safePos == null)
            {
                rejectionReason = CommandRejectionReason.TeleportDestinationBlocked;
                return false;
            }
            destinationX = safePos.Value.Item1;
            destinationZ = safePos.Value.Item2;

            if (_context.MultiArena != null)
            {
                var (clampedX, clampedZ) = _context.MultiArena.ClampToPlayableArea(
                    destinationX, destinationZ, targetArenaIndex);
                destinationX = clampedX;
                destinationZ = clampedZ;
            }
        }

        // previousArenaIndex is the recorded arena, which can differ from the pad-derived
        // sourceArenaIndex, so stale targets are cleared in the recorded arena.
        CommitTeleport(playerId, player, destinationX, destinationZ,
                       previousArenaIndex, targetArenaIndex, resetMotionAndInput: true);
        rejectionReason = CommandRejectionReason.None;
        return true;
    }

    /// <summary>
    /// Mutates the player in place and validates nothing, so every check must already have passed.
    /// </summary>
    private void CommitTeleport(int playerId, PlayerState player,
                                float destinationX, float destinationZ,
                                int sourceArenaIndex, int targetArenaIndex,
                                bool resetMotionAndInput = true)
    {
        player.X = destinationX;
        player.Y = destinationZ;

        // Zeroing input as well as velocity stops input held in the old arena from carrying the
        // player on after landing; setting KnockbackEndTick to now ends any knockback.
        if (resetMotionAndInput)
        {
            player.VelocityX = 0f;
            player.VelocityY = 0f;
            player.InputX = 0f;
            player.InputY = 0f;
            player.KnockbackVelX = 0f;
            player.KnockbackVelY = 0f;
            player.KnockbackEndTick = _context.CurrentTick;
            player.ResetJump();
        }
        // LastInputTick and the arena change apply even when motion is kept.
        player.LastInputTick = _context.CurrentTick;
        player.ArenaIndex = targetArenaIndex;

        // The attack phase is read into a local, reset to Steady with every strike field cleared,
        // and written back, so an attack started before the move cannot continue after it.
        var phase = player.AttackPhase;
        phase.CurrentPhase = AttackPhase.Steady;
        phase.PhaseStartTick = _context.CurrentTick;
        phase.AttackDirection = System.Numerics.Vector3.Zero;
        phase.LockedTargetId = 0;
        phase.CapturedSpec = default;
        phase.SubStrikesRemaining = 0;
        phase.NextSubStrikeTick = 0;
        phase.SubStrikeAreaScale = 0f;
        phase.ActiveModifier = AttackModifierId.None;
        phase.RangedShot = false;
        phase.DrawMoveTicks = 0;
        phase.SuppressMeleeStrike = false;
        player.AttackPhase = phase;

        // Agents left behind drop their lock on this player, and the invulnerability window starts
        // from the current tick.
        ClearStaleTargets(playerId, sourceArenaIndex);
        _invulnerabilityExpiry[playerId] = _context.CurrentTick + InvulnerabilityTicks;
        // The position changed outside normal movement, so the dynamic spatial grids are
        // invalidated.
        _context.InvalidateDynamicSpatialGrids();

        SimLogger.Info(
            $"Player {playerId} teleported from arena {sourceArenaIndex} to arena {targetArenaIndex} at ({player.X:F1}, {player.Y:F1})");
    }

    public void ProcessEdgeWalkCrossings() { }

    /// <summary>Simulation admission predicate injected by the server runtime:
    /// authority to travel to a market entry is checked here, at the edge, with
    /// the live ready snapshot — never by the caller's payload.</summary>
    public Func<PlayerState, int, bool>? PassageAdmission { get; set; }

    /// <summary>
    /// Movement-driven form: requires input toward the edge and discards the reasons.
    /// </summary>
    public bool TryEdgeWalkCross(int playerId) => TryEdgeWalkCross(playerId, requireInputTowardEdge: true);

    /// <summary>Explicit passage use from the wall console: the marked exit or
    /// entrance. No walking gesture is implied or required — the client's touch
    /// is the only distinction between this and a coincidental crossing, and it
    /// is validated fresh here by the passage-interior check itself.
    ///
    /// This command asserts travel; the engine performs it. The destination is
    /// never recomputed from client geometry, and a rejection is returned with a
    /// reason instead of being swallowed by the movement loop.</summary>
    public bool RequestEdgeWalkCross(int playerId) { CommandRejectionReason __; string ___; return TryEdgeWalkCross(playerId, requireInputTowardEdge: false, out __, out ___); }
    /// <summary>
    /// Console form: no input gesture is required, and the reason and message are returned.
    /// </summary>
    internal bool RequestEdgeWalkCross(int playerId, out CommandRejectionReason rejectionReason, out string? rejectionMessage)
        => TryEdgeWalkCross(playerId, requireInputTowardEdge: false, out rejectionReason, out rejectionMessage);

    public bool TryEdgeWalkCross(int playerId, bool requireInputTowardEdge) => TryEdgeWalkCross(playerId, requireInputTowardEdge, out _, out _);
    internal bool TryEdgeWalkCross(int playerId, bool requireInputTowardEdge, out CommandRejectionReason rejectionReason, out string? rejectionMessage)
    {
        rejectionReason = CommandRejectionReason.None;
        rejectionMessage = null;
        var multi = _context.MultiArena;
        var player = _context.GetPlayerIfExists(playerId);
        if (multi == null || player == null || !player.IsAlive || !player.IsSpawned)
            return false;
        // The cooldown end is exclusive; for example, a crossing at tick 200 blocks further
        // crossings until tick 212.
        if (_edgeWalkCooldownExpiry.TryGetValue(playerId, out int cooldownUntil) &&
            _context.CurrentTick < cooldownUntil)
            return false;

        // Authored passages replace coincidental edge geometry as the public
        // crossing contract.
        var passage = WorldPassageCatalog.At(multi, player.ArenaIndex, player.X, player.Y, 7.5f);
        // With no authored passage within 7.5 units there is no crossing, and only this case sets
        // a message; the earlier early returns leave the reason None.
        if (passage == null)
        {
            rejectionReason = CommandRejectionReason.EdgeCrossNotAtEdge;
            rejectionMessage = "Travel denied: use the marked road exit or entrance.";
            return false;
        }
        // Example: input (0.2, 0.05) sums to 0.25, which is below 0.30, so the call returns false
        // without a reason.
        if (requireInputTowardEdge &&
            MathF.Abs(player.InputX) + MathF.Abs(player.InputY) < EdgeWalkInputDeadzone)
            return false;
        // The core path still applies its pad, passage and danger checks, so a passage hit here
        // does not guarantee travel; the cooldown starts only when the move commits.
        bool traveled = TryTeleportCore(playerId, passage.Destination, out rejectionReason);
        if (traveled)
            _edgeWalkCooldownExpiry[playerId] = _context.CurrentTick + EdgeWalkCooldownTicks;
        return traveled;
    }

    /// <summary>
    /// Checks edges in the order PosX, NegX, PosZ, NegZ and returns the first where the player is
    /// at or past the threshold and pushing outward beyond the deadzone on that axis.
    /// </summary>
    private static ArenaEdge? ResolveEdgeByInput(float localX, float localZ, float threshold,
                                                 float inputX, float inputY)
    {
        if (localX >= threshold && inputX > EdgeWalkInputDeadzone) return ArenaEdge.PosX;
        if (localX <= -threshold && inputX < -EdgeWalkInputDeadzone) return ArenaEdge.NegX;
        if (localZ >= threshold && inputY > EdgeWalkInputDeadzone) return ArenaEdge.PosZ;
        if (localZ <= -threshold && inputY < -EdgeWalkInputDeadzone) return ArenaEdge.NegZ;
        return null;
    }

    /// <summary>
    /// Picks the edge the local position passes by the largest positive margin among edges that
    /// have a neighbor; ties keep the earlier edge. Example: with threshold 10, local (12, -11)
    /// gives PosX 2 and NegZ 1, so PosX wins if it has a neighbor.
    /// </summary>
    private static ArenaEdge? ResolveNearestCrossableEdge(MultiArenaLayout multi, int arenaIndex,
                                                          float localX, float localZ, float threshold)
    {
        ArenaEdge? best = null;
        float bestPenetration = 0f;
        void Consider(ArenaEdge candidate, float penetration)
        {
            if (penetration <= 0f || penetration <= bestPenetration) return;
            if (!multi.TryGetEdgeNeighbor(arenaIndex, candidate, out _)) return;
            bestPenetration = penetration;
            best = candidate;
        }
        Consider(ArenaEdge.PosX, localX - threshold);
        Consider(ArenaEdge.NegX, -threshold - localX);
        Consider(ArenaEdge.PosZ, localZ - threshold);
        Consider(ArenaEdge.NegZ, -threshold - localZ);
        return best;
    }

    /// <summary>
    /// The terms below are the complete passive-crossing contract. A point
    /// inside one arena but outside its neighbor's footprint enters one of
    /// <see cref="EdgeWalkBand"/> world units from the exact shared boundary
    /// that authorizes travel. The destination is the sibling surface point at
    /// the same projected coordinate, then moved inward by the published player
    /// radius plus <see cref="EdgeWalkLandingInset"/>. This is an edge
    /// projection, not a wormhole: no source bounds state is retained.
    /// </summary>
    internal static float EdgeWalkBandForTesting => EdgeWalkBand;
    internal static float EdgeWalkLandingInsetForTesting => EdgeWalkLandingInset;
    /// <summary>
    /// Exposes the private projection and both constants to tests without changing behaviour.
    /// </summary>
    internal static bool TryResolveEdgeWalkDestinationForTesting(
        MultiArenaLayout multi, int arenaIndex, float worldX, float worldZ, float playerRadius,
        ArenaEdge edge, out int neighbor, out float destinationX, out float destinationZ)
        => TryResolveEdgeWalkDestination(multi, arenaIndex, worldX, worldZ, playerRadius,
                                    edge, out neighbor, out destinationX, out destinationZ);

    /// <summary>
    /// Returns false with zero coordinates when the layout is null or the edge has no neighbor.
    /// </summary>
    private static bool TryResolveEdgeWalkDestination(
        MultiArenaLayout multi, int arenaIndex, float worldX, float worldZ, float playerRadius,
        ArenaEdge edge, out int neighbor, out float destinationX, out float destinationZ)
    {
        neighbor = -1;
        destinationX = 0f;
        destinationZ = 0f;
        if (multi == null || !multi.TryGetEdgeNeighbor(arenaIndex, edge, out neighbor))
            return false;

        float sourceX = multi.ArenaCenters[arenaIndex].X;
        float sourceZ = multi.ArenaCenters[arenaIndex].Z;
        float sourceHalf = multi.ArenaSizes[arenaIndex] * 0.5f;
        float localX = worldX - sourceX;
        float localZ = worldZ - sourceZ;
        float neighborX = multi.ArenaCenters[neighbor].X;
        float neighborZ = multi.ArenaCenters[neighbor].Z;
        float neighborHalf = multi.ArenaSizes[neighbor] * 0.5f;
        // Landing depth clears the wall strip by the player radius plus the inset.
        float landingInset = playerRadius + EdgeWalkLandingInset;
        // Collinear arenas share a face span: projection is exact identity.
        float scale = neighborHalf / Math.Max(0.01f, sourceHalf);
        // The player lands on the neighbor's facing side, moved inward by the inset. Example:
        // source centre (0, 0) size 40, neighbor centre (40, 0) size 40, PosX, radius 0.5, worldZ
        // 5: inset 0.95 gives destination (20.95, 5).
        switch (edge)
        {
            case ArenaEdge.PosX:
                destinationX = neighborX - (neighborHalf - landingInset);
                destinationZ = neighborZ + localZ * scale;
                break;
            case ArenaEdge.NegX:
                destinationX = neighborX + (neighborHalf - landingInset);
                destinationZ = neighborZ + localZ * scale;
                break;
            case ArenaEdge.PosZ:
                destinationZ = neighborZ - (neighborHalf - landingInset);
                destinationX = neighborX + localX * scale;
                break;
            default:
                destinationZ = neighborZ + (neighborHalf - landingInset);
                destinationX = neighborX + localX * scale;
                break;
        }
        return true;
    }

    /// <summary>
    /// The layout's own nearest-pad result wins. Only when it finds none does the scan accept the
    /// closest pad within radius plus grace. Example: a pad of radius 3 accepts a player 4.4 units
    /// from its centre, since 4.4 ≤ 4.5.
    /// </summary>
    private TeleportPad? TryGetSourcePadWithGrace(MultiArenaLayout multi,
                                                  float worldX, float worldZ)
    {
        var pad = multi.GetNearestPad(worldX, worldZ);
        if (pad != null)
            return pad;

        TeleportPad? closest = null;
        float bestDistSq = float.MaxValue;
        foreach (var p in multi.TeleportPads)
        {
            float dx = worldX - p.Position.X;
            float dz = worldZ - p.Position.Z;
            float radiusWithGrace = p.Radius + TeleportPadGraceDistance;
            float distSq = dx * dx + dz * dz;
            if (distSq <= radiusWithGrace * radiusWithGrace && distSq < bestDistSq)
            {
                closest = p;
                bestDistSq = distSq;
            }
        }
        return closest;
    }

    /// <summary>
    /// Resolves the destination pad in the target arena: the passage of the
    /// target arena that leads back to <c>sourceArenaIndex</c> is the return
    /// portal the player lands on. If no such passage exists, falls back to the
    /// first pad in the target arena.
    /// </summary>
    private static TeleportPad? ResolveDestinationPad(MultiArenaLayout multi,
                                                      int sourceArenaIndex,
                                                      int targetArenaIndex)
    {
        // Walking through an authored archway resolves its own return portal,
        // never a sibling coordinate.
        var passage = WorldPassageCatalog.Find(targetArenaIndex, sourceArenaIndex);
        // A matching passage becomes a synthetic pad of radius 6 at the passage's position
        // relative to the target arena centre. Otherwise the first pad listed for the target arena
        // is used, so layout order decides the fallback.
        if (passage != null)
            return new TeleportPad(passage.Position(multi.ArenaCenters[targetArenaIndex]),
                                   targetArenaIndex, passage.Edge, 6f);

        foreach (var pad in multi.TeleportPads)
        {
            if (pad.ArenaIndex == targetArenaIndex)
                return pad;
        }

        return null;
    }

    /// <summary>
    /// The expiry is exclusive: a teleport at tick 100 protects ticks 100 through 149.
    /// </summary>
    public bool HasInvulnerability(int playerId)
    {
        if (!_invulnerabilityExpiry.TryGetValue(playerId, out int expiryTick))
            return false;
        return _context.CurrentTick < expiryTick;
    }

    /// <summary>
    /// Only agents in the arena the player left are touched; agent.State is copied, changed and
    /// assigned back so the cleared target is stored.
    /// </summary>
    private void ClearStaleTargets(int playerId, int sourceArenaIndex)
    {
        foreach (var agent in _context.GetAllAgents())
        {
            if (agent.State.TargetEntityId == playerId && agent.ArenaIndex == sourceArenaIndex)
            {
                var state = agent.State;
                state.TargetEntityId = 0;
                agent.State = state;
            }
        }
    }

    /// <summary>
    /// Uses the layout's nearest pad without the grace distance, so it can return null where the
    /// grace check used for teleporting would still find a pad.
    /// </summary>
    public TeleportPad? GetPlayerPad(int playerId)
    {
        var multi = _context.MultiArena;
        if (multi == null)
            return null;

        var player = _context.GetPlayerIfExists(playerId);
        if (player == null || !player.IsAlive)
            return null;

        return multi.GetNearestPad(player.X, player.Y);
    }

    /// <summary>
    /// Reports only the danger lock; bypass, gates and pads are not considered.
    /// </summary>
    public bool IsTeleportBlocked(int playerId)
    {
        return _dangerTracker.IsPlayerInDanger(playerId);
    }
}
