/*
 * Runs one tick of a free-roaming creature's behavior, choosing among attacking, fleeing, watching
 * and wandering by its mood after any pending skill, running attack or control override has had
 * its turn. Wander waypoints and their countdowns are kept per entity id in two dictionaries owned
 * by the instance, and ClearAgentData drops both. The personal-space distances are static and
 * shared by every instance. An attack starts in BeginAttackPhase. Then ProcessAttackPhase steps
 * its phases each tick, and when the Strike phase ends it calls ApplyAttackDamage, which either
 * launches an arrow through CreatureRangedAttack or resolves a melee hit. Bow users with standoff
 * enabled follow the kiting logic in UpdateRangedCombat instead of closing in to melee range.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using BrileTec.Shared.AI;
using BrileTec.Shared.Events;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.World;
namespace BrileTec.Simulation.AI.Behaviors;

/// <summary>
/// Free-roaming creature brain: wanders around an anchor or herd leader and, depending on its
/// mood, attacks, flees from or watches nearby hostiles. Control overrides are applied first.
/// </summary>
public sealed class FreeRoamerBehavior : IAIBehavior
{
    /// <summary>
    /// Ticks before a fresh waypoint is chosen, unless the current one is reached first.
    /// </summary>
    private const int WanderInterval = 150;
    /// <summary>
    /// Waypoints fall between 2 and 2 + 9 = 11 units from the anchor.
    /// </summary>
    private const float WanderRadius = 9f;
    /// <summary>
    /// Passed first to CreateScopedStream together with the tick, arena and entity id when drawing
    /// wander waypoints.
    /// </summary>
    private const uint WanderDomainTag = 4092489729u;

    /// <summary>
    /// Keyed by EntityId. An entry exists only after the agent's first waypoint pick.
    /// </summary>
    private readonly Dictionary<int, Vector3> _wanderTargets = new();
    private readonly Dictionary<int, int> _wanderCooldowns = new();

    // Personal-space tuning, set through ApplyPersonalSpaceTuning.
    private static float s_curiousStandoff = 12f;
    /// <summary>
    /// Radius inside which players push a wandering agent away. A value of 0 turns this off,
    /// because no squared distance is below 0.
    /// </summary>
    private static float s_playerKeepDistance = 10f;

    /// <summary>
    /// Clamps both values. For example, a curious standoff of 1 becomes 2 and 50 becomes 40, while
    /// the keep distance may be as low as 0.
    /// </summary>
    internal static void ApplyPersonalSpaceTuning(float curiousStandoff, float playerKeepDistance)
    {
        s_curiousStandoff = Math.Clamp(curiousStandoff, 2f, 40f);
        s_playerKeepDistance = Math.Clamp(playerKeepDistance, 0f, 40f);
    }

    /// <summary>
    /// After this, the next wander tick treats the agent as new: cooldown 0 and an immediate new
    /// waypoint.
    /// </summary>
    public void ClearAgentData(int agentId)
    {
        _wanderTargets.Remove(agentId);
        _wanderCooldowns.Remove(agentId);
    }

    public void Update(AIAgentState agent, AIBehaviorContext context, int currentTick)
    {
        // A pending skill wind-up holds the agent still.
        if (agent.EnemySkills?.Pending != null)
        {
            context.ClearMovement(agent);
            return;
        }

        // The state is read, changed and written back as a whole.
        var state = agent.State;
        state.StateTimer++;
        agent.State = state;

        // A running attack finishes before overrides or mood are considered, so it cannot be cut
        // short by them.
        if (agent.AttackPhase.CurrentPhase != AttackPhase.Idle)
        {
            ProcessAttackPhase(agent, context, currentTick);
            return;
        }

        var directive = context.ApplyControlOverride(agent, currentTick, hostileOnlyAutonomy: true, out var controlTarget);
        if (directive == ControlDirective.Handled)
        {
            return;
        }

        // These directives force the aggressive logic onto the control target, whatever the mood.
        if (directive is ControlDirective.MoveToPlayerHostileOnly or ControlDirective.HuntPlayerHostileOnly)
        {
            var hostileOnly = agent.State;
            hostileOnly.TargetEntityId = controlTarget;
            agent.State = hostileOnly;
            UpdateAggressive(agent, context, currentTick);
            return;
        }

        switch (agent.RoamerMood)
        {
            case FreeRoamerMood.Aggressive:
                UpdateAggressive(agent, context, currentTick);
                break;
            case FreeRoamerMood.Fleeing:
                UpdateFleeing(agent, context, currentTick);
                break;
            case FreeRoamerMood.Curious:
                UpdateCurious(agent, context, currentTick);
                break;
            // Any mood not listed, including a neutral one, falls through to wandering.
            default:
                UpdateWander(agent, context, currentTick);
                break;
        }
    }

    private void UpdateAggressive(AIAgentState agent, AIBehaviorContext context, int currentTick)
    {
        var targetId = agent.State.TargetEntityId;
        // If there is no target, or it is not found in this arena, the agent stops where it is.
        if (targetId <= 0 || !context.Simulation.TryGetEntityPosition(targetId, out var targetPos, agent.ArenaIndex))
        {
            context.ClearMovement(agent);
            return;
        }

        // A skill that begins its wind-up takes over this tick.
        if (context.EnemySkills?.TryBegin(agent, context, targetId, currentTick) == true)
        {
            return;
        }

        var targetRadius = context.Simulation.GetEntityRadius(targetId);

        // Bow-armed creatures kite within a ranged band instead of closing to melee reach.
        if (context.EnableRangedStandoff && CreatureRangedAttack.IsRangedWeapon(agent.EquippedWeaponType))
        {
            UpdateRangedCombat(agent, context, targetId, targetPos, targetRadius, currentTick);
            return;
        }

        // The capsule is aimed straight at the target, so here the range test ignores current
        // facing. The strike re-tests along the locked direction.
        var inRange = MeleeGeometry.IsTargetInAIMeleeCapsule(
            new Vector2(agent.Position.X, agent.Position.Z),
            new Vector2(
                targetPos.X - agent.Position.X,
                targetPos.Z - agent.Position.Z),
            new Vector2(targetPos.X, targetPos.Z),
            agent.Agent.AttackRange,
            targetRadius);

        // Starting a swing needs all three: the target in reach, attacks not blocked by a status
        // effect, and the cooldown elapsed.
        if (inRange && !agent.StatusEffects.IsAttackBlocked() && agent.State.AttackCooldownRemaining <= 0)
        {
            BeginAttackPhase(agent, targetPos, targetId, context, currentTick);
            return;
        }

        if (agent.State.CurrentState != BrileTec.Shared.AI.AIState.Chase)
        {
            context.TransitionState(agent, BrileTec.Shared.AI.AIState.Chase, currentTick);
        }

        context.UpdateFacingDirection(agent, targetPos);
        // When the agent cannot swing, it chases at full speed while facing the target.
        context.MoveAlongPath(agent, targetPos, currentTick, 1f);
    }

    /// <summary>
    /// Ranged kiting: backs off when crowded, fires when in range with a clear path, moves to a
    /// firing spot when the shot is blocked, advances when beyond the band and holds otherwise.
    /// </summary>
    private static void UpdateRangedCombat(
        AIAgentState agent,
        AIBehaviorContext context,
        int targetId,
        Vector3 targetPosition,
        float targetRadius,
        int currentTick)
    {
        // The standoff comes from CreatureRangedAttack. The band's half-span is derived from it
        // and from the entity id.
        var standoff = CreatureRangedAttack.ResolveRangedRange(agent);
        var halfSpan = RangedPositioning.StandoffDistance(standoff, agent.EntityId);
        var flat = targetPosition - agent.Position;
        flat.Y = 0f;
        var distance = flat.Length();

        // Priority order: retreat when crowded, fire or find a firing spot, follow a pending spot,
        // advance when beyond the band, otherwise hold.
        if (RangedPositioning.IsCrowded(distance, standoff))
        {
            if (agent.State.CurrentState != BrileTec.Shared.AI.AIState.Retreat)
            {
                context.TransitionState(agent, BrileTec.Shared.AI.AIState.Retreat, currentTick);
                // Counted only on entering Retreat, not on every tick spent backing off.
                context.CombatStats.RetreatActivations++;
            }

            var goal = RangedPositioning.BackpedalGoal(agent, targetPosition, halfSpan);
            // Backs off at 0.45 speed while still facing the target.
            context.MoveAlongPath(agent, goal, currentTick, 0.45f);
            context.UpdateFacingDirection(agent, targetPosition);
            return;
        }

        var canNockArrow = !agent.StatusEffects.IsAttackBlocked()
            && agent.State.AttackCooldownRemaining <= 0;
        // The firing range is 1.5 times the standoff plus the target's radius. A standoff of 6 and
        // a radius of 0.5 allow shots out to 9.5.
        if (canNockArrow
            && CreatureRangedAttack.IsTargetWithinRange(agent, targetPosition, targetRadius, standoff * 1.5f))
        {
            if (CreatureRangedAttack.HasClearArrowPath(agent, context, targetPosition))
            {
                BeginAttackPhase(agent, targetPosition, targetId, context, currentTick);
                return;
            }

            // Counted on every tick the shot is blocked, not once per blocked attempt.
            context.CombatStats.RangedWindupsBlockedByWall++;
            // If no firing spot is found, control skips the pending-spot branch and goes on to the
            // band check below.
            if (RangedPositioning.TryResolveFiringSpot(agent, context, targetId, targetPosition, halfSpan, currentTick, out var detour))
            {
                if (agent.State.CurrentState != BrileTec.Shared.AI.AIState.Chase)
                {
                    context.TransitionState(agent, BrileTec.Shared.AI.AIState.Chase, currentTick);
                }

                context.UpdateFacingDirection(agent, targetPosition);
                context.MoveAlongPath(agent, detour, currentTick, 1f);
                context.CombatStats.RangedRepositions++;
                return;
            }
        }
        else if (RangedPositioning.HasPendingFiringSpot(agent, targetId, out var detourGoal))
        {
            if (agent.State.CurrentState != BrileTec.Shared.AI.AIState.Chase)
            {
                context.TransitionState(agent, BrileTec.Shared.AI.AIState.Chase, currentTick);
            }

            context.UpdateFacingDirection(agent, targetPosition);
            context.MoveAlongPath(agent, detourGoal, currentTick, 1f);
            return;
        }

        if (RangedPositioning.IsBeyondBand(distance, halfSpan))
        {
            if (agent.State.CurrentState != BrileTec.Shared.AI.AIState.Chase)
            {
                context.TransitionState(agent, BrileTec.Shared.AI.AIState.Chase, currentTick);
            }

            context.UpdateFacingDirection(agent, targetPosition);
            context.MoveAlongPath(agent, targetPosition, currentTick, 1f);
            return;
        }

        if (agent.State.CurrentState != BrileTec.Shared.AI.AIState.Hold)
        {
            context.TransitionState(agent, BrileTec.Shared.AI.AIState.Hold, currentTick);
        }

        context.ClearMovement(agent);
        context.UpdateFacingDirection(agent, targetPosition);
        // Counts each tick spent holding in the band.
        context.CombatStats.StandoffHoldTicks++;
    }

    private void UpdateFleeing(AIAgentState agent, AIBehaviorContext context, int currentTick)
    {
        if (agent.State.CurrentState != BrileTec.Shared.AI.AIState.Flee)
        {
            context.TransitionState(agent, BrileTec.Shared.AI.AIState.Flee, currentTick);
        }

        var anchor = ResolveAnchor(agent, context);
        var threatId = agent.State.TargetEntityId;
        Vector3 awayFrom;
        // Runs from the current target when one exists in this arena.
        if (threatId > 0 && context.Simulation.TryGetEntityPosition(threatId, out var threatPos, agent.ArenaIndex))
        {
            awayFrom = agent.Position - threatPos;
            awayFrom.Y = 0f;
            awayFrom = awayFrom.LengthSquared() < 0.0001f ? Vector3.UnitZ : Vector3.Normalize(awayFrom);
        }
        else
        {
            // With no threat, the vector points toward the anchor, so the agent heads back to its
            // leader or guard spot.
            var toAnchor = anchor - agent.Position;
            toAnchor.Y = 0f;
            awayFrom = toAnchor.LengthSquared() < 0.0001f ? Vector3.UnitZ : Vector3.Normalize(toAnchor);
        }

        // The goal is re-aimed 5 units ahead each tick, so the agent keeps moving rather than
        // arriving.
        context.MoveAlongPath(agent, agent.Position + awayFrom * 5f, currentTick, 1f);
    }

    /// <summary>
    /// The agent watches the nearest hostile from a band between 0.7 times the standoff and the
    /// standoff itself. With the default of 12, it approaches beyond 12, backs away under 8.4 and
    /// stands still in between.
    /// </summary>
    private void UpdateCurious(AIAgentState agent, AIBehaviorContext context, int currentTick)
    {
        if (agent.State.CurrentState != BrileTec.Shared.AI.AIState.Hold)
        {
            context.TransitionState(agent, BrileTec.Shared.AI.AIState.Hold, currentTick);
        }

        var otherAgentId = context.FindNearestHostile(agent);
        if (otherAgentId <= 0 || !context.Simulation.TryGetEntityPosition(otherAgentId, out var otherPos, agent.ArenaIndex))
        {
            // With no hostile in this arena it wanders instead. The Hold transition above may then
            // be replaced by Wander or Idle.
            UpdateWander(agent, context, currentTick);
            return;
        }

        var toward = otherPos - agent.Position;
        toward.Y = 0f;
        context.UpdateFacingDirection(agent, otherPos);

        var distance = toward.Length();
        if (distance > s_curiousStandoff)
        {
            // Approaches at 0.6 speed.
            context.MoveAlongPath(agent, otherPos, currentTick, 0.6f);
            return;
        }

        if (distance < s_curiousStandoff * 0.7f)
        {
            var retreat = -toward;
            retreat = retreat.LengthSquared() < 0.0001f ? Vector3.UnitZ : Vector3.Normalize(retreat);
            // Steps back 4 units at 0.45 speed.
            context.MoveAlongPath(agent, agent.Position + retreat * 4f, currentTick, 0.45f);
            return;
        }

        context.ClearMovement(agent);
    }

    private void UpdateWander(AIAgentState agent, AIBehaviorContext context, int currentTick)
    {
        // Keep away from nearby players before normal wandering.
        if (TryGetPlayerRepulsion(agent, context, out var playerAway))
        {
            if (agent.State.CurrentState != BrileTec.Shared.AI.AIState.Wander)
            {
                context.TransitionState(agent, BrileTec.Shared.AI.AIState.Wander, currentTick);
            }

            context.MoveAlongPath(agent, agent.Position + playerAway * 6f, currentTick, 0.45f);
            return;
        }

        if (_wanderCooldowns.TryGetValue(agent.EntityId, out var cooldown))
        {
            // The countdown only drops while an entry exists. A missing entry reads as 0 and
            // forces a pick.
            _wanderCooldowns[agent.EntityId] = --cooldown;
        }
        else
        {
            cooldown = 0;
        }

        var anchor = ResolveAnchor(agent, context);
        Vector3 target;
        if (cooldown <= 0 || !_wanderTargets.TryGetValue(agent.EntityId, out target))
        {
            target = PickWanderWaypoint(agent, anchor, context, currentTick);
            _wanderTargets[agent.EntityId] = target;
            _wanderCooldowns[agent.EntityId] = WanderInterval;
            // The cached path for this entity is dropped so the old waypoint's path is not
            // followed.
            context.CachedPaths.Remove(agent.EntityId);
        }

        var targetDelta = agent.Position - target;
        targetDelta.Y = 0f;
        // A waypoint counts as reached within 1 unit on XZ. The countdown is zeroed so the next
        // tick picks a new one.
        if (targetDelta.LengthSquared() < 1.0f)
        {
            _wanderCooldowns[agent.EntityId] = 0;
            context.ClearMovement(agent);
            if (agent.State.CurrentState != BrileTec.Shared.AI.AIState.Idle)
            {
                context.TransitionState(agent, BrileTec.Shared.AI.AIState.Idle, currentTick);
            }

            return;
        }

        if (agent.State.CurrentState != BrileTec.Shared.AI.AIState.Wander)
        {
            context.TransitionState(agent, BrileTec.Shared.AI.AIState.Wander, currentTick);
        }

        context.MoveAlongPath(agent, target, currentTick, 0.7f);
    }

    /// <summary>
    /// Away-vector from the nearest player within the keep radius, or false when no
    /// player is close enough.
    /// </summary>
    private static bool TryGetPlayerRepulsion(AIAgentState agent, AIBehaviorContext context, out Vector3 away)
    {
        away = Vector3.Zero;
        // Starts the search at the keep radius, so only players strictly closer count, and the
        // nearest one wins.
        var bestDistSq = s_playerKeepDistance * s_playerKeepDistance;
        var found = false;
        foreach (var player in context.Simulation.GetAllPlayers())
        {
            // Skips null, unspawned or dead players and players in other arenas.
            if (player == null || !player.IsSpawned || !player.IsAlive || player.ArenaIndex != agent.ArenaIndex)
            {
                continue;
            }

            var delta = new Vector3(agent.X - player.X, 0f, agent.Z - player.Y);
            var distSq = delta.LengthSquared();
            if (distSq < bestDistSq)
            {
                bestDistSq = distSq;
                // A player standing exactly on the agent yields +Z.
                away = distSq < 0.0001f ? Vector3.UnitZ : Vector3.Normalize(delta);
                found = true;
            }
        }

        return found;
    }

    private static Vector3 ResolveAnchor(AIAgentState agent, AIBehaviorContext context)
    {
        // A living herd leader is the anchor, so followers wander around it as it moves.
        if (agent.RoamerLeaderEntityId != 0)
        {
            var leader = context.Simulation.GetAgentIfExists(agent.RoamerLeaderEntityId);
            if (leader != null && leader.IsAlive)
            {
                return leader.Position;
            }
        }

        // A guard position of zero counts as unset. The anchor then becomes the agent's own
        // position, so the wandering drifts with the agent.
        return agent.State.GuardPosition == Vector3.Zero ? agent.Position : agent.State.GuardPosition;
    }

    private Vector3 PickWanderWaypoint(AIAgentState agent, Vector3 anchor, AIBehaviorContext context, int currentTick)
    {
        // Draws come from a stream scoped by the domain tag, tick, arena and entity id.
        var stream = context.Simulation.AuthoritativeRng.CreateScopedStream(
            WanderDomainTag,
            currentTick,
            agent.ArenaIndex,
            agent.EntityId);

        var grid = context.ResolveNavigationGrid(agent.X, agent.Z, agent.ArenaIndex);
        // Tries up to 10 points. Without a navigation grid, the first candidate is accepted.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            var angle = stream.NextFloat() * MathF.PI * 2f;
            var distance = 2f + stream.NextFloat() * WanderRadius;
            var x = anchor.X + MathF.Cos(angle) * distance;
            var z = anchor.Z + MathF.Sin(angle) * distance;
            if (grid == null || grid.IsWalkable(x, z))
            {
                // Waypoints are placed at height 0.
                return new Vector3(x, 0f, z);
            }
        }

        // If all 10 candidates are unwalkable, the agent targets its anchor.
        return anchor;
    }

        /// <summary>
        /// Starts a wind-up against the target and sets up everything that ProcessAttackPhase reads
        /// later.
        /// </summary>
        private static void BeginAttackPhase(
        AIAgentState agent,
        Vector3 targetPosition,
        int targetId,
        AIBehaviorContext context,
        int currentTick)
    {
        var facing = MeleeGeometry.ResolveFacingToTarget(agent.Position, targetPosition, agent.State.FacingDirection);
        var phase = agent.AttackPhase;
        // Picks the animation preset and the attack style. Bow users get a bow mode chosen by
        // distance.
        var preset = AIMeleeAnimationResolver.ResolveAttackPreset(agent, context.Simulation);
        var style = CreatureRangedAttack.ResolveAttackStyle(agent, context, targetPosition);

        phase.BeginAttack(currentTick, facing, targetId, preset, style);
        agent.AttackPhase = phase;
        // A started shot ends any pending firing-spot detour.
        RangedPositioning.ClearFiringSpot(agent);

        var ranged = CreatureRangedAttack.IsRangedWeapon(agent.EquippedWeaponType);
        // Records the full 3D distance at wind-up.
        context.CombatStats.RecordWindup(ranged, Vector3.Distance(agent.Position, targetPosition));
        context.TransitionState(agent, BrileTec.Shared.AI.AIState.Attack, currentTick);
        context.ClearMovement(agent);

        // The event's duration is read after BeginAttack, so it reflects the newly chosen preset
        // and style.
        context.AttackEvents.Add(new AIAttackEvent(
            agent.EntityId,
            targetId,
            facing,
            agent.Agent.WeaponTemplateId,
            currentTick,
            agent.AttackPhase.TotalAttackDuration));
    }

    private static void ProcessAttackPhase(AIAgentState agent, AIBehaviorContext context, int currentTick)
    {
        var phase = agent.AttackPhase;
        // Phases advance only when the timing says so. Otherwise the tick just keeps the agent
        // still.
        if (phase.ShouldTransition(currentTick))
        {
            var previousPhase = phase.CurrentPhase;
            phase.TransitionToNextPhase(currentTick);
            agent.AttackPhase = phase;

            // Damage resolves as the Strike phase ends, after its transition.
            if (previousPhase == AttackPhase.Strike)
            {
                ApplyAttackDamage(agent, context, currentTick);
            }

            if (phase.CurrentPhase == AttackPhase.Idle)
            {
                // Bows rest for a mode-scaled cooldown after each shot.
                if (context.EnableRangedStandoff && CreatureRangedAttack.IsRangedWeapon(agent.EquippedWeaponType))
                {
                    var st = agent.State;
                    st.AttackCooldownRemaining = CreatureRangedAttack.ResolveRestTicks(agent);
                    agent.State = st;
                }

                context.TransitionState(agent, BrileTec.Shared.AI.AIState.Hold, currentTick);
            }
        }

        // The agent stays still for every tick of the attack.
        context.ClearMovement(agent);
    }

    private static void ApplyAttackDamage(AIAgentState agent, AIBehaviorContext context, int currentTick)
    {
        var phase = agent.AttackPhase;
        var targetId = phase.LockedTargetId;
        // A target id of 0, or a target not found in this arena, cancels the hit without effect.
        if (targetId == 0 || !context.Simulation.TryGetEntityPosition(targetId, out var targetPos, agent.ArenaIndex))
        {
            return;
        }

        // A fired arrow carries the damage, so the melee path below is skipped.
        if (CreatureRangedAttack.TryFireArrowOnStrike(agent, context, targetPos, currentTick))
        {
            return;
        }

        var targetRadius = context.Simulation.GetEntityRadius(targetId);
        // Re-tests reach along the direction locked at wind-up, so a target that moved out of the
        // swing is missed.
        var impactHit = MeleeGeometry.IsTargetInAIMeleeCapsule(
            new Vector2(agent.Position.X, agent.Position.Z),
            new Vector2(phase.AttackDirection.X, phase.AttackDirection.Z),
            new Vector2(targetPos.X, targetPos.Z),
            agent.Agent.AttackRange,
            targetRadius);
        if (!impactHit)
        {
            return;
        }

        context.DamageSystem.EmitSimulationEvent(SimulationEventPayload.AttackStrike(
            agent.EntityId,
            targetId,
            phase.ActiveAttackPreset));
        // Damage is queued with the preset's impact profile and counts toward the meter. Knockback
        // follows.
        context.DamageSystem.QueueDamage(
            targetId,
            agent.EntityId,
            agent.Agent.AttackDamage,
            context.ResolveDamageType(agent),
            DamageSourceKind.Creature,
            countsTowardMeter: true,
            AIMeleeAnimationResolver.ResolveImpactProfile(phase.ActiveAttackPreset));
        KnockbackUtility.ApplyAIMeleeContactKnockback(
            context.Simulation,
            agent,
            targetId,
            AttackImpulseProfile.AIMelee,
            currentTick);
    }
}
