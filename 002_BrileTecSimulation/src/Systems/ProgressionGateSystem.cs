/*
 * Runs guarded progression gates: each catalog gate gets a captain and guard posts spawned around
 * a world anchor, and while a gate is sealed IsCrossingAllowed refuses the arena crossings that
 * gate lists. Update does the work each tick: it clears old corpses, then for each gate it
 * resolves the anchor, detects member deaths, reseals expired gates, respawns missing members and
 * tracks the war state, and on a fixed cadence it warns nearby players and heals idle posts.
 * Killing a captain opens its gate for a tuned duration. Group HP scaling is applied when a fight
 * starts and is undone once the posts settle. Tuning and the enabled and suppressed switches are
 * static, so every instance shares them.
 */
using System.Text.Json;
using BrileTec.Shared.AI;
using BrileTec.Shared.Events;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Physics;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.Spawning;
using BrileTec.Simulation.World;
using CombatCore.Status;
using Stride.Core.Mathematics;

namespace BrileTec.Simulation.Systems
{
    public sealed class ProgressionGateSystem
    {
        // Operational gameplay switch, overridden by gameplay tuning via ApplyTuning.
        private static bool s_enabled = true;
        /// <summary>
        /// Set through SetRuntimeSuppressed. It acts like disabling: Update resets every gate once,
        /// and IsCrossingAllowed allows every crossing.
        /// </summary>
        private static bool s_runtimeSuppressed;

        // Editable gameplay tuning: how long the capped true exit stays open,
        // and how close a player has to get before the guard warns them.
        private static float s_openDurationSeconds = 720f;
        private static float s_warningRadius = 14f;
        /// <summary>
        /// Passed as the minimum player distance to SpawnVisibilityProbe when TryRespawnMembers
        /// decides whether a normal respawn may happen.
        /// </summary>
        private static float s_respawnMinPlayerDistance = 30f;
        /// <summary>
        /// A living player in the guard arena within this radius of the anchor becomes the posts'
        /// target and counts as war presence.
        /// </summary>
        private static float s_engageRadius = 16f;
        /// <summary>
        /// Percent of the captain's max health regenerated per second on gates with blocked
        /// crossings; applied by RefreshCaptainRegen.
        /// </summary>
        private static float s_captainRegenPercentPerSecond = 0.8f;
        private static float s_crownRegenPercentPerSecond = 1f;
        /// <summary>
        /// Percent of max health healed per second while posts idle at their post. At 50 ticks per
        /// second, 20 becomes 10% per 25-tick maintenance run.
        /// </summary>
        private static float s_recoveryHealPercentPerSecond = 20f;
        /// <summary>
        /// Multipliers for max and current health, applied when a war starts with 2, 3, or 4 or
        /// more players within 40 units of the anchor.
        /// </summary>
        private static float s_groupHp2p = 1.4f;
        private static float s_groupHp3p = 1.85f;
        private static float s_groupHp4p = 2.25f;

        /// <summary>
        /// Warnings and maintenance run on ticks divisible by 25, which is every 0.5 s at 50 ticks
        /// per second. The heal amount is derived from this cadence.
        /// </summary>
        private const int WarningScanCadenceTicks = 25;
        private const int MaintenanceCadenceTicks = 25;
        /// <summary>
        /// A war stays active for 150 ticks (3 s at 50 tps) after the last presence. The same
        /// window decides whether player damage counts as recent.
        /// </summary>
        private const int WarLingerTicks = 150;
        /// <summary>
        /// Respawn attempts are spaced 250 ticks apart (5 s at 50 tps), so the reinforcement timers
        /// only advance in those steps.
        /// </summary>
        private const int RespawnCheckCadenceTicks = 250;
        /// <summary>
        /// Dead members are removed from the context 500 ticks (10 s at 50 tps) after they died.
        /// </summary>
        private const int CorpseLingerTicks = 500;

        /// <summary>
        /// A gate becomes Open only after a captain kill on a gate with blocked crossings. Gates
        /// without crossings stay Sealed.
        /// </summary>
        private enum GateState : byte
        {
            Sealed = 0,
            Open = 1
        }

        /// <summary>
        /// Mutable per-gate state paired with its catalog definition. An entity id of 0 means that
        /// role currently has no member.
        /// </summary>
        private sealed class GateRuntime
        {
            public GateRuntime(ProgressionGateDefinition definition)
            {
                Definition = definition;
                // One slot per defined guard, indexed like definition.Guards, so a respawn reuses
                // that guard's offset and archetype.
                GuardIdsBySlot = new int[definition.Guards.Length];
            }

            public ProgressionGateDefinition Definition { get; }

            public GateState State;
            /// <summary>
            /// Tick at which an open gate reseals; it only matters while State is Open.
            /// </summary>
            public int OpenUntilTick;
            public int CaptainEntityId;
            public readonly int[] GuardIdsBySlot;
            /// <summary>
            /// Earliest tick for the next respawn attempt. A value of 0 lets the first Update try
            /// at once.
            /// </summary>
            public int NextRespawnCheckTick;

            // World-anchor the guards are held at, resolved once from the definition.
            public Vector3 Anchor;
            public bool Initialized;

            // Escalating war state: present = attacking / linger = healing back.
            public bool WarActive;
            public bool GroupHpApplied;
            public readonly Dictionary<int, int> LastWarnTickByPlayer = new();
            /// <summary>
            /// Starts far in the past so the war is inactive at first. Using int.MinValue would
            /// overflow in tick - LastWarPresenceTick; half of it leaves headroom.
            /// </summary>
            public int LastWarPresenceTick = int.MinValue / 2;
            /// <summary>
            /// Tick when a forced-arrival wait began, or -1 when no wait is running.
            /// </summary>
            public int SpawnBlockedSinceTick = -1;
            /// <summary>
            /// Tick when the reinforcement notice was sent, or -1 when none is pending.
            /// </summary>
            public int ReinforcementNoticeTick = -1;
            /// <summary>
            /// Points whose warning radius triggers the sealed warning; EnsureInitialized fills
            /// them.
            /// </summary>
            public (int ArenaIndex, float X, float Z)[] WarningPoints = Array.Empty<(int, float, float)>();
        }

