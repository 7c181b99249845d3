/*
 * Moves players between arenas of a multi-arena layout through four entry points: terminal travel
 * (TryTeleport/TryTravel), walking across a road-linked arena edge (TryEdgeWalkCross and the
 * per-tick ProcessEdgeWalkCrossings scan), an operator/staff click-to-travel (TravelNearAgent),
 * and the pure precondition check EvaluateTravel. Each path picks a landing point, checks through
 * the context's arena grid that the point resolves to the target arena and is valid spawn ground,
 * then funnels into CommitTeleport. CommitTeleport moves the player, resets attack state, drops AI
 * targets left behind in the source arena, starts an invulnerability window and invalidates
 * spatial grids. Per-player tick expiries for invulnerability and edge-walk cooldown live in two
 * dictionaries keyed by player id. Sealed gates, danger and admission are layered as optional
 * collaborators, and godmode skips most checks while reporting each bypass through BypassNotifier.
 */
using System;
using System.Collections.Generic;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.Systems;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Movement
{
    /// <summary>
    /// Holds per-player invulnerability and edge-walk cooldown expiries plus a cached table of road
    /// crossings. All positions use world X and Z, with Z stored in PlayerState.Y.
    /// </summary>
    public class TeleportSystem
    {
        /// <summary>
        /// Source of the current tick, players, agents, the multi-arena layout and arena grid
        /// resolution.
        /// </summary>
        private readonly SimulationContext _context;
        /// <summary>
        /// Decides the combat travel lock; the constructor builds one from the context when none is
        /// supplied, so it is never null.
        /// </summary>
        private readonly PlayerDangerTracker _dangerTracker;
        /// <summary>
        /// Optional; when null no sealed-gate check runs on edge crossings or in the reachable
        /// mask.
        /// </summary>
        private readonly ProgressionGateSystem _gateSystem;
        /// <summary>
        /// Layout instance the cached _roadCrossings were built for; starts null, so the first
        /// ProcessEdgeWalkCrossings call with a layout always rebuilds the cache.
        /// </summary>
        private MultiArenaLayout _roadCrossingLayout;

        /// <summary>
        /// Teleport at tick 100 gives expiry 150, so HasInvulnerability is true for ticks 100
        /// through 149.
        /// </summary>
        private const int InvulnerabilityTicks = 50;
        /// <summary>
        /// Distance inside the arena half-size where edge crossing becomes possible: arena size 100
        /// gives half 50 and a threshold of 40 from the centre.
        /// </summary>
        private const float EdgeWalkBand = 10f;
        /// <summary>
        /// Minimum input component toward the edge (or along a road tangent) before an input-gated
        /// crossing fires; it filters stick drift.
        /// </summary>
        private const float EdgeWalkInputDeadzone = 0.30f;
        /// <summary>
        /// Extra gap added to the player radius so the landing point sits inside the neighbor's
        /// edge rather than on it.
        /// </summary>
        private const float EdgeWalkLandingInset = 0.45f;
        /// <summary>
        /// Ticks after a successful edge crossing before the same player may cross again, which
        /// keeps a player standing on the far edge from bouncing straight back.
        /// </summary>
        private const int EdgeWalkCooldownTicks = 12;
        /// <summary>
        /// Radius of the innermost landing ring around a waystone or private-scene arrival point.
        /// </summary>
        private const float TravelLandingRadius = 4f;
        /// <summary>
        /// Slots per landing ring; slot 8 starts the second ring.
        /// </summary>
        private const int TravelLandingSlotsPerRing = 8;

        /// <summary>
        /// Travel Agent Arrival — operator/staff-only targeted affordance. Moves the player to
        /// clear ground around a clicked point in the given arena. The landing spot is re-checked
        /// so it must resolve to that same arena; private scenes are never a destination.
        /// </summary>
        public string TravelNearAgent(int playerId, int arena, float x, float z)
        {
            // Only the host operator or staff may use this.
            PlayerState player = _context.GetPlayerIfExists(playerId);
            // Dead, unspawned or missing players are refused along with anyone who is neither host
            // operator nor at least Moderator by staff role.
            if (player == null || !player.IsAlive || !player.IsSpawned
                || (!player.IsHostOperator
                    && player.StaffRole < (byte)BrileTec.Shared.Identity.StaffRole.Moderator))
            {
                // Callers receive string keys rather than booleans, so each outcome stays
                // distinguishable.
                return "agentTravel.denied";
            }

            // Non-finite clicks and private scenes are refused.
            if (!float.IsFinite(x) || !float.IsFinite(z)
                || SpecialRegionCatalog.TryGet(arena, out _))
            {
                // Any arena registered in SpecialRegionCatalog counts as a private scene and is
                // refused even for staff.
                return "agentTravel.privateScene";
            }

            // Scan expanding rings around the click and take the first clear spot rather
            // than bouncing the click. Resolution stays inside the click's arena — ground
            // found past that arena's edge belongs to its own grid and is skipped.
            for (int ring = 1; ring <= 3; ring++)
            {
                // Full circle; dividing by 12 below places samples every 30 degrees, starting due
                // +X at angle 0.
                float step = MathF.PI * 2f;
                // Ring radii are 2, 4 and 6 units, so at most 36 points are tested, and the
                // clicked point itself is never one of them.
                for (int i = 0; i < 12; i++)
                {
                    // Example: i = 3 gives angle pi/2, so on ring 2 the sample is (x, z + 4).
                    float angle = i * step / 12f;
                    float cx = x + MathF.Cos(angle) * ring * 2f;
                    float cz = z + MathF.Sin(angle) * ring * 2f;
                    // The sample must resolve to the requested arena and be valid spawn ground;
                    // ground belonging to an adjacent arena's grid is skipped even if walkable.
                    if (_context.TryResolveArenaGrid(cx, cz, out int landingArena, out var grid)
                        && landingArena == arena
                        && grid != null
                        && grid.IsValidSpawnPosition(cx, cz))
                    {
                        // Source arena is the player's current one, which may differ from the
                        // target or equal it; motion and input are reset like terminal travel.
                        CommitTeleport(playerId, player, cx, cz, player.ArenaIndex, arena);
                        return "agentTravel.arrived";
                    }
                }
            }

            // None of the 36 samples was clear ground in the requested arena.
            return "agentTravel.blocked";
        }
        
        /// <summary>
        /// Optional; every use goes through ?. so a null notifier just skips the bypass notice
        /// while the bypass still happens.
        /// </summary>
        public GodModeBypassNotifier BypassNotifier { get; set; }

        /// <summary>
        /// Reused buffer filled by ReadPlayers each ProcessEdgeWalkCrossings call.
        /// </summary>
        private readonly List<PlayerState> _roadWalkPlayers = new List<PlayerState>();
        /// <summary>
        /// Cached resolved geometry of every passage WorldRoutePassage could place in the current
        /// layout: anchor point, unit-direction tangent and lane half-width.
        /// </summary>
        private readonly List<(WorldPassage Passage, System.Numerics.Vector2 Anchor, System.Numerics.Vector2 Tangent, float HalfWidth)> _roadCrossings =
            new List<(WorldPassage, System.Numerics.Vector2, System.Numerics.Vector2, float)>();
        /// <summary>
        /// Routes revision the cache was built against; a change in GameDataCatalog's
        /// ArenaRoutesRevision forces a rebuild.
        /// </summary>
        private long _roadCrossingRevision = -1;

        /// <summary>
        /// Player id to the first tick at which teleport invulnerability no longer applies.
        /// </summary>
        private readonly Dictionary<int, int> _invulnerabilityExpiry = new Dictionary<int, int>();
        /// <summary>
        /// Player id to the first tick at which another edge crossing is allowed.
        /// </summary>
        private readonly Dictionary<int, int> _edgeWalkCooldownExpiry = new Dictionary<int, int>();

        public TeleportSystem(SimulationContext context, PlayerDangerTracker dangerTracker = null, ProgressionGateSystem gateSystem = null)
        {
            // The context is required; every method reads ticks, players or layout through it.
            _context = context ?? throw new ArgumentNullException(nameof(context));
            // A tracker built here from the same context keeps the danger checks valid when no
            // tracker is injected.
            _dangerTracker = dangerTracker ?? new PlayerDangerTracker(_context);
            // Null is allowed and means crossings are never gate-blocked.
            _gateSystem = gateSystem;
        }

        /// <summary>
        /// Attempts to teleport a player to a new arena.
        /// Returns true if successful, false if teleport was blocked or failed.
        /// </summary>
        public bool TryTeleport(int playerId, int targetArenaIndex)
        {
            // Discards the rejection reason; failures are still logged by TryTravel when an
            // exception occurs.
            return TryTeleport(playerId, targetArenaIndex, out _);
        }

        /// <summary>
        /// Attempts a terminal-gated transfer and preserves the exact rejection reason for
        /// command-layer response routing and diagnostics.
        /// </summary>
        internal bool TryTeleport(int playerId, int targetArenaIndex, out CommandRejectionReason rejectionReason)
        {
            // Landing slot 0 means the first slot of the innermost ring, angle 0 at
            // TravelLandingRadius from the arrival point.
            return TryTravel(playerId, targetArenaIndex, TravelOrigin.Terminal, 0, out rejectionReason);
        }

        /// <summary>
        /// Shared commit for every travel path; callers must have validated the destination already
        /// because nothing here checks ground or arena.
        /// </summary>
        private void CommitTeleport(int playerId, PlayerState player, float destinationX, float destinationZ,
            int sourceArenaIndex, int targetArenaIndex, bool resetMotionAndInput = true)
        {
            // World Z is stored in PlayerState.Y.
            player.X = destinationX;
            player.Y = destinationZ;
            // Edge walks pass false so velocity and held input carry over and the player keeps
            // running on the far side; other paths stop the player dead.
            if (resetMotionAndInput)
            {
                player.VelocityX = 0;
                player.VelocityY = 0;
                player.InputX = 0;
                player.InputY = 0;
                player.KnockbackVelX = 0;
                player.KnockbackVelY = 0;
                // Setting the end to the current tick ends any knockback immediately.
                player.KnockbackEndTick = _context.CurrentTick;
                player.ResetJump();
            }

            // Marks the player as having input this tick.
            player.LastInputTick = _context.CurrentTick;
            player.ArenaIndex = targetArenaIndex;
            
            // Edits a local copy and writes it back below, so any in-progress swing, locked
            // target, sub-strikes or ranged draw is cancelled rather than resolving in the new
            // arena.
            var attackPhase = player.AttackPhase;
            attackPhase.CurrentPhase = AttackPhase.Steady;
            attackPhase.PhaseStartTick = _context.CurrentTick;
            attackPhase.AttackDirection = System.Numerics.Vector3.Zero;
            attackPhase.LockedTargetId = 0;
            attackPhase.CapturedSpec = default;
            attackPhase.SubStrikesRemaining = 0;
            attackPhase.NextSubStrikeTick = 0;
            attackPhase.SubStrikeAreaScale = 0f;
            attackPhase.ActiveModifier = AttackModifierId.None;
            attackPhase.RangedShot = false;
            attackPhase.DrawMoveTicks = 0;
            attackPhase.SuppressMeleeStrike = false;
            player.AttackPhase = attackPhase;

            // Clear stale AI state toward this player in the source arena
            ClearStaleTargets(playerId, sourceArenaIndex);

            // Grant invulnerability window
            _invulnerabilityExpiry[playerId] = _context.CurrentTick + InvulnerabilityTicks;

            // Arena index change rebuilds spatial grids — invalidate immediately.
            _context.InvalidateDynamicSpatialGrids();
            
            // Log shows position with one decimal; Y here is the world Z.
            SimLogger.Info($"Player {playerId} teleported from arena {sourceArenaIndex} to arena {targetArenaIndex} at ({player.X:F1}, {player.Y:F1})");
        }

        /// <summary>
        /// Per-tick auto-crossing for players running along a road into a gate: the cheap road-lane
        /// test runs first, then the full TryEdgeWalkCross with the input-toward-edge requirement
        /// does the actual gating.
        /// </summary>
        public void ProcessEdgeWalkCrossings()
        {
            var multi = _context.MultiArena;
            if (multi == null)
            {
                // Without a multi-arena layout there are no edges or passages to cross.
                return;
            }

            long revision = Shared.GameData.GameDataCatalog.Shared.ArenaRoutesRevision;
            // Rebuild when the layout object is replaced or route data changes; passages that fail
            // to resolve in this layout are left out of the cache.
            if (!ReferenceEquals(_roadCrossingLayout, multi) || revision != _roadCrossingRevision)
            {
                _roadCrossings.Clear();
                foreach (var passage in WorldPassageCatalog.All)
                {
                    if (WorldRoutePassage.TryResolve(passage, multi, out var anchor, out var tangent, out var halfWidth))
                    {
                        _roadCrossings.Add((passage, anchor, tangent, halfWidth));
                    }
                }
                _roadCrossingLayout = multi;
                _roadCrossingRevision = revision;
            }

            // Fills the reused buffer with current players.
            _context.ReadPlayers(_roadWalkPlayers);
            // Sorting by player id makes crossings happen in the same order every tick regardless
            // of ReadPlayers order, keeping runs reproducible.
            _roadWalkPlayers.Sort(static (left, right) => left.PlayerId.CompareTo(right.PlayerId));
            foreach (var player in _roadWalkPlayers)
            {
                foreach (var (passage, anchor, tangent, halfWidth) in _roadCrossings)
                {
                    // Only passages leaving the player's current arena are considered.
                    if (player.ArenaIndex != passage.Source)
                    {
                        continue;
                    }

                    // Along is distance along the road tangent from the anchor; cross is
                    // perpendicular distance, the 2D cross product magnitude, valid as a distance
                    // for a unit tangent.
                    var relative = new System.Numerics.Vector2(player.X, player.Y) - anchor;
                    float along = System.Numerics.Vector2.Dot(relative, tangent);
                    float cross = MathF.Abs(relative.X * tangent.Y - relative.Y * tangent.X);
                    // Accepts a strip from 4 units plus radius before the anchor to 1 unit past
                    // it, and within 70% of the lane half-width: with radius 0.5 and half-width 3,
                    // along must lie in [-4.5, 1] and cross at most 2.1.
                    if (along < -4f - player.Radius || along > 1f || cross > halfWidth * 0.7f)
                    {
                        continue;
                    }

                    var input = new System.Numerics.Vector2(player.InputX, player.InputY);
                    // Input must push along the road direction by more than the deadzone; a player
                    // standing still in the lane is not moved.
                    if (System.Numerics.Vector2.Dot(input, tangent) <= EdgeWalkInputDeadzone)
                    {
                        continue;
                    }

                    // The crossing may still be refused by edge, cooldown, danger, gate or
                    // admission checks inside.
                    TryEdgeWalkCross(player.PlayerId, requireInputTowardEdge: true);
                    // Stops after the first matching lane whether or not the crossing succeeded,
                    // so one player gets at most one attempt per tick.
                    break;
                }
            }
        }

        /// <summary>
        /// Optional admission check layered under this system's own sealed-gate and
        /// <see cref="SpecialRegionCatalog"/> checks: `(player, targetArena) → admitted`.
        /// Null = no extra check.
        /// </summary>
        public Func<PlayerState, int, bool> PassageAdmission { get; set; }

        /// <summary>
        /// Edge crossing that requires the player's input to push toward the edge.
        /// </summary>
        public bool TryEdgeWalkCross(int playerId) => TryEdgeWalkCross(playerId, requireInputTowardEdge: true);

        /// <summary>
        /// Explicit crossing request: the nearest crossable edge is chosen by position alone, input
        /// direction is ignored.
        /// </summary>
        public bool RequestEdgeWalkCross(int playerId)
            => TryEdgeWalkCross(playerId, requireInputTowardEdge: false, out _, out _);

        internal bool RequestEdgeWalkCross(int playerId, out CommandRejectionReason rejectionReason, out string rejectionMessage)
            => TryEdgeWalkCross(playerId, requireInputTowardEdge: false, out rejectionReason, out rejectionMessage);

        /// <summary>
        /// Walk-to-edge: when player is within <see cref="EdgeWalkBand"/> of their arena edge and
        /// that edge links to a neighbor, transfer to the neighbor at the far side.
        /// Server-authoritative edge threshold; optional "must push outward" input gate for auto-run.
        /// </summary>
        public bool TryEdgeWalkCross(int playerId, bool requireInputTowardEdge)
            => TryEdgeWalkCross(playerId, requireInputTowardEdge, out _, out _);

        /// <summary>
        /// Ordered checks: alive and spawned, cooldown, arena range, edge choice, linked neighbor,
        /// road-lane position, danger, sealed gate, admission, landing point, landing arena and
        /// ground; the first failure sets the reason and message. Godmode skips the road-lane,
        /// danger, gate and admission checks.
        /// </summary>
        internal bool TryEdgeWalkCross(int playerId, bool requireInputTowardEdge, out CommandRejectionReason rejectionReason, out string rejectionMessage)
        {
            rejectionReason = CommandRejectionReason.None;
            rejectionMessage = null;
            var multi = _context.MultiArena;
            var player = _context.GetPlayerIfExists(playerId);
            if (multi == null || player == null || !player.IsAlive || !player.IsSpawned)
            {
                return false;
            }

            // A missing entry means no cooldown.
            if (_edgeWalkCooldownExpiry.TryGetValue(playerId, out int cooldownUntil)
                && _context.CurrentTick < cooldownUntil)
            {
                return false;
            }

            int sourceArena = player.ArenaIndex;
            // Only arena indices 0 to 9 are handled; others cannot edge-walk.
            if (sourceArena < 0 || sourceArena >= 10)
            {
                return false;
            }

            // Position relative to the arena centre, so the edge tests are symmetric around zero.
            float localX = player.X - multi.ArenaCenters[sourceArena].X;
            float localZ = player.Y - multi.ArenaCenters[sourceArena].Z;
            float arenaHalf = multi.ArenaSizes[sourceArena] * 0.5f;
            float threshold = arenaHalf - EdgeWalkBand;

            // Input mode only fires on an edge being pushed toward; request mode picks the deepest
            // edge that has a road-linked neighbor.
            ArenaEdge? edgeOpt = requireInputTowardEdge
                ? ResolveEdgeByInput(localX, localZ, threshold, player.InputX, player.InputY)
                : ResolveNearestCrossableEdge(multi, sourceArena, localX, localZ, threshold);

            if (!edgeOpt.HasValue)
            {
                rejectionReason = CommandRejectionReason.EdgeCrossNotAtEdge;
                rejectionMessage = "Travel denied: walk to a road gate or the edge of a connected area.";
                return false;
            }

            // Request mode already filtered for a linked neighbor, so this mostly rejects
            // input-mode edges with nothing beyond.
            if (!WorldPassageCatalog.TryGetRoadLinkedNeighbor(multi, sourceArena, edgeOpt.Value, out int neighbor))
            {
                rejectionReason = CommandRejectionReason.EdgeCrossNotAtEdge;
                rejectionMessage = "Travel denied: nothing lies beyond this edge.";
                return false; // edge with no passable neighbor — a perimeter wall
            }

            // Crossing the perimeter means arriving at a mapped road crossing.
            // Anywhere else is a wall.
            bool godmodeOverride = GodModeBypass.IsActive(player);
            // The player must also be inside a lane of a passage between the two arenas, within
            // half-width plus radius; any other stretch of a linked edge acts as a wall.
            if (!godmodeOverride
                && !IsOnRoadCrossing(multi, sourceArena, neighbor, player.X, player.Y, player.Radius))
            {
                rejectionReason = CommandRejectionReason.EdgeCrossNotAtEdge;
                rejectionMessage = "Travel denied: cross where the road passes through the gate.";
                return false;
            }

            // In danger and not godmode is a refusal; godmode continues with a notice.
            if (_dangerTracker.IsPlayerInDanger(playerId))
            {
                // Godmode passes the combat travel lock, with a bypass notice.
                if (!godmodeOverride)
                {
                    rejectionReason = CommandRejectionReason.TeleportBlockedByEnemies;
                    rejectionMessage = "Travel denied: enemies are targeting or attacking you.";
                    return false;
                }
                BypassNotifier?.NotifyBypass(player, "combat travel lock");
            }

            // Skipped entirely when no gate system was injected.
            if (_gateSystem != null && !_gateSystem.IsCrossingAllowed(sourceArena, neighbor))
            {
                if (!godmodeOverride)
                {
                    rejectionReason = CommandRejectionReason.TeleportBlockedBySealedGate;
                    rejectionMessage = "Travel denied: a sealed gate bars the way. Slay its captain to open the crossing.";
                    return false;
                }
                BypassNotifier?.NotifyBypass(player, "sealed gate");
            }

            // Same shared rule as the walk: perimeter passages are admission-checked too.
            if (!godmodeOverride && PassageAdmission != null
                && !PassageAdmission(player, neighbor))
            {
                rejectionReason = CommandRejectionReason.TeleportBlockedBySealedGate;
                rejectionMessage = "Travel denied: the way ahead is barred.";
                return false;
            }

            // Mirrors the position onto the neighbor's opposite side; targetArena comes from the
            // layout's edge neighbor.
            if (!TryResolveEdgeWalkDestination(multi, sourceArena, player.X, player.Y, player.Radius,
                    edgeOpt.Value, out int targetArena, out float dstX, out float dstZ))
            {
                rejectionReason = CommandRejectionReason.TeleportDestinationBlocked;
                rejectionMessage = "Travel denied: the far side is blocked.";
                return false;
            }

            // The computed point must resolve through the context's grids to that same arena with
            // a grid present.
            if (!_context.TryResolveArenaGrid(dstX, dstZ, out int resolvedArena, out var grid)
                || grid == null || resolvedArena != targetArena)
            {
                rejectionReason = CommandRejectionReason.TeleportDestinationInvalid;
                rejectionMessage = "Travel denied: destination is unavailable.";
                return false;
            }
            if (!grid.IsValidSpawnPosition(dstX, dstZ))
            {
                // Searches for the nearest valid cell using 30 as FindNearestValidCell's limit,
                // then clamps it into the playable area.
                var spawnAlt = grid.FindNearestValidCell(dstX, dstZ, 30);
                if (!spawnAlt.HasValue)
                {
                    rejectionReason = CommandRejectionReason.TeleportDestinationBlocked;
                    rejectionMessage = "Travel denied: no clear ground on the far side.";
                    return false;
                }
                dstX = spawnAlt.Value.X;
                dstZ = spawnAlt.Value.Z;
                (dstX, dstZ) = multi.ClampToPlayableArea(dstX, dstZ, targetArena);
            }

            // Keeps velocity and input so an auto-run continues across the boundary.
            CommitTeleport(playerId, player, dstX, dstZ, sourceArena, targetArena, resetMotionAndInput: false);
            // Set only on success, so refused attempts can be retried on the next tick.
            _edgeWalkCooldownExpiry[playerId] = _context.CurrentTick + EdgeWalkCooldownTicks;
            return true;
        }

        /// <summary>
        /// Membership test for an arena's road crossing toward a neighbor: true when the
        /// position lies within any resolvable lane's half-width (plus radius).
        /// </summary>
        public static bool IsOnRoadCrossing(MultiArenaLayout multi, int arena, int neighbor,
            float worldX, float worldZ, float radius)
        {
            // Tests every lane between the two arenas; lanes that do not resolve in this layout
            // are skipped.
            foreach (var passage in WorldPassageCatalog.Lanes(arena, neighbor))
            {
                if (!WorldRoutePassage.TryResolve(passage, multi,
                        out var anchor, out var tangent, out var halfWidth))
                {
                    continue;
                }
                var playerRelative = new System.Numerics.Vector2(worldX, worldZ) - anchor;
                // Only perpendicular distance is tested, not distance along the lane, so any point
                // in the infinite strip through the lane counts.
                float across = MathF.Abs(playerRelative.X * tangent.Y - playerRelative.Y * tangent.X);
                // Example: half-width 2 and radius 0.5 accept points up to 2.5 units across.
                if (across <= halfWidth + radius)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks edges in the order +X, -X, +Z, -Z and returns the first where the player is past
        /// the threshold and pushing outward beyond the deadzone; at a corner pushing both ways,
        /// the X edge wins.
        /// </summary>
        private static ArenaEdge? ResolveEdgeByInput(float localX, float localZ, float threshold, float inputX, float inputY)
        {
            bool atPosEdge = localX >= threshold;
            bool atNegEdge = localX <= -threshold;
            bool atPosZEdge = localZ >= threshold;
            bool atNegZEdge = localZ <= -threshold;

            // InputY drives the Z axis, matching the Y-for-Z convention of PlayerState.
            if (atPosEdge && inputX > EdgeWalkInputDeadzone) return ArenaEdge.PosX;
            if (atNegEdge && inputX < -EdgeWalkInputDeadzone) return ArenaEdge.NegX;
            if (atPosZEdge && inputY > EdgeWalkInputDeadzone) return ArenaEdge.PosZ;
            if (atNegZEdge && inputY < -EdgeWalkInputDeadzone) return ArenaEdge.NegZ;
            return null;
        }

        /// <summary>
        /// Penetration is how far past the threshold the player stands on each side; the largest
        /// positive penetration among edges with a road-linked neighbor wins.
        /// </summary>
        private static ArenaEdge? ResolveNearestCrossableEdge(
            MultiArenaLayout multi, int arenaIndex, float localX, float localZ, float threshold)
        {
            ArenaEdge? best = null;
            float bestPenetration = 0f;

            void Consider(ArenaEdge candidate, float penetration)
            {
                // Strictly greater is required, so on equal depth the edge considered first (order
                // +X, -X, +Z, -Z) is kept.
                if (penetration <= 0f || penetration <= bestPenetration)
                {
                    return;
                }

                if (!WorldPassageCatalog.TryGetRoadLinkedNeighbor(multi, arenaIndex, candidate, out _))
                {
                    return;
                }

                bestPenetration = penetration;
                best = candidate;
            }

            // Example: threshold 40 and localX 43 gives penetration 3 for +X; localZ -41 gives 1
            // for -Z, so +X wins if linked.
            Consider(ArenaEdge.PosX, localX - threshold);
            Consider(ArenaEdge.NegX, -threshold - localX);
            Consider(ArenaEdge.PosZ, localZ - threshold);
            Consider(ArenaEdge.NegZ, -threshold - localZ);
            return best;
        }

        /// <summary>
        /// Test hooks exposing the band and inset constants.
        /// </summary>
        internal static float EdgeWalkBandForTesting => EdgeWalkBand;
        internal static float EdgeWalkLandingInsetForTesting => EdgeWalkLandingInset;

        /// <summary>
        /// Test entry point forwarding to the private landing calculation unchanged.
        /// </summary>
        internal static bool TryResolveEdgeWalkDestinationForTesting(
            MultiArenaLayout multi,
            int arenaIndex,
            float worldX,
            float worldZ,
            float playerRadius,
            ArenaEdge edge,
            out int neighbor,
            out float destinationX,
            out float destinationZ)
        {
            return TryResolveEdgeWalkDestination(
                multi,
                arenaIndex,
                worldX,
                worldZ,
                playerRadius,
                edge,
                out neighbor,
                out destinationX,
                out destinationZ);
        }

        /// <summary>
        /// Computes the landing point in the neighbor across an edge: pinned just inside the
        /// opposite side, with the along-edge coordinate scaled by the ratio of arena half-sizes.
        /// </summary>
        private static bool TryResolveEdgeWalkDestination(
            MultiArenaLayout multi,
            int arenaIndex,
            float worldX,
            float worldZ,
            float playerRadius,
            ArenaEdge edge,
            out int neighbor,
            out float destinationX,
            out float destinationZ)
        {
            // Outputs are set before any return so failure leaves -1 and the origin.
            neighbor = -1;
            destinationX = 0;
            destinationZ = 0;
            // Uses the layout's raw edge neighbor, not the road-link filter applied by the
            // callers.
            if (multi == null || !multi.TryGetEdgeNeighbor(arenaIndex, edge, out neighbor))
            {
                return false;
            }

            float srcCenterX = multi.ArenaCenters[arenaIndex].X;
            float srcCenterZ = multi.ArenaCenters[arenaIndex].Z;
            float half = multi.ArenaSizes[arenaIndex] * 0.5f;
            float localX = worldX - srcCenterX;
            float localZ = worldZ - srcCenterZ;

            float dstCenterX = multi.ArenaCenters[neighbor].X;
            float dstCenterZ = multi.ArenaCenters[neighbor].Z;
            float dstHalf = multi.ArenaSizes[neighbor] * 0.5f;

            // Radius 0.5 gives an inset of 0.95 from the far edge.
            float landingInset = playerRadius + EdgeWalkLandingInset;
            // Keeps the relative offset when arena sizes differ; the 0.01 floor avoids dividing by
            // zero for a zero-size source.
            float scale = dstHalf / Math.Max(0.01f, half);

            switch (edge)
            {
                // Leaving by +X enters the neighbor's -X side. Example: dstHalf 60, inset 0.95
                // gives dstCenterX - 59.05; source half 50 gives scale 1.2, so localZ 10 lands at
                // dstCenterZ + 12.
                case ArenaEdge.PosX:
                    destinationX = dstCenterX - (dstHalf - landingInset);
                    destinationZ = dstCenterZ + localZ * scale;
                    break;
                case ArenaEdge.NegX:
                    destinationX = dstCenterX + (dstHalf - landingInset);
                    destinationZ = dstCenterZ + localZ * scale;
                    break;
                case ArenaEdge.PosZ:
                    destinationZ = dstCenterZ - (dstHalf - landingInset);
                    destinationX = dstCenterX + localX * scale;
                    break;
                // NegZ, and any other edge value, lands on the neighbor's +Z side.
                default:
                    destinationZ = dstCenterZ + (dstHalf - landingInset);
                    destinationX = dstCenterX + localX * scale;
                    break;
            }

            return true;
        }

        /// <summary>
        /// Checks if a player has invulnerability from recent teleport.
        /// </summary>
        public bool HasInvulnerability(int playerId)
        {
            // No entry, or a tick at or past expiry, means no invulnerability.
            if (_invulnerabilityExpiry.TryGetValue(playerId, out int expiryTick))
            {
                return _context.CurrentTick < expiryTick;
            }
            return false;
        }

        /// <summary>
        /// Agents elsewhere keep their target; only source-arena agents aimed at this player are
        /// reset, which stops them chasing a player now in another arena.
        /// </summary>
        private void ClearStaleTargets(int playerId, int sourceArenaIndex)
        {
            var agents = _context.GetAllAgents();
            foreach (var agent in agents)
            {
                if (agent.State.TargetEntityId == playerId && agent.ArenaIndex == sourceArenaIndex)
                {
                    // State is edited as a copy and assigned back.
                    var state = agent.State;
                    state.TargetEntityId = 0;
                    agent.State = state;
                }
            }
        }

        /// <summary>
        /// Gets the teleport pad that the player is currently on, if any.
        /// </summary>
        public TeleportPad? GetPlayerPad(int playerId)
        {
            var multi = _context.MultiArena;
            if (multi == null) return null;

            var player = _context.GetPlayerIfExists(playerId);
            if (player == null || !player.IsAlive) return null;

            // Returns whatever pad the layout reports as nearest to the player's position; dead or
            // absent players get null.
            return multi.GetNearestPad(player.X, player.Y);
        }

        /// <summary>
        /// Checks if teleportation is currently blocked for a player (e.g., in combat).
        /// </summary>
        public bool IsTeleportBlocked(int playerId)
        {
            // Reflects only the danger tracker; gates, terminals and godmode are not considered
            // here.
            return _dangerTracker.IsPlayerInDanger(playerId);
        }

        /// <summary>
        /// A null PassageAdmission admits everyone.
        /// </summary>
        private bool Admits(PlayerState player, int arena)
            => PassageAdmission == null || PassageAdmission(player, arena);

        /// <summary>
        /// Membership over the shared travel-reach rule (<see cref="TravelReachRule"/>),
        /// seeded at the player's arena: a crossing counts when its gate allows it and the
        /// player is admitted to the far side.
        /// </summary>
        public int GetReachableMask(PlayerState player)
        {
            if (player == null)
            {
                throw new ArgumentNullException(nameof(player));
            }
            // Seeded at the player's arena; a crossing needs gate permission when a gate system
            // exists plus admission to the destination, and special regions need admission only.
            return TravelReachRule.Reachable(
                player.ArenaIndex,
                (from, to) => (_gateSystem == null || _gateSystem.IsCrossingAllowed(from, to))
                    && Admits(player, to),
                region => Admits(player, region));
        }

        internal bool IsAdmitted(PlayerState player, int arena)
            => Admits(player, arena);

        /// <summary>
        /// Reachable mask that ignores the sealed-gate check while still honoring
        /// per-player admission.
        /// </summary>
        internal int GetReachableMaskIgnoringSeals(PlayerState player)
            => TravelReachRule.Reachable(
                player.ArenaIndex, (_, to) => Admits(player, to), region => Admits(player, region));

        /// <summary>
        /// Maps the internal rejection set onto the wire-stable
        /// <see cref="Shared.Travel.TravelDenyReason"/>. Reasons without their own entry
        /// fall through to <c>NotReachable</c>.
        /// </summary>
        internal static Shared.Travel.TravelDenyReason ToDenyReason(CommandRejectionReason reason)
        {
            // Maps to the wire enum; EdgeCrossNotAtEdge, destination and availability reasons all
            // take the default branch.
            switch (reason)
            {
                case CommandRejectionReason.None:
                    return Shared.Travel.TravelDenyReason.None;
                case CommandRejectionReason.TeleportNotOnPad:
                    return Shared.Travel.TravelDenyReason.NotAtTerminal;
                case CommandRejectionReason.TeleportAlreadyInTargetArena:
                    return Shared.Travel.TravelDenyReason.AlreadyHere;
                case CommandRejectionReason.TeleportBlockedBySealedGate:
                    return Shared.Travel.TravelDenyReason.Sealed;
                case CommandRejectionReason.TravelAdmissionDenied:
                    return Shared.Travel.TravelDenyReason.Admission;
                case CommandRejectionReason.TeleportBlockedByEnemies:
                    return Shared.Travel.TravelDenyReason.InDanger;
                default:
                    return Shared.Travel.TravelDenyReason.Unavailable;
            }
        }

        /// <summary>
        /// Pure travel evaluation: every precondition of the terminal-gated
        /// transfer, in order, WITHOUT committing. Callers that already hold a
        /// reachable mask for the present gate state may pass it in.
        /// </summary>
        internal CommandRejectionReason EvaluateTravel(PlayerState player, int targetArena, TravelOrigin origin)
            => EvaluateTravel(player, targetArena, origin, reachableMask: null);

        /// <summary>
        /// Passing a precomputed mask skips recomputing reachability for callers checking many
        /// targets against one gate state.
        /// </summary>
        internal CommandRejectionReason EvaluateTravel(PlayerState player, int targetArena, TravelOrigin origin,
            int? reachableMask)
        {
            var multi = _context.MultiArena;
            if (multi == null)
            {
                return CommandRejectionReason.TeleportMultiArenaUnavailable;
            }

            if (!player.IsAlive || !player.IsSpawned)
            {
                return CommandRejectionReason.TeleportPlayerUnavailable;
            }

            // Only arena indices 0 to 9 are valid targets.
            if (targetArena < 0 || targetArena >= 10)
            {
                return CommandRejectionReason.TeleportInvalidTargetArena;
            }

            bool godmode = GodModeBypass.IsActive(player);
            // Only terminal-origin travel needs the player near a travel terminal in their own
            // arena; godmode skips this.
            if (origin == TravelOrigin.Terminal && !godmode && !IsAtTerminal(multi, player))
            {
                return CommandRejectionReason.TeleportNotOnPad;
            }

            // Checked even under godmode: travelling to the current arena is always refused.
            if (player.ArenaIndex == targetArena)
            {
                return CommandRejectionReason.TeleportAlreadyInTargetArena;
            }

            if (!godmode && _dangerTracker.IsPlayerInDanger(player.PlayerId))
            {
                return CommandRejectionReason.TeleportBlockedByEnemies;
            }

            // A supplied mask is trusted as is; otherwise it is built from live gate and admission
            // state.
            if (!godmode && !TravelReachRule.Contains(reachableMask ?? GetReachableMask(player), targetArena))
            {
                // An unreachable target the player is not admitted to is an admission
                // denial; otherwise a sealed gate stands in the way.
                return Admits(player, targetArena)
                    ? CommandRejectionReason.TeleportBlockedBySealedGate
                    : CommandRejectionReason.TravelAdmissionDenied;
            }

            return CommandRejectionReason.None;
        }

        /// <summary>
        /// Single travel implementation: evaluates the preconditions for this call's origin,
        /// notifies godmode bypasses, resolves the landing point and spawn validity, and
        /// commits through <see cref="CommitTeleport"/>. Any failure is logged and reported
        /// as an invalid destination.
        /// </summary>
        internal bool TryTravel(int playerId, int targetArena, TravelOrigin origin, int landingSlot,
            out CommandRejectionReason rejectionReason)
        {
            // Any exception in the core path is logged with its message only and reported as
            // TeleportDestinationInvalid, so callers never see it thrown.
            try
            {
                return TryTravelCore(playerId, targetArena, origin, landingSlot, out rejectionReason);
            }
            catch (Exception ex)
            {
                SimLogger.Error($"Travel failed for player {playerId} to arena {targetArena}: {ex.Message}");
                rejectionReason = CommandRejectionReason.TeleportDestinationInvalid;
                return false;
            }
        }

        /// <summary>
        /// Re-reads layout and player, runs EvaluateTravel, notifies godmode bypasses, resolves the
        /// arrival point and ground, then commits.
        /// </summary>
        private bool TryTravelCore(int playerId, int targetArena, TravelOrigin origin, int landingSlot,
            out CommandRejectionReason rejectionReason)
        {
            var multi = _context.MultiArena;
            if (multi == null)
            {
                rejectionReason = CommandRejectionReason.TeleportMultiArenaUnavailable;
                return false;
            }

            var player = _context.GetPlayerIfExists(playerId);
            if (player == null)
            {
                rejectionReason = CommandRejectionReason.TeleportPlayerUnavailable;
                return false;
            }

            // Sets the reason for the out parameter and doubles as the gate for the rest of the
            // method.
            rejectionReason = EvaluateTravel(player, targetArena, origin);
            if (rejectionReason != CommandRejectionReason.None)
            {
                return false;
            }

            // EvaluateTravel let godmode through silently; each skipped rule is re-tested here
            // only to send its notice.
            if (GodModeBypass.IsActive(player))
            {
                if (origin == TravelOrigin.Terminal && !IsAtTerminal(multi, player))
                {
                    BypassNotifier?.NotifyBypass(player, "travel terminal requirement");
                }
                if (!TravelReachRule.Contains(GetReachableMask(player), targetArena))
                {
                    BypassNotifier?.NotifyBypass(player, "sealed gate");
                }
                if (_dangerTracker.IsPlayerInDanger(playerId))
                {
                    BypassNotifier?.NotifyBypass(player, "combat travel lock");
                }
            }

            // No waystone or private-scene arrival for the target means refusal, never a spawn at
            // the arena centre.
            if (!TryResolveTravelArrival(multi, targetArena, landingSlot, out float dstX, out float dstZ))
            {
                rejectionReason = CommandRejectionReason.TeleportDestinationMissing;
                return false;
            }

            // Validate spawn position can find ground.
            if (!_context.TryResolveArenaGrid(dstX, dstZ, out int targetResolved, out var grid) || grid == null
                || targetResolved != targetArena)
            {
                rejectionReason = CommandRejectionReason.TeleportDestinationInvalid;
                return false;
            }
            if (!grid.IsValidSpawnPosition(dstX, dstZ))
            {
                // Blocked arrival points fall back to the nearest valid cell, clamped into the
                // playable area.
                var spawnAlt = grid.FindNearestValidCell(dstX, dstZ, 30);
                if (!spawnAlt.HasValue)
                {
                    rejectionReason = CommandRejectionReason.TeleportDestinationBlocked;
                    return false;
                }

                (dstX, dstZ) = multi.ClampToPlayableArea(spawnAlt.Value.X, spawnAlt.Value.Z, targetArena);
            }

            // Source is read before the commit changes ArenaIndex.
            CommitTeleport(playerId, player, dstX, dstZ, player.ArenaIndex, targetArena);
            rejectionReason = CommandRejectionReason.None;
            return true;
        }

        private static bool IsAtTerminal(MultiArenaLayout multi, PlayerState player)
        {
            // A terminal within 1.5 units counts only if it belongs to the arena the player is in,
            // so a terminal of an adjacent arena found across a boundary does not qualify.
            var terminal = TravelTerminalCatalog.At(multi, player.X, player.Y, 1.5f);
            return terminal != null && terminal.Arena == player.ArenaIndex;
        }

        /// <summary>
        /// The server-owned arrival point for a travel target, shared by every travel origin.
        /// A special region lands at its own <c>ArrivalLocal</c>; any other arena lands around
        /// its waystone. No destination point means no travel, never a silent spawn at the
        /// arena origin. Landing slots spread arrivals over rings around that point.
        /// </summary>
        public static bool TryResolveTravelArrival(MultiArenaLayout multi, int targetArena, int landingSlot,
            out float worldX, out float worldZ)
        {
            // Outputs are zeroed before any return so failure never leaves stale values.
            worldX = 0f;
            worldZ = 0f;
            if (multi == null || targetArena < 0 || targetArena >= 10)
            {
                return false;
            }

            Stride.Core.Mathematics.Vector2 localArrival;
            if (BrileTec.Simulation.World.SpecialRegionCatalog.TryGet(targetArena, out var privateScene))
            {
                localArrival = privateScene.ArrivalLocal;
            }
            else
            {
                var terminal = BrileTec.Simulation.World.TravelTerminalCatalog.WaystoneOf(targetArena);
                if (terminal != null)
                {
                    localArrival = new Stride.Core.Mathematics.Vector2(terminal.LocalX, terminal.LocalZ);
                }
                else
                {
                    return false;
                }
            }

            // Negative slots are treated as slot 0.
            int normalizedSlot = Math.Max(0, landingSlot);
            int ring = normalizedSlot / TravelLandingSlotsPerRing;
            // Each ring of 8 is rotated by half a slot step, so rings do not line up. Example:
            // slot 10 gives ring 1, index 2, angle 2*(pi/4) + pi/8 = 5pi/8, radius 5.6.
            float angle = normalizedSlot % TravelLandingSlotsPerRing
                * (MathF.PI * 2f / TravelLandingSlotsPerRing) + ring * MathF.PI / TravelLandingSlotsPerRing;
            // Slot 0 lands 4 units from the arrival point along +X; each further ring adds 1.6
            // units.
            float radius = TravelLandingRadius + ring * 1.6f;
            var center = multi.ArenaCenters[targetArena];
            // The arrival point is local to the arena, so the arena centre is added; the local
            // Vector2's Y is world Z.
            worldX = center.X + localArrival.X + MathF.Cos(angle) * radius;
            worldZ = center.Z + localArrival.Y + MathF.Sin(angle) * radius;
            return true;
        }
    }
}
