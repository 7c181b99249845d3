/*
 * Runs roaming pack creatures each tick. Update holds still while a skill is pending and advances
 * the state timer. It then continues an active attack phase or honors a control override.
 * Otherwise it dispatches by RoamerMood to the aggressive, fleeing, curious or wander logic.
 * Aggressive creatures either swing in melee or, when they carry a bow and standoff is enabled,
 * hold a firing band through CreatureRangedAttack and RangedPositioning. Attacks start in
 * BeginAttackPhase and advance in ProcessAttackPhase. That method applies damage when the Strike
 * phase ends, trying an arrow first, and sets the bow rest cooldown on return to Steady. Wander
 * waypoints and cooldowns are per-agent dictionaries on the instance, cleared by ClearAgentData.
 * The personal-space tuning is static and shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using BrileTec.Shared.AI;
using BrileTec.Shared.Events;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.World;
using CombatCore.Attacks;
using CombatCore.Determinism;

namespace BrileTec.Simulation.AI.Behaviors
{
    /// <summary>
    /// Shared behavior for roaming monster packs. Packs have no guard posts:
    /// they wander, watch, flee or attack depending on mood.
    /// </summary>
    public sealed class FreeRoamerBehavior : IAIBehavior
    {
        /// <summary>
        /// Drops the agent's wander entries; ids that are not present are simply ignored by
        /// Dictionary.Remove.
        /// </summary>
        public void ClearAgentData(int agentId)
        {
            _wanderTargets.Remove(agentId);
            _wanderCooldowns.Remove(agentId);
        }

        /// <summary>
        /// Static distance a curious roamer keeps from the nearest hostile, shared by all
        /// instances.
        /// </summary>
        private static float s_curiousStandoff = 12f;
        internal static void ApplyPersonalSpaceTuning(
            float curiousStandoff, float playerKeepDistance)
        {
            // Clamps both inputs; for example, 50 becomes 40. A keep distance of 0 makes the
            // repulsion limit 0, so no player can trigger repulsion.
            s_curiousStandoff = Math.Clamp(curiousStandoff, 2f, 40f);
            s_playerKeepDistance = Math.Clamp(playerKeepDistance, 0f, 40f);
        }
        private static float s_playerKeepDistance = 10f;

        /// <summary>
        /// Current wander waypoint for each agent id.
        /// </summary>
        private readonly Dictionary<int, Vector3> _wanderTargets = new Dictionary<int, Vector3>();
        /// <summary>
        /// Ticks left before each agent picks a new waypoint.
        /// </summary>
        private readonly Dictionary<int, int> _wanderCooldowns = new Dictionary<int, int>();
        // Re-pick a waypoint at least this often so the pack keeps milling rather than
        // freezing after reaching one.
        private const int WanderInterval = 150; // ~3 s
        /// <summary>
        /// Waypoints land 2 to 11 units from the anchor (a base of 2 plus up to this radius).
        /// </summary>
        private const float WanderRadius = 9f;

        public void Update(AIAgentState agent, AIBehaviorContext context, int currentTick)
        {
            // A skill is winding up: hold still until it resolves.
            if (agent.EnemySkills?.Pending != null) { context.ClearMovement(agent); return; }
            AIStateComponent state = agent.State;
            // The state timer only advances on ticks where no skill is pending.
            state.StateTimer++;
            agent.State = state;

            // Runs before the phase check so a windup on a target that has died can be dropped
            // first.
            context.TryAbandonWindupOnDeadTarget(agent, currentTick);
            // Any non-Steady phase owns the tick until the attack finishes.
            if (agent.AttackPhase.CurrentPhase != AttackPhase.Steady)
            {
                ProcessAttackPhase(agent, context, currentTick);
                return;
            }

            ControlDirective control = context.ApplyControlOverride(
                agent, currentTick, supportsAttack: true, out int controlledTargetId);
            if (control == ControlDirective.Handled)
            {
                return;
            }

            // Pursuit orders replace the AI target with the controlled id and run the aggressive
            // logic whatever the mood is.
            if (control is ControlDirective.Pursue or ControlDirective.PursueAndStrike)
            {
                AIStateComponent controlled = agent.State;
                controlled.TargetEntityId = controlledTargetId;
                agent.State = controlled;
                UpdateAggressive(agent, context, currentTick);
                return;
            }

            // Any mood other than the three listed falls to wandering.
            switch (agent.RoamerMood)
            {
                case FreeRoamerMood.Aggressive: UpdateAggressive(agent, context, currentTick); break;
                case FreeRoamerMood.Fleeing:    UpdateFleeing(agent, context, currentTick); break;
                case FreeRoamerMood.Curious:    UpdateCurious(agent, context, currentTick); break;
                default:                        UpdateWander(agent, context, currentTick); break;
            }
        }

        private void UpdateAggressive(AIAgentState agent, AIBehaviorContext context, int currentTick)
        {
            int targetId = agent.State.TargetEntityId;
            // May update targetId through ref; true means the search handled this tick.
            if (context.SearchIfUnseen(agent, ref targetId, currentTick))
            {
                return;
            }

            // With no live target in this arena the creature stops moving.
            if (targetId <= 0 || !context.Simulation.TryGetLiveEntityPosition(targetId, out Vector3 targetPosition, agent.ArenaIndex))
            {
                context.ClearMovement(agent);
                return;
            }

            // A skill that starts takes the tick; a null skill set counts as no skill.
            if (context.EnemySkills?.TryBegin(agent, context, targetId, currentTick) ?? false)
            {
                return;
            }
            float targetRadius = context.Simulation.GetEntityRadius(targetId);

            // A ranged pack member keeps a firing standoff and shoots with the bow
            // instead of stepping into melee.
            if (context.EnableRangedStandoff
                && CreatureRangedAttack.IsRangedWeapon(agent.EquippedWeaponType))
            {
                UpdateRangedCombat(agent, context, targetId, targetPosition, targetRadius, currentTick);
                return;
            }

            // Same capsule test the swing itself resolves against.
            if (BrileTec.Simulation.Combat.MeleeGeometry.IsTargetInAIMeleeCapsule(
                new System.Numerics.Vector2(agent.Position.X, agent.Position.Z),
                new System.Numerics.Vector2(
                    targetPosition.X - agent.Position.X,
                    targetPosition.Z - agent.Position.Z),
                new System.Numerics.Vector2(targetPosition.X, targetPosition.Z),
                agent.Agent.AttackRange, targetRadius)
                && !agent.StatusEffects.IsAttackBlocked() && agent.State.AttackCooldownRemaining <= 0)
            {
                // Melee swings only when the target is inside the swing capsule, attacks are not
                // blocked and the cooldown has run out.
                BeginAttackPhase(agent, targetPosition, targetId, context, currentTick);
                return;
            }

            // Otherwise it chases at full speed.
            if (agent.State.CurrentState != AIState.Chase)
            {
                context.TransitionState(agent, AIState.Chase, currentTick);
            }
            context.UpdateFacingDirection(agent, targetPosition);
            context.MoveAlongPath(agent, targetPosition, currentTick, speedScale: 1f);
        }

        /// <summary>
        /// A bow creature: back off when crowded, fire from within its band when
        /// the arrow path is clear, otherwise look for a firing spot or close in.
        /// </summary>
        private static void UpdateRangedCombat(
            AIAgentState agent, AIBehaviorContext context,
            int targetId, Vector3 targetPosition, float targetRadius, int currentTick)
        {
            // Checks run in order: back off when crowded; fire or seek a firing spot when ready
            // and within 1.5 times range; keep heading to a held spot; close in when beyond the
            // band; otherwise hold.
            float range = CreatureRangedAttack.ResolveRangedRange(agent);
            // The standoff is derived from the range and the entity id.
            float standoff = RangedPositioning.StandoffDistance(range, agent.EntityId);

            Vector3 flat = targetPosition - agent.Position;
            flat.Y = 0f;
            float distance = flat.Length();

            // Too close: back away while still facing the target.
            if (RangedPositioning.IsCrowded(distance, range))
            {
                // The retreat stat counts entries into Orbit, not every tick spent backing off.
                if (agent.State.CurrentState != AIState.Orbit)
                {
                    context.TransitionState(agent, AIState.Orbit, currentTick);
                    ++context.CombatStats.RetreatActivations;
                }
                Vector3 goal = RangedPositioning.BackpedalGoal(agent, targetPosition, standoff);
                context.MoveAlongPath(agent, goal, currentTick,
                    AiRetreatTuning.ResolveBackpedalScale(agent));
                context.UpdateFacingDirection(agent, targetPosition);
                return;
            }

            bool isReady = !agent.StatusEffects.IsAttackBlocked()
                && agent.State.AttackCooldownRemaining <= 0;

            // The readiness window is 1.5 times range plus the target radius; range 10 and radius
            // 0.5 give 15.5.
            if (isReady
                && CreatureRangedAttack.IsTargetWithinRange(agent, targetPosition, targetRadius, range * 1.5f))
            {
                // Only wind up when the arrow can actually reach the target.
                if (CreatureRangedAttack.HasClearArrowPath(agent, context, targetPosition))
                {
                    BeginAttackPhase(agent, targetPosition, targetId, context, currentTick);
                    return;
                }
                // Blocked: try to move to a spot with a clear shot.
                context.CombatStats.RangedWindupsBlockedByWall++;
                // If no firing spot is found, control falls through to the band checks below.
                if (RangedPositioning.TryResolveFiringSpot(
                    agent, context, targetId, targetPosition, standoff, currentTick,
                    out Vector3 pocketSpot))
                {
                    if (agent.State.CurrentState != AIState.Chase)
                    {
                        context.TransitionState(agent, AIState.Chase, currentTick);
                    }
                    context.UpdateFacingDirection(agent, targetPosition);
                    context.MoveAlongPath(agent, pocketSpot, currentTick);
                    ++context.CombatStats.RangedRepositions;
                    return;
                }
            }
            else if (RangedPositioning.HasPendingFiringSpot(agent, targetId, out Vector3 held))
            {
                // Keep heading to a firing spot already chosen for this target.
                if (agent.State.CurrentState != AIState.Chase)
                {
                    // This branch is reached only when the creature is not ready or the target is
                    // outside the readiness window.
                    context.TransitionState(agent, AIState.Chase, currentTick);
                }
                context.UpdateFacingDirection(agent, targetPosition);
                context.MoveAlongPath(agent, held, currentTick);
                return;
            }

            // Far past the band → close until in it.
            if (RangedPositioning.IsBeyondBand(distance, standoff))
            {
                // Chases straight at the target until it is within the standoff band.
                if (agent.State.CurrentState != AIState.Chase)
                {
                    context.TransitionState(agent, AIState.Chase, currentTick);
                }
                context.UpdateFacingDirection(agent, targetPosition);
                context.MoveAlongPath(agent, targetPosition, currentTick);
                return;
            }

            // Inside the band → stand and wait to fire.
            if (agent.State.CurrentState != AIState.Alert)
            {
                // Holding: Alert state and no movement. StandoffHoldTicks grows by one for each
                // tick held.
                context.TransitionState(agent, AIState.Alert, currentTick);
            }
            context.ClearMovement(agent);
            context.UpdateFacingDirection(agent, targetPosition);
            ++context.CombatStats.StandoffHoldTicks;
        }

        /// <summary>
        /// Sets the goal 5 units along the chosen direction each tick, so it moves ahead as the
        /// creature runs. With no known threat, the direction points toward the anchor instead.
        /// </summary>
        private void UpdateFleeing(AIAgentState agent, AIBehaviorContext context, int currentTick)
        {
            if (agent.State.CurrentState != AIState.Retreat)
            {
                context.TransitionState(agent, AIState.Retreat, currentTick);
            }

            Vector3 anchor = ResolveAnchor(agent, context);
            int threatId = agent.State.TargetEntityId;
            Vector3 awayDir;
            if (threatId > 0 && context.Simulation.TryGetEntityPosition(threatId, out Vector3 threatPos, agent.ArenaIndex))
            {
                awayDir = agent.Position - threatPos;
                awayDir.Y = 0f;
                // A threat standing exactly on the creature gives a degenerate direction, so +Z is
                // used.
                awayDir = awayDir.LengthSquared() < 1e-4f ? Vector3.UnitZ : Vector3.Normalize(awayDir);
            }
            else
            {
                Vector3 home = anchor - agent.Position;
                home.Y = 0f;
                awayDir = home.LengthSquared() < 1e-4f ? Vector3.UnitZ : Vector3.Normalize(home);
            }

            Vector3 goal = agent.Position + awayDir * 5f;
            context.MoveAlongPath(agent, goal, currentTick);
        }

        /// <summary>
        /// With a standoff of 12: beyond 12 it approaches at 0.6 speed, below 8.4 it backs off 4
        /// units, and in between it stops while facing the target. With no hostile found, it
        /// wanders instead, which sets its own state.
        /// </summary>
        private void UpdateCurious(AIAgentState agent, AIBehaviorContext context, int currentTick)
        {
            if (agent.State.CurrentState != AIState.Alert)
            {
                context.TransitionState(agent, AIState.Alert, currentTick);
            }

            int nearest = context.FindNearestHostile(agent);
            if (nearest <= 0 || !context.Simulation.TryGetEntityPosition(nearest, out Vector3 targetPos, agent.ArenaIndex))
            {
                UpdateWander(agent, context, currentTick);
                return;
            }

            Vector3 d = targetPos - agent.Position;
            d.Y = 0f;
            context.UpdateFacingDirection(agent, targetPos);

            float dist = d.Length();
            if (dist > s_curiousStandoff)
            {
                context.MoveAlongPath(agent, targetPos, currentTick, speedScale: 0.6f);
                return;
            }

            if (dist < s_curiousStandoff * 0.7f)
            {
                Vector3 away = -d;
                away = away.LengthSquared() < 1e-4f ? Vector3.UnitZ : Vector3.Normalize(away);
                context.MoveAlongPath(agent, agent.Position + away * 4f, currentTick,
                    AiRetreatTuning.ResolveBackpedalScale(agent));
            }
            else
            {
                context.ClearMovement(agent);
            }
        }

        /// <summary>
        /// Repulsion from nearby players comes first. Otherwise the per-agent cooldown counts down,
        /// and a new waypoint is picked when it reaches zero or none is stored. Arriving within 1
        /// unit resets the cooldown to 0 so the next tick picks again.
        /// </summary>
        private void UpdateWander(AIAgentState agent, AIBehaviorContext context, int currentTick)
        {
            // Personal space first: a player standing inside this radius is met with
            // distance rather than teeth.
            if (TryGetPlayerRepulsion(agent, context, out Vector3 repel))
            {
                if (agent.State.CurrentState != AIState.Wander)
                {
                    context.TransitionState(agent, AIState.Wander, currentTick);
                }
                // Moves toward a point 6 units away from the nearest player, at backpedal speed.
                context.MoveAlongPath(agent, agent.Position + repel * 6f, currentTick,
                    AiRetreatTuning.ResolveBackpedalScale(agent));
                return;
            }

            int cooldown;
            // The decremented value is stored each tick; an agent with no entry starts at 0 and
            // picks a waypoint at once.
            if (_wanderCooldowns.TryGetValue(agent.EntityId, out cooldown))
            {
                _wanderCooldowns[agent.EntityId] = --cooldown;
            }
            else
            {
                cooldown = 0;
            }

            Vector3 anchor = ResolveAnchor(agent, context);
            Vector3 waypoint;
            if (cooldown <= 0 || !_wanderTargets.TryGetValue(agent.EntityId, out waypoint))
            {
                waypoint = PickWanderWaypoint(agent, anchor, context, currentTick);
                _wanderTargets[agent.EntityId] = waypoint;
                _wanderCooldowns[agent.EntityId] = WanderInterval;
                // Dropping the cached path makes the next move path to the new waypoint.
                context.CachedPaths.Remove(agent.EntityId);
            }

            Vector3 delta = agent.Position - waypoint;
            delta.Y = 0f;
            // A squared planar distance below 1 means the creature is within 1 unit of the
            // waypoint.
            if (delta.LengthSquared() < 1f)
            {
                _wanderCooldowns[agent.EntityId] = 0;
                context.ClearMovement(agent);
                if (agent.State.CurrentState != AIState.Idle)
                {
                    context.TransitionState(agent, AIState.Idle, currentTick);
                }
                return;
            }

            if (agent.State.CurrentState != AIState.Wander)
            {
                context.TransitionState(agent, AIState.Wander, currentTick);
            }
            context.MoveAlongPath(agent, waypoint, currentTick, speedScale: 0.7f);
        }

        /// <summary>
        /// Finds the nearest live, spawned player in the same arena inside the keep distance and
        /// returns the unit direction away from them. Squared distances are compared, and a player
        /// exactly on the creature gives +Z.
        /// </summary>
        private static bool TryGetPlayerRepulsion(
            AIAgentState agent, AIBehaviorContext context, out Vector3 awayDir)
        {
            awayDir = Vector3.Zero;
            float limit = s_playerKeepDistance * s_playerKeepDistance;
            float best = limit;
            bool any = false;
            foreach (PlayerState p in context.Simulation.GetAllPlayers())
            {
                if (p == null || !p.IsSpawned || !p.IsAlive || p.ArenaIndex != agent.ArenaIndex)
                {
                    continue;
                }
                Vector3 d = new Vector3(agent.X - p.X, 0f, agent.Z - p.Y);
                float dist = d.LengthSquared();
                if (dist < best)
                {
                    best = dist;
                    awayDir = dist < 1e-4f ? Vector3.UnitZ : Vector3.Normalize(d);
                    any = true;
                }
            }
            return any;
        }

        /// <summary>
        /// Anchor order: a living leader's position, then a nonzero guard position, then the
        /// creature's own position. A guard post exactly at the origin counts as unset.
        /// </summary>
        private static Vector3 ResolveAnchor(AIAgentState agent, AIBehaviorContext context)
        {
            if (agent.RoamerLeaderEntityId != 0)
            {
                AIAgentState leader = context.Simulation.GetAgentIfExists(agent.RoamerLeaderEntityId);
                if (leader != null && leader.IsAlive)
                {
                    return leader.Position;
                }
            }
            if (agent.State.GuardPosition != Vector3.Zero)
            {
                return agent.State.GuardPosition;
            }
            return agent.Position;
        }

        private Vector3 PickWanderWaypoint(
            AIAgentState agent, Vector3 anchor, AIBehaviorContext context, int currentTick)
        {
            // The random stream is scoped by tick, arena and entity, so the same inputs repeat the
            // same waypoint.
            DeterministicRandomStream rng = context.Simulation.AuthoritativeRng.CreateScopedStream(
                4092489729u, currentTick,
                scopeA: agent.ArenaIndex, scopeB: agent.EntityId);
            NavigationGrid grid = context.ResolveNavigationGrid(agent.X, agent.Z, agent.ArenaIndex);
            // Makes up to 10 tries for a walkable point. With no grid the first try is accepted,
            // and if every try fails the anchor is returned.
            for (int attempt = 0; attempt < 10; attempt++)
            {
                float angle = rng.NextFloat() * MathF.PI * 2f;
                float dist = 2f + rng.NextFloat() * WanderRadius;
                float x = anchor.X + MathF.Cos(angle) * dist;
                float z = anchor.Z + MathF.Sin(angle) * dist;
                if (grid == null || grid.IsWalkable(x, z))
                {
                    return new Vector3(x, 0f, z);
                }
            }

            return anchor;
        }

        private static void BeginAttackPhase(
            AIAgentState agent, Vector3 targetPosition, int targetId,
            AIBehaviorContext context, int currentTick)
        {
            Vector3 attackDir = MeleeGeometry.ResolveFacingToTarget(
                agent.Position, targetPosition, agent.State.FacingDirection);
            AttackStateComponent phase = agent.AttackPhase;
            CombatCore.Animation.CombatAnimationPreset animationPreset =
                AIMeleeAnimationResolver.ResolveAttackPreset(agent, context.Simulation);
            AttackStyleId attackStyle = CreatureRangedAttack.ResolveAttackStyle(
                agent, context, targetPosition, currentTick);

            // A blocked limb cannot raise a weapon at all.
            if (!LimbInjuryRuntime.CanAttack(agent))
            {
                return;
            }

            CreatureTraitRuntime.PrepareOrdinaryAttack(agent, ref phase);
            // Stores the style and preset resolved above and locks the target and direction. The
            // agent's attack phase is then replaced with the updated one.
            phase.BeginAttack(currentTick, attackDir, targetId, animationPreset, attackStyle);
            agent.AttackPhase = phase;
            // The firing spot is consumed by the windup.
            RangedPositioning.ClearFiringSpot(agent);
            context.CombatStats.RecordWindup(
                CreatureRangedAttack.IsRangedWeapon(agent.EquippedWeaponType),
                Vector3.Distance(agent.Position, targetPosition));
            // Entering Attack and clearing movement means ProcessAttackPhase drives the following
            // ticks.
            context.TransitionState(agent, AIState.Attack, currentTick);
            context.ClearMovement(agent);
            context.AttackEvents.Add(new AIAttackEvent(
                agent.EntityId, targetId, attackDir,
                agent.Agent.WeaponTemplateId, currentTick, agent.AttackPhase.TotalAttackDuration));
        }

        /// <summary>
        /// Trait tracking runs every tick of the attack. When a phase is due it advances; leaving
        /// Strike applies damage, and returning to Steady moves the creature to Alert. Movement is
        /// cleared on every attack tick.
        /// </summary>
        private static void ProcessAttackPhase(AIAgentState agent, AIBehaviorContext context, int currentTick)
        {
            BrileTec.Simulation.Combat.CreatureTraitRuntime.Track(agent, context, currentTick);
            AttackStateComponent phase = agent.AttackPhase;
            if (phase.ShouldTransition(currentTick))
            {
                AttackPhase previousPhase = phase.CurrentPhase;
                phase.TransitionToNextPhase(currentTick);
                agent.AttackPhase = phase;

                if (previousPhase == AttackPhase.Strike)
                {
                    ApplyAttackDamage(agent, context, currentTick);
                }

                if (phase.CurrentPhase == AttackPhase.Steady)
                {
                    if (context.EnableRangedStandoff
                        && CreatureRangedAttack.IsRangedWeapon(agent.EquippedWeaponType))
                    {
                        AIStateComponent exhausted = agent.State;
                        // Only bow creatures with standoff enabled get a rest cooldown set here.
                        exhausted.AttackCooldownRemaining =
                            CreatureRangedAttack.ResolveRestTicks(agent, context);
                        agent.State = exhausted;
                    }
                    context.TransitionState(agent, AIState.Alert, currentTick);
                }
            }
            context.ClearMovement(agent);
        }

        private static void ApplyAttackDamage(
            AIAgentState agent, AIBehaviorContext context, int currentTick)
        {
            AttackStateComponent phase = agent.AttackPhase;
            int lockedTargetId = phase.LockedTargetId;
            // A locked target that is unset or no longer alive in this arena gets no damage.
            if (lockedTargetId == 0
                || !context.Simulation.TryGetLiveEntityPosition(lockedTargetId, out Vector3 lockedTargetPosition, agent.ArenaIndex))
            {
                return;
            }

            // An arrow spawned here replaces melee damage entirely.
            if (CreatureRangedAttack.TryFireArrowOnStrike(agent, context, lockedTargetPosition, currentTick))
            {
                return;
            }

            float targetRadius = context.Simulation.GetEntityRadius(lockedTargetId);

            // Rechecks the capsule along the direction locked at windup, so a target that has left
            // it takes no damage.
            bool targetIsValid = BrileTec.Simulation.Combat.MeleeGeometry.IsTargetInAIMeleeCapsule(
                new Vector2(agent.Position.X, agent.Position.Z),
                new Vector2(phase.AttackDirection.X, phase.AttackDirection.Z),
                new Vector2(lockedTargetPosition.X, lockedTargetPosition.Z),
                agent.Agent.AttackRange, targetRadius);

            if (targetIsValid)
            {
                // Strike event carrying the move actually thrown, with no impact radius.
                context.DamageSystem.EmitSimulationEvent(
                    BrileTec.Shared.Networking.SimulationEventPayload.AttackStrike(
                        agent.EntityId, lockedTargetId, phase.ActiveAttackPreset));

                // Queues the base attack damage, then applies melee contact knockback to the same
                // target.
                context.DamageSystem.QueueDamage(
                    targetId: lockedTargetId,
                    sourceId: agent.EntityId,
                    baseDamage: agent.Agent.AttackDamage,
                    damageType: context.ResolveDamageType(agent),
                    sourceKind: DamageSourceKind.Creature,
                    impactProfile: BrileTec.Simulation.Combat.AIMeleeAnimationResolver
                        .ResolveImpactProfile(phase.ActiveAttackPreset));

                KnockbackUtility.ApplyAIMeleeContactKnockback(
                    context.Simulation,
                    agent,
                    lockedTargetId,
                    AttackImpulseProfile.AIMelee,
                    currentTick);
            }
        }
    }
}