        private readonly SimulationContext _context;
        private readonly int _ticksPerSecond;
        /// <summary>
        /// Per-player gap between sealed warnings: 30 s, which is 1500 ticks at 50 tps.
        /// </summary>
        private readonly int _warningCooldownTicks;
        private readonly GateRuntime[] _gates;
        private WaveSystem? _waveSystem;
        private DamageSystem? _damageSystem;
        private StatusEffectSystem? _statusEffectSystem;
        /// <summary>
        /// Dead members waiting to be removed, stored with their death tick. IsGateMember still
        /// counts them.
        /// </summary>
        private readonly List<(int EntityId, int DiedAtTick)> _pendingCorpses = new();

        /// <summary>
        /// Remembers whether the previous Update was enabled, so disabling triggers Reset only
        /// once. It starts true, so a system disabled from the start still resets and logs once.
        /// </summary>
        private bool _wasEnabled = true;

        public ProgressionGateSystem(SimulationContext context, int ticksPerSecond = 50)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
            // Clamped to at least 1 so the per-second divisions in GetStates and the healing math
            // never divide by zero.
            _ticksPerSecond = Math.Max(1, ticksPerSecond);
            _warningCooldownTicks = 30 * _ticksPerSecond;

            // One runtime per catalog definition, kept in catalog order, which GetStates relies
            // on.
            var definitions = ProgressionGateCatalog.Gates;
            _gates = new GateRuntime[definitions.Length];
            for (var i = 0; i < definitions.Length; i++)
            {
                _gates[i] = new GateRuntime(definitions[i]);
            }
        }

        public ProgressionGateSystem(
            SimulationContext context,
            int ticksPerSecond,
            WaveSystem? waveSystem,
            DamageSystem? damageSystem,
            StatusEffectSystem? statusEffectSystem)
            : this(context, ticksPerSecond)
        {
            // Any of these may be null. Without the wave system there are no kill rewards,
            // messages or forced reinforcements. Without the damage system there is no recovery
            // healing. Without the status system there is no captain regen.
            _waveSystem = waveSystem;
            _damageSystem = damageSystem;
            _statusEffectSystem = statusEffectSystem;
        }

        /// <summary>
        /// These setters let dependent systems be wired after construction; each replaces any
        /// earlier reference.
        /// </summary>
        public void SetWaveSystem(WaveSystem waveSystem)
        {
            _waveSystem = waveSystem;
        }

        public void SetDamageSystem(DamageSystem damageSystem)
        {
            _damageSystem = damageSystem;
        }

        public void SetStatusEffectSystem(StatusEffectSystem statusEffectSystem)
        {
            _statusEffectSystem = statusEffectSystem;
        }

        // Applies gameplay tuning, clamped to sane ranges. A null definition
        // leaves the current values in place.
        public static void ApplyTuning(GameplayTuningDefinition t)
        {
            if (t is null)
            {
                return;
            }

            s_enabled = t.ProgressionGatesEnabled;
            // Each value is clamped to its range. For example, an open duration of 5 s becomes 10
            // s, and a warning radius of 100 becomes 60.
            s_openDurationSeconds = Math.Clamp(t.GateOpenDurationSeconds, 10f, 7200f);
            s_warningRadius = Math.Clamp(t.GateWarningRadius, 2f, 60f);
            s_respawnMinPlayerDistance = Math.Clamp(t.GateRespawnMinPlayerDistance, 5f, 120f);
            s_engageRadius = Math.Clamp(t.GateEngageRadius, 4f, 40f);
            s_captainRegenPercentPerSecond = Math.Clamp(t.GateCaptainRegenPercentPerSecond, 0f, 5f);
            s_crownRegenPercentPerSecond = Math.Clamp(t.GateCrownWardenRegenPercentPerSecond, 0f, 5f);
            s_recoveryHealPercentPerSecond = Math.Clamp(t.GateRecoveryHealPercentPerSecond, 0f, 100f);
            // Group multipliers have a floor of 1, so group scaling can never reduce health.
            s_groupHp2p = Math.Clamp(t.GateGroupHp2p, 1f, 4f);
            s_groupHp3p = Math.Clamp(t.GateGroupHp3p, 1f, 4f);
            s_groupHp4p = Math.Clamp(t.GateGroupHp4p, 1f, 4f);
        }

        // True if a player may step from sourceArena into destArena; false while
        // a sealed gate blocks that crossing.
        public bool IsCrossingAllowed(int sourceArena, int destArena)
        {
            // Disabled or suppressed gates never block a crossing, whatever their stored State.
            if (!s_enabled || s_runtimeSuppressed)
            {
                return true;
            }

            foreach (var gate in _gates)
            {
                if (gate.State != GateState.Sealed)
                {
                    continue;
                }

                // Only the exact ordered pair is blocked. The reverse direction passes unless it
                // is listed as well.
                foreach (var crossing in gate.Definition.BlockedCrossings)
                {
                    if (crossing.SourceArenaIndex == sourceArena && crossing.DestArenaIndex == destArena)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        // Ordered to match ProgressionGateCatalog.Gates.
        public ProgressionGateStateEntry[] GetStates(int currentTick)
        {
            var entries = new ProgressionGateStateEntry[_gates.Length];
            for (var i = 0; i < _gates.Length; i++)
            {
                var gate = _gates[i];
                var open = gate.State == GateState.Open;
                // Remaining time becomes whole seconds by integer division, capped at
                // ushort.MaxValue. For example, 1234 ticks left at 50 tps reports 24.
                var remainingTicks = open ? Math.Max(0, gate.OpenUntilTick - currentTick) : 0;
                entries[i] = new ProgressionGateStateEntry(
                    gate.Definition.GateId,
                    open,
                    (ushort)Math.Min(ushort.MaxValue, remainingTicks / _ticksPerSecond));
            }

            return entries;
        }

        public void Reset()
        {
            foreach (var gate in _gates)
            {
                // Living members are removed here. Dead ones are already in _pendingCorpses and
                // are removed below.
                RemoveMemberAgents(gate);
                gate.State = GateState.Sealed;
                gate.OpenUntilTick = 0;
                // Zeroed respawn timing lets the next enabled Update respawn every post at once.
                // Anchor, WarningPoints and Initialized are kept.
                gate.NextRespawnCheckTick = 0;
                gate.SpawnBlockedSinceTick = -1;
                gate.ReinforcementNoticeTick = -1;
                gate.LastWarnTickByPlayer.Clear();
                gate.WarActive = false;
                gate.GroupHpApplied = false;
                gate.LastWarPresenceTick = int.MinValue / 2;
            }

            foreach (var corpse in _pendingCorpses)
            {
                _context.RemoveAgent(corpse.EntityId);
            }

            _pendingCorpses.Clear();
        }

        public void Update(SimulationContext context)
        {
            // The context passed in supplies the layout and the tick. Every other lookup goes
            // through the constructor's context.
            if (context?.MultiArena == null)
            {
                return;
            }

            var currentTick = context.CurrentTick;

            if (!s_enabled || s_runtimeSuppressed)
            {
                // Reset runs only on the change from enabled to disabled. Later disabled ticks
                // return straight away.
                if (_wasEnabled)
                {
                    Reset();
                    SimLogger.Info(s_runtimeSuppressed ? "Progression gates suppressed for runtime review — all crossings open, guard posts removed" : "Progression gates disabled via gameplayTuning — all crossings open, guard posts removed");
                    _wasEnabled = false;
                }
                return;
            }

            _wasEnabled = true;
            RemoveExpiredCorpses(currentTick);

            foreach (var gate in _gates)
            {
                EnsureInitialized(gate, context.MultiArena);
                // Deaths are handled first, so a captain killed this tick opens the gate before
                // the reseal and respawn logic read State.
                DetectDeaths(gate, currentTick);

                // Resealing comes before the respawn check, so on the tick a gate reseals its
                // missing members can already be respawned.
                if (gate.State == GateState.Open && currentTick >= gate.OpenUntilTick)
                {
                    gate.State = GateState.Sealed;
                    SimLogger.Info($"Gate '{gate.Definition.Name}' resealed");
                }

                // Open gates never respawn. Gates without blocked crossings stay Sealed, so they
                // start respawning as soon as their captain dies.
                if (gate.State == GateState.Sealed)
                {
                    TryRespawnMembers(gate, currentTick);
                }

                UpdateWarState(gate, currentTick);

                // Both cadences use the absolute tick, so every gate warns and maintains on the
                // same ticks.
                if (currentTick % WarningScanCadenceTicks == 0)
                {
                    WarnNearbyPlayers(gate, currentTick);
                }

                if (currentTick % MaintenanceCadenceTicks == 0)
                {
                    MaintainAtEase(gate, currentTick);
                }
            }
        }

        private void EnsureInitialized(GateRuntime gate, MultiArenaLayout multi)
        {
            if (gate.Initialized)
            {
                return;
            }

            var definition = gate.Definition;
            // Resolved on the first Update only. Reset does not clear Initialized, so the anchor
            // is kept.
            gate.Anchor = definition.ResolveAnchor(multi);
            // A gate with no crossings warns around its own anchor in the guard arena.
            if (definition.BlockedCrossings.Length == 0)
            {
                gate.WarningPoints =
                [
                    (definition.GuardArenaIndex, gate.Anchor.X, gate.Anchor.Z)
                ];
            }
            else
            {
                var points = new (int ArenaIndex, float X, float Z)[definition.BlockedCrossings.Length];
                for (var index = 0; index < definition.BlockedCrossings.Length; index++)
                {
                    var crossing = definition.BlockedCrossings[index];
                    var source = multi.ArenaCenters[crossing.SourceArenaIndex];
                    var destination = multi.ArenaCenters[crossing.DestArenaIndex];
                    // Picks the source-arena edge that faces the destination by comparing arena
                    // centers, X before Z, with a 1-unit tolerance. For example, source (0,0) and
                    // destination (0,-100) gives NegZ; coinciding centers also end up at NegZ.
                    var edge = destination.X > source.X + 1f
                        ? ArenaEdge.PosX
                        : destination.X < source.X - 1f
                            ? ArenaEdge.NegX
                            : destination.Z > source.Z + 1f
                                ? ArenaEdge.PosZ
                                : ArenaEdge.NegZ;
                    var pad = MultiArenaLayout.ComputePadPosition(source, multi.ArenaSizes[crossing.SourceArenaIndex], edge);
                    // The warning point is that crossing's pad on the source arena, checked only
                    // against players in the source arena.
                    points[index] = (crossing.SourceArenaIndex, pad.X, pad.Z);
                }

                gate.WarningPoints = points;
            }

            gate.Initialized = true;
        }

        // Tracks whether the gate encounter is in a live fight (present) or
        // winding down (post-combat lingering before the heal-back phase).
        private void UpdateWarState(GateRuntime gate, int tick)
        {
            var definition = gate.Definition;
            // A gate counts as guarding while Sealed or, if it has no blocked crossings, while its
            // captain id is set. Otherwise WarActive is cleared and no targets are set.
            var sealed_ = definition.BlockedCrossings.Length > 0
                ? gate.State == GateState.Sealed
                : gate.CaptainEntityId != 0;
            if (!sealed_)
            {
                gate.WarActive = false;
                return;
            }

            var primaryTarget = 0;
            var bestDist = float.MaxValue;
            var engageRadiusSq = s_engageRadius * s_engageRadius;
            // The nearest living, spawned player in the guard arena within the engage radius
            // becomes the primary target. Player X and Y are measured against the anchor's X and
            // Z, using squared distances (16 units is compared as 256).
            foreach (var candidate in _context.GetAllPlayers())
            {
                if (candidate is null || !candidate.IsAlive || !candidate.IsSpawned)
                {
                    continue;
                }

                if (candidate.ArenaIndex != definition.GuardArenaIndex)
                {
                    continue;
                }

                var dx = candidate.X - gate.Anchor.X;
                var dz = candidate.Y - gate.Anchor.Z;
                var dist = dx * dx + dz * dz;
                if (dist > engageRadiusSq)
                {
                    continue;
                }

                if (dist < bestDist)
                {
                    bestDist = dist;
                    primaryTarget = candidate.PlayerId;
                }
            }

            // Presence is either a player in range or recent player damage on a post, so a player
            // hitting from outside the radius still keeps the war going.
            if (primaryTarget != 0 || AnyMemberRecentlyDamagedByPlayer(gate, tick))
            {
                gate.LastWarPresenceTick = tick;
            }

            // For example, a last presence at tick 1000 keeps the war active through tick 1150 and
            // ends it at 1151.
            var warActive = tick - gate.LastWarPresenceTick <= WarLingerTicks;
            // OnWarStarted runs only when a war begins. When a war ends, the flag is simply
            // cleared and scaled health stays until MaintainAtEase restores it.
            if (warActive && !gate.WarActive)
            {
                OnWarStarted(gate, tick);
            }
            else if (!warActive && gate.WarActive)
            {
                gate.WarActive = false;
            }

            // Targets are forced only when a player is in range. Presence from damage alone leaves
            // each post's own targeting unchanged.
            if (warActive && primaryTarget != 0)
            {
                ForEachLivingMember(gate, agent =>
                {
                    // State is read, changed and written back as a whole, so the new target and
                    // last known position take effect.
                    var state = agent.State;
                    state.TargetEntityId = primaryTarget;
                    if (_context.TryGetEntityPosition(primaryTarget, out var targetPos, agent.ArenaIndex))
                    {
                        state.LastKnownTargetPosition = targetPos;
                    }

                    agent.State = state;
                });
            }
        }

        // A player who hit and hurt any gate post within the window counts as
        // engaging, even if they stepped back out of engage range.
        private bool AnyMemberRecentlyDamagedByPlayer(GateRuntime gate, int tick)
        {
            var damaged = false;
            ForEachLivingMember(gate, agent =>
            {
                // The callback cannot stop ForEachLivingMember, so once one match is found the
                // remaining members are skipped here.
                if (damaged)
                {
                    return;
                }

                // A post at full health does not count, even if it was hit recently.
                if (agent.Vitals.Health >= agent.Vitals.MaxHealth)
                {
                    return;
                }

                // The last damage source must be an existing player id, so damage from non-players
                // neither starts nor extends a war.
                if (agent.LastDamageSourceId <= 0 || _context.GetPlayerIfExists(agent.LastDamageSourceId) is null)
                {
                    return;
                }

                // LastInteractionTick is taken as the time of the hit, using the same 150-tick
                // window as the war linger.
                if (tick - agent.LastInteractionTick <= WarLingerTicks)
                {
                    damaged = true;
                }
            });

            return damaged;
        }

        private void OnWarStarted(GateRuntime gate, int tick)
        {
            gate.WarActive = true;
            // Scaling happens once per stand-down cycle. A new war that starts before
            // RestoreBaseVitals runs keeps the earlier multiplier.
            if (gate.GroupHpApplied)
            {
                return;
            }

            var nearby = CountPlayersNear(gate, 40f);
            // For example, 0 or 1 players give 1, 2 give s_groupHp2p, 3 give s_groupHp3p, and 4 or
            // more give s_groupHp4p. A war started only by damage from afar can count 0 players.
            var multiplier = nearby <= 1 ? 1f : nearby == 2 ? s_groupHp2p : nearby == 3 ? s_groupHp3p : s_groupHp4p;
            // The flag is set before the multiplier check, so a solo war also blocks rescaling
            // until the posts stand down.
            gate.GroupHpApplied = true;
            if (multiplier <= 1f)
            {
                return;
            }

            ForEachLivingMember(gate, agent =>
            {
                var vitals = agent.Vitals;
                // Both values are scaled, so the health ratio stays the same: 300 of 500 at x1.85
                // becomes 555 of 925.
                agent.Vitals = new VitalsComponent(vitals.MaxHealth * multiplier, vitals.Health * multiplier);
            });

            SimLogger.Info($"Gate '{gate.Definition.Name}' at war with {nearby} players — post HP scaled x{multiplier:F2}");
        }

        private int CountPlayersNear(GateRuntime gate, float radius)
        {
            var count = 0;
            // Uses the same filters as the war target scan, but with an explicit radius instead of
            // the engage radius.
            var radiusSq = radius * radius;
            foreach (var candidate in _context.GetAllPlayers())
            {
                if (candidate is null || !candidate.IsAlive || !candidate.IsSpawned)
                {
                    continue;
                }

                if (candidate.ArenaIndex != gate.Definition.GuardArenaIndex)
                {
                    continue;
                }

                var dx = candidate.X - gate.Anchor.X;
                var dz = candidate.Y - gate.Anchor.Z;
                if (dx * dx + dz * dz <= radiusSq)
                {
                    count++;
                }
            }

            return count;
        }

        // Recovery phase: while no war is active, posts back at their guard
        // position heal toward max; once all are settled, group HP scaling is undone.
        private void MaintainAtEase(GateRuntime gate, int tick)
        {
            // Captain regen is refreshed even during a war, because it runs before the war check
            // returns.
            RefreshCaptainRegen(gate, tick);
            if (gate.WarActive || _damageSystem is null)
            {
                return;
            }

            // Fraction of max health healed per maintenance run. 20% per second times 25/50 s
            // gives 0.1, which is 10% per run at 50 tps.
            var healPerCadence = (s_recoveryHealPercentPerSecond / 100f) * (MaintenanceCadenceTicks / (float)_ticksPerSecond);
            var allSettled = true;
            ForEachLivingMember(gate, agent =>
            {
                var dx = agent.Position.X - agent.State.GuardPosition.X;
                var dz = agent.Position.Z - agent.State.GuardPosition.Z;
                var atPost = dx * dx + dz * dz <= 42.25f; // 6.5 units from post
                var noTarget = agent.State.TargetEntityId == 0;
                // A post that is away from its post or still has a target blocks standing down and
                // gets no healing.
                if (!atPost || !noTarget)
                {
                    allSettled = false;
                    return;
                }

                // The 0.5 tolerance treats near-full health as full. Healing is self-sourced and
                // queued through the damage system.
                if (agent.Vitals.Health < agent.Vitals.MaxHealth - 0.5f)
                {
                    allSettled = false;
                    _damageSystem.QueueHealing(agent.EntityId, agent.EntityId, agent.Vitals.MaxHealth * healPerCadence);
                }
            });

            // With no living members allSettled stays true, so the flag is cleared without
            // changing anyone.
            if (allSettled && gate.GroupHpApplied)
            {
                RestoreBaseVitals(gate);
            }
        }

        private void RestoreBaseVitals(GateRuntime gate)
        {
            ForEachLivingMember(gate, agent =>
            {
                // Members whose creature template cannot be found keep their scaled vitals.
                if (agent.CreatureTemplateId > 0 && _context.GameData.TryGetCreature(agent.CreatureTemplateId, out var creature) && creature is not null)
                {
                    var baseMax = MathF.Max(1f, creature.MaxHealth);
                    // Restores full base health, not the pre-war ratio. This only runs once every
                    // post is within 0.5 of its max.
                    agent.Vitals = new VitalsComponent(baseMax, baseMax);
                }
            });

            gate.GroupHpApplied = false;
            SimLogger.Info($"Gate '{gate.Definition.Name}' stood down — post restored to base vitals");
        }

        // The living captain keeps a slow regen effect, refreshed each cadence.
        private void RefreshCaptainRegen(GateRuntime gate, int tick)
        {
            if (_statusEffectSystem is null || gate.CaptainEntityId == 0)
            {
                return;
            }

            var captain = _context.GetAgentIfExists(gate.CaptainEntityId);
            if (captain is null || !captain.IsAlive)
            {
                return;
            }

            // Gates without blocked crossings use the crown warden rate.
            var ratePerSecond = gate.Definition.BlockedCrossings.Length == 0
                ? s_crownRegenPercentPerSecond
                : s_captainRegenPercentPerSecond;
            if (ratePerSecond <= 0f)
            {
                return;
            }

            // For example, 0.8% per second gives 0.004 per status tick, so a 1000-HP captain gains
            // 4 HP per tick.
            var fraction = (ratePerSecond / 100f) * 0.5f; // applied once per 0.5s status tick
            var amount = captain.Vitals.MaxHealth * fraction;
            // The effect lasts 30 s (1500 ticks at 50 tps) and is reapplied every 25 ticks, so it
            // does not lapse while the captain lives.
            _statusEffectSystem.ApplyEffect(
                captain.EntityId,
                captain.EntityId,
                StatusEffectType.GateRegen,
                30 * _ticksPerSecond,
                amount,
                tick);
        }

        /// <summary>
        /// Visits the living captain first, then living guards in slot order. Empty slots, missing
        /// agents and dead agents are skipped.
        /// </summary>
        private void ForEachLivingMember(GateRuntime gate, Action<AIAgentState> action)
        {
            if (gate.CaptainEntityId != 0)
            {
                var captain = _context.GetAgentIfExists(gate.CaptainEntityId);
                if (captain is not null && captain.IsAlive)
                {
                    action(captain);
                }
            }

            for (var index = 0; index < gate.GuardIdsBySlot.Length; index++)
            {
                var guardId = gate.GuardIdsBySlot[index];
                if (guardId == 0)
                {
                    continue;
                }

                var guard = _context.GetAgentIfExists(guardId);
                if (guard is not null && guard.IsAlive)
                {
                    action(guard);
                }
            }
        }

        /// <summary>
        /// True for any current captain or guard id, and also for dead members whose corpses have
        /// not yet been removed.
        /// </summary>
        internal bool IsGateMember(int entityId)
        {
            foreach (var gate in _gates)
            {
                if (gate.CaptainEntityId == entityId)
                {
                    return true;
                }

                for (var i = 0; i < gate.GuardIdsBySlot.Length; i++)
                {
                    if (gate.GuardIdsBySlot[i] == entityId)
                    {
                        return true;
                    }
                }
            }

            foreach (var corpse in _pendingCorpses)
            {
                if (corpse.EntityId == entityId)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// An id whose agent no longer exists is cleared without rewards. A dead agent grants
        /// rewards, is queued as a corpse, and frees its role for respawn.
        /// </summary>
        private void DetectDeaths(GateRuntime gate, int tick)
        {
            if (gate.CaptainEntityId != 0)
            {
                var captain = _context.GetAgentIfExists(gate.CaptainEntityId);
                if (captain is null)
                {
                    gate.CaptainEntityId = 0;
                }
                else if (!captain.IsAlive || captain.Vitals.IsDead)
                {
                    HandleCaptainKilled(gate, captain, tick);
                }
            }

            for (var index = 0; index < gate.GuardIdsBySlot.Length; index++)
            {
                var guardId = gate.GuardIdsBySlot[index];
                if (guardId == 0)
                {
                    continue;
                }

                var guard = _context.GetAgentIfExists(guardId);
                if (guard is null)
                {
                    gate.GuardIdsBySlot[index] = 0;
                }
                else if (!guard.IsAlive || guard.Vitals.IsDead)
                {
                    // Guards pay out as ordinary creatures to whoever dealt the last damage.
                    _waveSystem?.GrantCreatureKillRewards(guard.LastDamageSourceId, guard, isBoss: false, isElite: false, tick);
                    gate.GuardIdsBySlot[index] = 0;
                    _pendingCorpses.Add((guardId, tick));
                }
            }
        }

        private void HandleCaptainKilled(GateRuntime gate, AIAgentState captain, int tick)
        {
            var definition = gate.Definition;
            var killerId = captain.LastDamageSourceId;
            // Captains pay out as boss and elite kills.
            _waveSystem?.GrantCreatureKillRewards(killerId, captain, isBoss: true, isElite: true, tick);
            gate.CaptainEntityId = 0;
            _pendingCorpses.Add((captain.EntityId, tick));

            // Only gates with blocked crossings open. Gates without crossings still announce the
            // kill and respawn the captain later.
            if (definition.BlockedCrossings.Length != 0)
            {
                gate.State = GateState.Open;
                // For example, 720 s at 50 tps keeps the gate open for 36000 ticks.
                gate.OpenUntilTick = tick + (int)(s_openDurationSeconds * _ticksPerSecond);
            }

            _waveSystem?.SendGameMessage(new GameMessageEvent(
                GameMessageType.Gate,
                definition.OpenedMessage,
                DurationSeconds: 6f,
                Tick: tick,
                TargetPlayerId: 0));

            SimLogger.Info($"Gate '{definition.Name}' captain (creature {definition.Captain.CreatureId}) killed by {killerId}{(definition.BlockedCrossings.Length != 0 ? $" — open for {s_openDurationSeconds:F0}s" : string.Empty)}");
        }

        private void TryRespawnMembers(GateRuntime gate, int tick)
        {
            if (tick < gate.NextRespawnCheckTick)
            {
                return;
            }

            // Checks are throttled to every 250 ticks, whether or not anything spawns.
            gate.NextRespawnCheckTick = tick + RespawnCheckCadenceTicks;

            var needsCaptain = gate.CaptainEntityId == 0;
            var needsGuard = false;
            // The loop stops at the first empty guard slot.
            for (var index = 0; index < gate.GuardIdsBySlot.Length && !needsGuard; index++)
            {
                needsGuard = gate.GuardIdsBySlot[index] == 0;
            }

            if (!needsCaptain && !needsGuard)
            {
                return;
            }

            var definition = gate.Definition;
            // Normal respawns wait until SpawnVisibilityProbe reports the anchor as hidden at the
            // minimum player distance.
            var hiddenFromPlayers = SpawnVisibilityProbe.IsHiddenFromPlayers(_context, definition.GuardArenaIndex, gate.Anchor.X, gate.Anchor.Z, s_respawnMinPlayerDistance);
            var forceArrival = false;
            if (!hiddenFromPlayers)
            {
                // When the anchor is not hidden, only the gate with GateId 1 can force an
                // announced arrival, and only when its captain is missing and a wave system is
                // set.
                if (definition.GateId != 1 || !needsCaptain || _waveSystem is null)
                {
                    return;
                }

                // Any surviving post with a target restarts the wait.
                var engaged = false;
                ForEachLivingMember(gate, agent => engaged |= agent.State.TargetEntityId != 0);
                if (engaged)
                {
                    gate.SpawnBlockedSinceTick = -1;
                    gate.ReinforcementNoticeTick = -1;
                    return;
                }

                if (gate.SpawnBlockedSinceTick < 0)
                {
                    gate.SpawnBlockedSinceTick = tick;
                }

                // Timing at 50 tps with checks every 250 ticks: if the wait starts at tick T, the
                // notice goes out at T+3000 and the arrival happens at T+3500.
                if (tick - gate.SpawnBlockedSinceTick < 60 * _ticksPerSecond)
                {
                    return;
                }

                if (gate.ReinforcementNoticeTick < 0)
                {
                    gate.ReinforcementNoticeTick = tick;
                    _waveSystem.SendGameMessage(new GameMessageEvent(
                        GameMessageType.Warning,
                        "First Watch reinforcements approach in 10 seconds. Leave space around the south passage in Green Bastion.",
                        DurationSeconds: 10f,
                        Tick: tick,
                        TargetPlayerId: 0));
                    // Returning here ensures the arrival waits for a later check after the notice.
                    return;
                }

                if (tick - gate.ReinforcementNoticeTick < 10 * _ticksPerSecond)
                {
                    return;
                }

                forceArrival = true;
            }
            else
            {
                gate.SpawnBlockedSinceTick = -1;
                gate.ReinforcementNoticeTick = -1;
            }

            if (needsCaptain)
            {
                gate.CaptainEntityId = SpawnMember(definition, gate.Anchor, definition.Captain, guaranteedCarrier: true, announcedArrival: forceArrival);
            }

            // If the captain could not be placed, the timers are kept, so the next check retries
            // the arrival without sending a second notice.
            if (forceArrival && gate.CaptainEntityId == 0)
            {
                return;
            }

            if (forceArrival)
            {
                gate.SpawnBlockedSinceTick = -1;
                gate.ReinforcementNoticeTick = -1;
            }

            // Empty guard slots are filled even when only the captain was missing. A failed spawn
            // leaves 0, so the next check tries again.
            for (var index = 0; index < gate.GuardIdsBySlot.Length; index++)
            {
                if (gate.GuardIdsBySlot[index] == 0)
                {
                    gate.GuardIdsBySlot[index] = SpawnMember(definition, gate.Anchor, definition.Guards[index], guaranteedCarrier: false, announcedArrival: forceArrival);
                }
            }
        }

        /// <summary>
        /// Returns the new entity id, or 0 when the creature is unknown or no position is found;
        /// callers store that 0 as an empty role.
        /// </summary>
        private int SpawnMember(ProgressionGateDefinition def, Vector3 anchor, ProgressionGateMember member, bool guaranteedCarrier, bool announcedArrival = false)
        {
            if (!_context.GameData.TryGetCreature(member.CreatureId, out var creature) || creature is null)
            {
                SimLogger.Warn($"Gate '{def.Name}': creature {member.CreatureId} not found in GameData");
                return 0;
            }

            // Member offsets apply in the X-Z plane, with Y set to 0.
            var position = new Vector3(anchor.X + member.OffsetX, 0f, anchor.Z + member.OffsetZ);
            var grid = _context.GetGridForArena(def.GuardArenaIndex) ?? _context.NavigationGrid;
            if (announcedArrival)
            {
                var multiRadius = AgentArchetypes.ResolveCollisionRadius(member.ArchetypeId) * creature.CollisionRadiusFactor;
                var passable = false;
                // Tries up to 33 spots: the spot itself, then eight directions at 3, 6, 9 and 12
                // units out. The first clear spot is used.
                for (var ring = 0; ring <= 4 && !passable; ring++)
                {
                    for (var candidate = 0; candidate < (ring == 0 ? 1 : 8); candidate++)
                    {
                        float dx, dz;
                        // Candidates go around each ring starting at +X, through +Z and -X to -Z,
                        // with diagonals in between.
                        switch (candidate)
                        {
                            case 0: dx = ring; dz = 0; break;
                            case 1: dx = ring; dz = ring; break;
                            case 2: dx = 0; dz = ring; break;
                            case 3: dx = -ring; dz = ring; break;
                            case 4: dx = -ring; dz = 0; break;
                            case 5: dx = -ring; dz = -ring; break;
                            case 6: dx = 0; dz = -ring; break;
                            default: dx = ring; dz = -ring; break;
                        }

                        var candidatePosition = new Vector3(position.X + dx * 3f, 0f, position.Z + dz * 3f);
                        if (IsArrivalPositionClear(def.GuardArenaIndex, candidatePosition, multiRadius))
                        {
                            position = candidatePosition;
                            passable = true;
                            // This breaks the inner loop; the outer loop's condition then stops
                            // because passable is set.
                            break;
                        }
                    }
                }

                if (!passable)
                {
                    return 0;
                }
            }

            // Any position, forced or not, that is invalid on the grid is snapped to the nearest
            // valid cell within search radius 10. If there is no grid, this check is skipped.
            if (grid != null && !grid.IsValidSpawnPosition(position.X, position.Z))
            {
                var nearest = grid.FindNearestValidCell(position.X, position.Z, maxSearchRadius: 10);
                if (!nearest.HasValue)
                {
                    return 0;
                }

                position = new Vector3(nearest.Value.X, 0f, nearest.Value.Z);
            }

            var config = BuildGuardConfig(creature, _ticksPerSecond);
            // Rounded up to an int with a floor of 1; for example, 72.3 becomes 73.
            var maxHealth = (int)MathF.Ceiling(MathF.Max(1f, creature.MaxHealth));
            var agent = _context.CreateAgent((System.Numerics.Vector3)position, config, creature.Name, def.GuardArenaIndex, creature.Id, creature.Level, maxHealth);
            agent.ArchetypeId = member.ArchetypeId;
            agent.EquippedWeaponType = creature.WeaponType;
            agent.GoldPurseTier = WaveSystem.ResolveGoldPurseTierForSpawn(creature, guaranteedCarrier, agent.EntityId, def.GuardArenaIndex * 23);
            CreaturePersonalities.Stamp(agent, creature.Class, creature.Ai);
            agent.Radius = AgentArchetypes.ResolveCollisionRadius(member.ArchetypeId) * creature.CollisionRadiusFactor;
            // Falls back to 2.7 when the template sets no positive hit height.
            agent.Height = creature.HitHeightMeters > 0f ? creature.HitHeightMeters : 2.7f;
            agent.IsWorldAnchored = true;
            if (agent.Ability != SpecialAbilityId.None)
            {
                // Agents with a special ability wait the boss first-cast delay before their first
                // use.
                agent.AbilityCooldownEndTick = _context.CurrentTick + BossAbilityTuning.FirstCastDelayTicks;
            }

            var state = agent.State;
            // The final position, after any search or snapping, becomes the guard post that
            // MaintainAtEase checks.
            state.GuardPosition = agent.Position;
            agent.State = state;
            return agent.EntityId;
        }

        // A spot is clear when the grid around it is walkable and no player,
        // agent or NPC overlaps it.
        private bool IsArrivalPositionClear(int arenaIndex, Vector3 position, float radius)
        {
            float DistanceSquared(float x, float z)
            {
                return (x - position.X) * (x - position.X) + (z - position.Z) * (z - position.Z);
            }

            // Without any grid no spot counts as clear, so forced arrivals fail.
            var grid = _context.GetGridForArena(arenaIndex) ?? _context.NavigationGrid;
            if (grid is null)
            {
                return false;
            }

            // Checks nine points: the center and eight offsets at one radius along the axes and
            // diagonals.
            for (var dx = -1; dx <= 1; dx++)
            {
                for (var dz = -1; dz <= 1; dz++)
                {
                    if (!grid.IsValidSpawnPosition(position.X + dx * radius, position.Z + dz * radius))
                    {
                        return false;
                    }
                }
            }

            // Players need 2 extra units of clearance, agents 0.5, and NPCs 1 plus their
            // interaction radius. Players are measured by their X and Y.
            foreach (var candidate in _context.GetAllPlayers())
            {
                if (candidate.IsSpawned
                    && candidate.ArenaIndex == arenaIndex
                    && DistanceSquared(candidate.X, candidate.Y) < MathF.Pow(radius + candidate.Radius + 2f, 2f))
                {
                    return false;
                }
            }

            foreach (var agent in _context.GetAllAgents())
            {
                if (agent.IsAlive
                    && agent.ArenaIndex == arenaIndex
                    && DistanceSquared(agent.X, agent.Z) < MathF.Pow(radius + agent.Radius + 0.5f, 2f))
                {
                    return false;
                }
            }

            foreach (var npc in _context.GetAllNpcs())
            {
                if (npc.ArenaIndex == arenaIndex
                    && DistanceSquared(npc.X, npc.Z) < MathF.Pow(radius + npc.InteractionRadius + 1f, 2f))
                {
                    return false;
                }
            }

            return true;
        }

        // Creature-template aggro/defence stats on guard posture.
        internal static AIAgentComponent BuildGuardConfig(CreatureDefinition creature, int ticksPerSecond)
        {
            // A missing AI definition falls back to a default one.
            var ai = creature.Ai ?? new CreatureAiDefinition();
            return new AIAgentComponent
            {
                BehaviorType = AIBehaviorType.Creature,
                AggroRange = MathF.Max(0f, ai.AlertRange),
                VisionRange = MathF.Max(0f, ai.VisionRange),
                VisionAngleDegrees = MathF.Max(0f, ai.VisionAngleDegrees),
                AlertRange = MathF.Max(0f, ai.AlertRange),
                SearchDurationTicks = Math.Max(1, (int)MathF.Round(MathF.Max(0.1f, ai.SearchDurationSeconds) * ticksPerSecond)),
                FleeHealthRatio = Math.Clamp(ai.FleeHealthRatio, 0f, 0.95f),
                LeashRange = MathF.Max(0f, ai.LeashRange),
                Goal = ai.Goal,
                AttackRange = MathF.Max(0.25f, creature.AttackRange),
                MoveSpeed = creature.MoveSpeed * 2f,
                AttackCooldownTicks = Math.Max(1, (int)MathF.Round((float)ticksPerSecond / 2)),
                AttackDamage = MathF.Max(0f, creature.AttackDamage),
                WeaponTemplateId = NeutralSpawnSystem.ResolveWeaponTemplate(creature.WeaponType),
                TeamId = 4,
                IsActive = true
            };
        }

        private void WarnNearbyPlayers(GateRuntime gate, int tick)
        {
            // Gates with crossings warn only while Sealed. Gates without them warn while their
            // captain id is set.
            if (gate.Definition.BlockedCrossings.Length != 0)
            {
                if (gate.State != GateState.Sealed)
                {
                    return;
                }
            }
            else
            {
                if (gate.CaptainEntityId == 0)
                {
                    return;
                }
            }

            var warningRadiusSq = s_warningRadius * s_warningRadius;
            foreach (var candidate in _context.GetAllPlayers())
            {
                if (candidate is null || !candidate.IsSpawned || !candidate.IsAlive)
                {
                    continue;
                }

                var nearGate = false;
                foreach (var point in gate.WarningPoints)
                {
                    if (candidate.ArenaIndex != point.ArenaIndex)
                    {
                        continue;
                    }

                    var dx = candidate.X - point.X;
                    var dz = candidate.Y - point.Z;
                    if (dx * dx + dz * dz <= warningRadiusSq)
                    {
                        nearGate = true;
                        break;
                    }
                }

                if (!nearGate)
                {
                    continue;
                }

                // Each player is warned at most once per 30-second cooldown per gate, even when
                // they are near several warning points.
                if (gate.LastWarnTickByPlayer.TryGetValue(candidate.PlayerId, out var lastWarnTick) && tick - lastWarnTick < _warningCooldownTicks)
                {
                    continue;
                }

                gate.LastWarnTickByPlayer[candidate.PlayerId] = tick;
                _waveSystem?.SendGameMessage(new GameMessageEvent(
                    GameMessageType.Warning,
                    gate.Definition.SealedWarning,
                    DurationSeconds: 5f,
                    Tick: tick,
                    TargetPlayerId: 0));
            }
        }

        private void RemoveExpiredCorpses(int tick)
        {
            // Iterates backward so RemoveAt does not shift entries that have not been visited yet.
            for (var index = _pendingCorpses.Count - 1; index >= 0; index--)
            {
                if (tick - _pendingCorpses[index].DiedAtTick >= CorpseLingerTicks)
                {
                    _context.RemoveAgent(_pendingCorpses[index].EntityId);
                    _pendingCorpses.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// Used by Reset. Clearing the ids makes later lookups treat these roles as empty.
        /// </summary>
        private void RemoveMemberAgents(GateRuntime gate)
        {
            if (gate.CaptainEntityId != 0)
            {
                _context.RemoveAgent(gate.CaptainEntityId);
                gate.CaptainEntityId = 0;
            }

            for (var index = 0; index < gate.GuardIdsBySlot.Length; index++)
            {
                if (gate.GuardIdsBySlot[index] != 0)
                {
                    _context.RemoveAgent(gate.GuardIdsBySlot[index]);
                    gate.GuardIdsBySlot[index] = 0;
                }
            }
        }

        // Test accessors.
        internal int GetCaptainEntityIdForTest(byte gateId)
        {
            // Returns data for the first gate with a matching GateId. An unknown id gives 0, false
            // or an empty array in these accessors.
            foreach (var gate in _gates)
            {
                if (gate.Definition.GateId == gateId)
                {
                    return gate.CaptainEntityId;
                }
            }

            return 0;
        }

        internal bool IsGateOpenForTest(byte gateId)
        {
            foreach (var gate in _gates)
            {
                if (gate.Definition.GateId == gateId)
                {
                    return gate.State == GateState.Open;
                }
            }

            return false;
        }

        internal bool IsWarActiveForTest(byte gateId)
        {
            foreach (var gate in _gates)
            {
                if (gate.Definition.GateId == gateId)
                {
                    return gate.WarActive;
                }
            }

            return false;
        }

        internal int[] GetGuardEntityIdsForTest(byte gateId)
        {
            foreach (var gate in _gates)
            {
                if (gate.Definition.GateId == gateId)
                {
                    // Returns a copy, so callers cannot change the live slot array.
                    return (int[])gate.GuardIdsBySlot.Clone();
                }
            }

            return Array.Empty<int>();
        }

        internal static void SetEnabledForTest(bool enabled)
        {
            // Changes the shared static switch for every instance; a later ApplyTuning overwrites
            // it.
            s_enabled = enabled;
        }

        public static void SetRuntimeSuppressed(bool suppressed)
        {
            // Static and shared. Each instance sees the change on its next Update, then either
            // resets once or resumes and respawns its posts.
            s_runtimeSuppressed = suppressed;
        }
    }
}
