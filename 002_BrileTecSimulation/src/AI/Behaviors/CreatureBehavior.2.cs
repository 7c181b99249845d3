/*
 * Drives one creature's AI each tick. Update first yields to pending enemy skills and to any
 * attack already in progress. It then applies control overrides or the leash, resolves a target
 * (the stored one, else the nearest hostile) and falls through to patrol, search, special ability,
 * stance-driven flee or retreat, ranged standoff, or a melee swing. Stance, leash-return and
 * sentry-patrol bookkeeping lives in dictionaries keyed by entity id, cleared per agent through
 * ClearAgentData. BeginAttackPhase and BeginSpecialAbility start swings, and later ticks go
 * through ProcessAttackPhase, which applies damage when Strike ends and restores timings
 * afterwards.
 */
using System.Numerics;
using BrileTec.Shared.AI;
using BrileTec.Shared.Events;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.AI.Behaviors;

/// <summary>
/// Creature AI state machine behavior.
/// Handles aggro, guard, search, chase, attack, and leash states.
/// </summary>
public sealed class CreatureBehavior : IAIBehavior
{

    /// <summary>
    /// Last stance chosen by the engagement planner for each entity. It is fed back into the next
    /// selection, and an entity with no entry is treated as Commit.
    /// </summary>
    private readonly Dictionary<int, CreatureStance> _stance = new Dictionary<int, CreatureStance>();
    /// <summary>
    /// Entities walking back to their guard position after breaking leash. While an id is here,
    /// HandleLeash keeps steering it home and Update skips targeting.
    /// </summary>
    private readonly HashSet<int> _returningHome = new HashSet<int>();
    /// <summary>
    /// Current sentry waypoint per entity. No entry means a new waypoint is picked on the next
    /// patrol tick.
    /// </summary>
    private readonly Dictionary<int, Vector3> _patrolTargets = new Dictionary<int, Vector3>();
    /// <summary>
    /// Tick before which a sentry stays idle after reaching a waypoint.
    /// </summary>
    private readonly Dictionary<int, int> _patrolPauseUntil = new Dictionary<int, int>();
    /// <summary>
    /// Number of waypoints picked so far per entity. It indexes authored routes and keys both
    /// random streams, so each leg draws differently.
    /// </summary>
    private readonly Dictionary<int, int> _patrolLegCounter = new Dictionary<int, int>();
    /// <summary>
    /// Horizontal radius around the guard position that counts as home. It is compared squared, so
    /// 2 becomes 4.
    /// </summary>
    private const float LeashArrivalDistance = 2f;
    private const float SentryPatrolMaxRadius = 5f;
    /// <summary>
    /// Already squared: arrival means within 1 unit horizontally.
    /// </summary>
    private const float SentryPatrolArriveDistanceSq = 1f;
    /// <summary>
    /// Speed scale for patrol walking, also reused for ranged backpedal and fighting retreat.
    /// </summary>
    private const float SentryPatrolSpeedScale = 0.45f;

    /// <summary>
    /// Drops every per-entity record this behavior holds, so a reused id starts with the default
    /// stance and a fresh patrol.
    /// </summary>
    public void ClearAgentData(int agentId)
    {
        _stance.Remove(agentId);
        _returningHome.Remove(agentId);
        _patrolTargets.Remove(agentId);
        _patrolPauseUntil.Remove(agentId);
        _patrolLegCounter.Remove(agentId);
    }

    private CreatureStance GetStance(AIAgentState agent)
    {
        return _stance.TryGetValue(agent.EntityId, out CreatureStance stance) ? stance : CreatureStance.Commit;
    }

    private void SetStance(AIAgentState agent, CreatureStance stance)
    {
        _stance[agent.EntityId] = stance;
    }
    public void Update(AIAgentState agent, AIBehaviorContext context, int currentTick)
    {
        // While an enemy skill is pending, the behavior only stops movement and does nothing else
        // this tick, not even advancing the state timer.
        if (agent.EnemySkills?.Pending != null)
        {
            context.ClearMovement(agent);
            return;
        }

        // StateTimer counts ticks for the Search branch, which compares it against
        // SearchDurationTicks.
        var state = agent.State;
        state.StateTimer++;
        agent.State = state;

        // Must run before the leash and flee logic, both of which read GuardPosition.
        EnsureGuardPosition(agent);

        // Attack animation state machine drives execution while attacking.
        if (agent.AttackPhase.CurrentPhase != AttackPhase.Inactive)
        {
            ProcessAttackPhase(agent, context, currentTick);
            return;
        }

        // Overrides are handled before the leash, so an overridden target is pursued without any
        // leash check. Only the default path tests the leash.
        ControlDirective directive = context.ApplyControlOverride(agent, currentTick, localPlayerAggroed: true, out int overrideTargetId);
        if (directive == ControlDirective.Handled)
            return;

        // PursueAndStrike skips the visibility, ability, stance and ranged standoff steps, going
        // straight to the range check or a chase.
        bool useCombatStrike = directive == ControlDirective.PursueAndStrike;
        if (directive == ControlDirective.OverrideTarget || directive == ControlDirective.PursueAndStrike)
        {
            var overrideState = agent.State;
            overrideState.TargetEntityId = overrideTargetId;
            agent.State = overrideState;
        }
        else if (HandleLeash(agent, context, currentTick))
        {
            // The leash owns movement this tick. On arrival home, HandleLeash returns false so
            // targeting resumes in the same tick.
            return;
        }

        int targetId = agent.State.TargetEntityId;
        Vector3? targetPosition = null;

        // A stored target only counts if its position resolves in this agent's arena; otherwise
        // the nearest hostile is tried.
        if (targetId > 0 && context.Simulation.TryGetEntityPosition(targetId, out Vector3 directTargetPos, agent.ArenaIndex))
        {
            targetPosition = directTargetPos;
        }

        if (!targetPosition.HasValue)
        {
            targetId = context.FindNearestHostile(agent);
            if (targetId > 0 && context.Simulation.TryGetEntityPosition(targetId, out Vector3 foundTargetPos, agent.ArenaIndex))
            {
                targetPosition = foundTargetPos;
            }
        }

        if (!targetPosition.HasValue)
        {
            // Only world-anchored agents patrol. UpdateSentryPatrol returns false while paused or
            // on arrival, and the agent then falls back to Idle below.
            if (agent.IsWorldAnchored && UpdateSentryPatrol(agent, context, currentTick))
                return;

            if (agent.State.CurrentState != AIState.Idle)
                context.TransitionState(agent, AIState.Idle, currentTick);

            context.ClearMovement(agent);
            return;
        }

        if (useCombatStrike)
        {
            // Uses the same range test as the normal path: ranged weapons use the weapon range
            // check, and melee weapons use MeleeGeometry's AI melee capsule aimed straight at the
            // target, with the target's radius included.
            float combatTargetRadius = context.Simulation.GetEntityRadius(targetId);
            bool inCombatStrikeRange = CreatureRangedAttack.IsRangedWeapon(agent.EquippedWeaponType)
                ? IsTargetWithinRangedRange(agent, targetPosition.Value, combatTargetRadius)
                : MeleeGeometry.IsTargetInAIMeleeCapsule(
                    new Vector2(agent.Position.X, agent.Position.Z),
                    new Vector2(targetPosition.Value.X - agent.Position.X, targetPosition.Value.Z - agent.Position.Z),
                    new Vector2(targetPosition.Value.X, targetPosition.Value.Z),
                    agent.Agent.AttackRange,
                    combatTargetRadius);

            if (inCombatStrikeRange && !agent.StatusEffects.IsAttackBlocked() && agent.State.AttackCooldownRemaining <= 0)
            {
                BeginAttackPhase(agent, targetPosition.Value, targetId, context, currentTick);
                return;
            }

            if (agent.State.CurrentState != AIState.Chase)
                context.TransitionState(agent, AIState.Chase, currentTick);

            context.UpdateFacingDirection(agent, targetPosition.Value);
            context.MoveAlongPath(agent, targetPosition.Value, currentTick);
            return;
        }

        // When the target is out of sight, the agent walks to the last recorded position and gives
        // up once StateTimer reaches SearchDurationTicks. UpdateTarget has not run yet, so
        // LastKnownTargetPosition still holds the earlier sighting even if FindNearestHostile just
        // supplied targetId.
        if (!IsTargetVisible(agent, targetPosition.Value))
        {
            if (agent.State.CurrentState != AIState.Search)
                context.TransitionState(agent, AIState.Search, currentTick);

            Vector3 lastKnown = agent.State.LastKnownTargetPosition;
            context.MoveAlongPath(agent, lastKnown, currentTick);

            if (agent.State.StateTimer >= agent.Agent.SearchDurationTicks)
            {
                ClearTarget(agent);
                context.TransitionState(agent, AIState.Idle, currentTick);
            }
            return;
        }

        // Only visible targets reach here, so the last-known position is refreshed only while the
        // target is seen.
        UpdateTarget(agent, targetId, targetPosition.Value, context, currentTick);

        float targetRadius = context.Simulation.GetEntityRadius(targetId);

        // Boss phase entry is attempted on every visible-target tick for ability users, whether or
        // not an ability fires.
        if (context.EnableCreatureAbilities && agent.Ability != SpecialAbilityId.None)
        {
            context.TryEnterBossPhase(agent, currentTick);
        }

        // Boss close-range special ability (e.g. ground slam) beats ordinary swings.
        if (context.EnableCreatureAbilities && agent.Ability != SpecialAbilityId.None
            && agent.State.AttackCooldownRemaining <= 0
            && !agent.StatusEffects.IsAttackBlocked()
            && currentTick >= agent.AbilityCooldownEndTick)
        {
            // Only horizontal distance counts. For example, a target 5 units away across the
            // ground and 3 units higher is still within 5.5.
            Vector3 abilityToTarget = targetPosition.Value - agent.Position;
            abilityToTarget.Y = 0f;
            if (abilityToTarget.Length() <= 5.5f)
            {
                BeginSpecialAbility(agent, targetPosition.Value, targetId, context, currentTick);
                return;
            }
        }

        // Enemy skills come after the ground slam and before stance and ordinary swings. Starting
        // one ends this tick.
        if (context.EnemySkills != null && context.EnemySkills.TryBegin(agent, context, targetId, currentTick))
            return;

        if (context.EnableEngagementStance)
        {
            // The reach passed to the planner combines weapon type, AttackRange and target radius.
            // The previous stance goes in so the planner can keep or change it.
            float myReach = MeleeGeometry.ResolveAIMeleeReach(agent.EquippedWeaponType, agent.Agent.AttackRange, targetRadius);
            EngagementFacts facts = context.BuildEngagementFacts(agent, targetId, targetPosition.Value, myReach);
            CreatureStance newStance = BrileTec.Simulation.AI.EngagementPlanner.Select(in facts, GetStance(agent));
            SetStance(agent, newStance);

            if (newStance == CreatureStance.Flee)
            {
                context.TransitionState(agent, AIState.Flee, currentTick);
                HandleFlee(agent, context, currentTick);
                return;
            }

            if (newStance == CreatureStance.FightingRetreat)
            {
                context.TransitionState(agent, AIState.Retreat, currentTick);
                HandleFightingRetreat(agent, targetPosition.Value, context, currentTick);
                return;
            }
        }

        // With standoff enabled, ranged creatures never reach the plain swing check below;
        // UpdateRangedCombat decides spacing and firing.
        if (context.EnableRangedStandoff && CreatureRangedAttack.IsRangedWeapon(agent.EquippedWeaponType))
        {
            UpdateRangedCombat(agent, context, targetId, targetPosition.Value, targetRadius, currentTick);
            return;
        }

        // Reached by melee creatures, and by ranged ones when standoff is disabled.
        bool inAttackRange = CreatureRangedAttack.IsRangedWeapon(agent.EquippedWeaponType)
            ? IsTargetWithinRangedRange(agent, targetPosition.Value, targetRadius)
            : MeleeGeometry.IsTargetInAIMeleeCapsule(
                new Vector2(agent.Position.X, agent.Position.Z),
                new Vector2(targetPosition.Value.X - agent.Position.X, targetPosition.Value.Z - agent.Position.Z),
                new Vector2(targetPosition.Value.X, targetPosition.Value.Z),
                agent.Agent.AttackRange,
                targetRadius);

        // Like the directed-strike branch, this path checks the attack cooldown and attack
        // blocking before starting a swing.
        if (inAttackRange && !agent.StatusEffects.IsAttackBlocked() && agent.State.AttackCooldownRemaining <= 0)
        {
            BeginAttackPhase(agent, targetPosition.Value, targetId, context, currentTick);
        }
        else
        {
            // An existing Chase state is left as it is, so a creature already chasing keeps that
            // state while closing in.
            if (agent.State.CurrentState != AIState.Chase && agent.State.CurrentState != AIState.Combat)
                context.TransitionState(agent, AIState.Combat, currentTick);

            context.UpdateFacingDirection(agent, targetPosition.Value);
            context.MoveAlongPath(agent, targetPosition.Value, currentTick);
        }
    }

    /// <summary>
    /// Returns true when the leash owns the agent this tick, and a LeashRange of zero or less
    /// disables it. For example, LeashRange 12 breaks beyond 12 horizontal units (144 squared), and
    /// the agent then walks home until within 2 units.
    /// </summary>
    private bool HandleLeash(AIAgentState agent, AIBehaviorContext context, int currentTick)
    {
        float leashRange = agent.Agent.LeashRange;
        if (leashRange <= 0f)
            return false;

        Vector3 guardPosition = agent.State.GuardPosition;
        Vector3 distanceFromGuard = agent.Position - guardPosition;
        distanceFromGuard.Y = 0f;
        float distanceSqFromGuard = distanceFromGuard.LengthSquared();

        if (_returningHome.Contains(agent.EntityId))
        {
            if (distanceSqFromGuard <= LeashArrivalDistance * LeashArrivalDistance)
            {
                _returningHome.Remove(agent.EntityId);
                context.ClearMovement(agent);
                return false;
            }

            context.MoveAlongPath(agent, guardPosition, currentTick);
            return true;
        }

        if (distanceSqFromGuard > leashRange * leashRange)
        {
            // With the target dropped, the agent starts over from FindNearestHostile once it is
            // home.
            ClearTarget(agent);
            _returningHome.Add(agent.EntityId);

            if (agent.State.CurrentState != AIState.Idle)
                context.TransitionState(agent, AIState.Idle, currentTick);

            context.MoveAlongPath(agent, guardPosition, currentTick);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns true while walking a patrol leg. It returns false during the pause window and on the
    /// arrival tick, so Update then idles the agent and clears its movement.
    /// </summary>
    private bool UpdateSentryPatrol(AIAgentState agent, AIBehaviorContext context, int currentTick)
    {
        if (_patrolPauseUntil.TryGetValue(agent.EntityId, out int pauseUntil) && currentTick < pauseUntil)
            return false;

        // A fresh waypoint is picked only after the previous one was consumed on arrival and the
        // pause has run out.
        if (!_patrolTargets.TryGetValue(agent.EntityId, out Vector3 patrolTarget))
        {
            patrolTarget = PickPatrolWaypoint(agent, context, currentTick);
            _patrolTargets[agent.EntityId] = patrolTarget;

            if (agent.State.CurrentState != AIState.Patrol)
                context.TransitionState(agent, AIState.Patrol, currentTick);
        }

        Vector3 distance = agent.Position - patrolTarget;
        distance.Y = 0f;
        if (distance.LengthSquared() <= SentryPatrolArriveDistanceSq)
        {
            _patrolTargets.Remove(agent.EntityId);
            // The pause draw is keyed by the current leg count and a scope constant different from
            // PickPatrolWaypoint's, so pause and waypoint draws are keyed separately.
            int legIndex = _patrolLegCounter.TryGetValue(agent.EntityId, out int leg) ? leg : 0;
            BrileTec.Simulation.Core.DeterministicRandomStream rng = context.Simulation.AuthoritativeRng.CreateScopedStream(
                1587150850u,
                currentTick,
                agent.ArenaIndex,
                agent.EntityId,
                legIndex);
            // The pause is 50 ticks plus a drawn fraction of 75. For example, a draw of 0.5 gives
            // 50 + 37 = 87 ticks.
            _patrolPauseUntil[agent.EntityId] = currentTick + 50 + (int)(rng.NextFloat() * 75.0f);
            if (agent.State.CurrentState != AIState.Idle)
                context.TransitionState(agent, AIState.Idle, currentTick);
            return false;
        }

        context.MoveAlongPath(agent, patrolTarget, currentTick, SentryPatrolSpeedScale);
        return true;
    }

    /// <summary>
    /// Advances the leg count and returns either the next authored waypoint or a random reachable
    /// point around the guard position.
    /// </summary>
    private Vector3 PickPatrolWaypoint(AIAgentState agent, AIBehaviorContext context, int currentTick)
    {
        Vector3 origin = agent.State.GuardPosition;
        float maxReach = agent.Agent.LeashRange;
        // The radius is 40% of LeashRange capped at 5, or 5 with no leash. For example, LeashRange
        // 10 gives min(5, 4) = 4.
        float radius = MathF.Min(SentryPatrolMaxRadius, maxReach > 0f ? maxReach * 0.4f : SentryPatrolMaxRadius);

        int leg = _patrolLegCounter.TryGetValue(agent.EntityId, out int current) ? current + 1 : 1;
        _patrolLegCounter[agent.EntityId] = leg;

        // Authored routes loop in order. Because leg starts at 1, legs 1, 2, 3 on a two-point
        // route map to indices 0, 1, 0.
        if (agent.AuthoredPatrol.Length > 0)
        {
            int index = (leg - 1) % agent.AuthoredPatrol.Length;
            return agent.AuthoredPatrol[index];
        }

        // The stream is keyed by tick, arena, entity and leg, so the same inputs give the same
        // waypoint.
        BrileTec.Simulation.Core.DeterministicRandomStream rng = context.Simulation.AuthoritativeRng.CreateScopedStream(
            1587150849u,
            currentTick,
            agent.ArenaIndex,
            agent.EntityId,
            leg);

        // The per-arena grid is tried first, then the shared one. With no grid at all, the first
        // candidate is accepted unchecked.
        NavigationGrid? grid = context.Simulation.GetGridForArena(agent.ArenaIndex) ?? context.Simulation.NavigationGrid;
        for (int attempt = 0; attempt < 10; attempt++)
        {
            float angle = rng.NextFloat() * MathF.PI * 2.0f;
            // Distance from guard is 1.5 plus a drawn fraction of max(0.5, radius - 1.5). With
            // radius 4 the span is 2.5, and a small radius still gets a span of 0.5.
            float dist = 1.5f + rng.NextFloat() * MathF.Max(0.5f, radius - 1.5f);
            // Y is set to 0 rather than the guard's height; arrival and leash checks ignore Y
            // anyway.
            Vector3 candidate = new Vector3(
                origin.X + MathF.Cos(angle) * dist,
                0f,
                origin.Z + MathF.Sin(angle) * dist);

            if (grid == null || grid.IsValidSpawnPosition(candidate.X, candidate.Z))
                return candidate;
        }

        // After 10 rejected candidates, the guard position itself becomes the waypoint.
        return origin;
    }

    /// <summary>
    /// A GuardPosition of exactly Vector3.Zero is treated as unset and replaced with the agent's
    /// current position, after which it stays fixed.
    /// </summary>
    private static void EnsureGuardPosition(AIAgentState agent)
    {
        AIStateComponent state = agent.State;
        if (state.GuardPosition == Vector3.Zero)
        {
            state.GuardPosition = agent.Position;
            agent.State = state;
        }
    }

    /// <summary>
    /// Used on search timeout and on leash break; stance and patrol data are left untouched.
    /// </summary>
    private static void ClearTarget(AIAgentState agent)
    {
        AIStateComponent state = agent.State;
        state.TargetEntityId = 0;
        state.LastKnownTargetPosition = Vector3.Zero;
        agent.State = state;
    }

    /// <summary>Update LastKnownTargetPosition and emit TargetChanged if the target ID changed.</summary>
    private static void UpdateTarget(AIAgentState agent, int targetId, Vector3 targetPosition, AIBehaviorContext context, int currentTick)
    {
        // The event fires only when the id differs, including first acquisition, in which case
        // previousTargetId is 0.
        AIStateComponent state = agent.State;
        if (state.TargetEntityId != targetId)
        {
            int previousTargetId = state.TargetEntityId;
            state.TargetEntityId = targetId;
            agent.State = state;
            context.TargetChangedEvents.Add(new AITargetChangedEvent(agent.EntityId, previousTargetId, targetId, currentTick));
        }

        // Reads agent.State again so the position write builds on the id change just stored.
        state = agent.State;
        state.LastKnownTargetPosition = targetPosition;
        agent.State = state;
    }

    /// <summary>
    /// Returns true if <paramref name="targetPosition"/> lies within the agent's vision range and vision cone.
    /// Without a configured range, AggroRange (or 8) is used; without a configured angle, a 180° forward cone.
    /// </summary>
    private static bool IsTargetVisible(AIAgentState agent, Vector3 targetPosition)
    {
        // Fall back to AggroRange, then to a sane default, when visual fields haven't been configured.
        float visionRange = agent.Agent.VisionRange;
        // For example, VisionRange 0 with AggroRange 0 gives 8 units, and VisionRange 0 with
        // AggroRange 12 gives 12.
        if (visionRange <= 0f)
            visionRange = agent.Agent.AggroRange <= 0f ? 8f : agent.Agent.AggroRange;

        Vector3 directionToTarget = targetPosition - agent.Position;
        directionToTarget.Y = 0f;
        float distanceSq = directionToTarget.LengthSquared();

        // A target practically on top of the agent counts as visible, which also avoids
        // normalizing a zero vector below.
        if (distanceSq < 0.0001f)
            return true;

        float distance = directionToTarget.Length();
        if (distance > visionRange)
            return false;

        float visionAngle = agent.Agent.VisionAngleDegrees <= 0f ? 180f : agent.Agent.VisionAngleDegrees;
        // The half-angle is what gets compared, so 180 admits everything within 90 degrees of
        // forward. For example, a target directly to the side gives dot 0 and angle 90, which is
        // visible at 180 but not at 120.
        visionAngle = System.Math.Clamp(visionAngle, 10f, 180f);

        Vector3 forward = agent.State.FacingDirection;
        // With no facing yet, the agent is assumed to face +Z.
        if (forward.LengthSquared() < 0.0001f)
            forward = Vector3.UnitZ;
        else
            forward = Vector3.Normalize(forward);

        Vector3 toTarget = Vector3.Normalize(directionToTarget);
        // Clamping keeps Acos valid when the dot product drifts just past ±1.
        float dot = System.Math.Clamp(Vector3.Dot(forward, toTarget), -1f, 1f);
        float angle = MathF.Acos(dot) * (180f / MathF.PI);

        return angle <= visionAngle * 0.5f;
    }

    /// <summary>
    /// Starts a normal swing, fixing direction, preset and style at this tick, then marks the agent
    /// Attack and announces it. ProcessAttackPhase handles the following ticks.
    /// </summary>
    private static void BeginAttackPhase(AIAgentState agent, Vector3 targetPosition, int targetId, AIBehaviorContext context, int currentTick)
    {
        Vector3 attackDirection = BrileTec.Simulation.Combat.MeleeGeometry.ResolveFacingToTarget(
            agent.Position,
            targetPosition,
            agent.State.FacingDirection);

        AttackStateComponent attack = agent.AttackPhase;
        CombatCore.Animation.CombatAnimationPreset attackPreset = AIMeleeAnimationResolver.ResolveAttackPreset(agent, context.Simulation);
        AttackStyleId attackStyle = CreatureRangedAttack.ResolveAttackStyle(agent, context, targetPosition);
        attack.BeginAttack(currentTick, attackDirection, targetId, attackPreset, attackStyle);
        agent.AttackPhase = attack;
        // Starting a swing releases any reserved ranged firing spot.
        RangedPositioning.ClearFiringSpot(agent);
        // Windup stats use full 3D distance, unlike the horizontal range checks.
        context.CombatStats.RecordWindup(
            CreatureRangedAttack.IsRangedWeapon(agent.EquippedWeaponType),
            Vector3.Distance(agent.Position, targetPosition));
        context.TransitionState(agent, AIState.Attack, currentTick);

        // Movement continues only when both the global switch and the agent's own flag allow it.
        if (!context.EnableMoveWhileAttacking || !agent.CanMoveWhileAttacking)
            context.ClearMovement(agent);

        // The duration is read back after BeginAttack, so it reflects the timings now stored on
        // the agent.
        context.AttackEvents.Add(new AIAttackEvent(
            agent.EntityId,
            targetId,
            attackDirection,
            agent.Agent.WeaponTemplateId,
            currentTick,
            agent.AttackPhase.TotalAttackDuration));
    }

    /// <summary>
    /// Starts the ground slam. It swaps in the slower boss timings before BeginAttack and sets
    /// PendingAbility, so ProcessAttackPhase applies the area slam instead of melee damage and
    /// restores the timings afterwards.
    /// </summary>
    private static void BeginSpecialAbility(AIAgentState agent, Vector3 targetPosition, int targetId,
        AIBehaviorContext context, int currentTick)
    {
        Vector3 attackDirection = targetPosition - agent.Position;
        // A near-zero direction falls back to the current facing. Unlike BeginAttackPhase, the Y
        // component is kept here.
        attackDirection = attackDirection.LengthSquared() > 0.0001f ? Vector3.Normalize(attackDirection) : agent.State.FacingDirection;

        AttackStateComponent attack = agent.AttackPhase;
        // Slow, readable animation for the special ability.
        attack.WindupTicks = BrileTec.Simulation.BossAbilityTuning.GroundSlamWindupTicks;
        attack.StrikeTicks = BrileTec.Simulation.BossAbilityTuning.GroundSlamStrikeTicks;
        attack.RecoveryTicks = BrileTec.Simulation.BossAbilityTuning.GroundSlamRecoveryTicks;
        attack.BeginAttack(currentTick, attackDirection, targetId,
            AIMeleeAnimationResolver.ResolveAttackPreset(agent, context.Simulation),
            AIMeleeAnimationResolver.ResolveAttackStyle(agent, context.Simulation));
        agent.AttackPhase = attack;
        agent.PendingAbility = SpecialAbilityId.GroundSlam;

        if (agent.State.CurrentState != AIState.Attack)
            context.TransitionState(agent, AIState.Attack, currentTick);
        // The slam always stops movement, regardless of move-while-attacking.
        context.ClearMovement(agent);

        context.AttackEvents.Add(new AIAttackEvent(agent.EntityId, targetId, attackDirection, agent.Agent.WeaponTemplateId, currentTick, agent.AttackPhase.TotalAttackDuration));
    }

    /// <summary>
    /// Drives attack phase progression while the agent is attacking.
    /// Keeps moving toward the locked target when move-while-attacking is enabled for that agent.
    /// </summary>
    private static void ProcessAttackPhase(AIAgentState agent, AIBehaviorContext context, int currentTick)
    {
        AttackStateComponent attack = agent.AttackPhase;
        // Damage is tied to leaving Strike, so it lands once per swing, on the tick the Strike
        // phase ends.
        if (attack.ShouldTransition(currentTick))
        {
            AttackPhase previousPhase = attack.CurrentPhase;
            attack.TransitionToNextPhase(currentTick);
            agent.AttackPhase = attack;

            if (previousPhase == AttackPhase.Strike)
            {
                // The ground slam replaces the single-target hit with a radius-4 area slam at 1.5x
                // AttackDamage plus a stun. For example, AttackDamage 20 gives 30.
                if (agent.PendingAbility == SpecialAbilityId.GroundSlam)
                {
                    // Knockdown AoE.
                    context.ApplyAreaSlam(agent, 4f,
                        agent.Agent.AttackDamage * 1.5f,
                        BrileTec.Simulation.BossAbilityTuning.GroundSlamStunTicks, currentTick);
                }
                else
                {
                    ApplyAttackDamage(agent, context, currentTick);
                }
            }

            if (attack.CurrentPhase == AttackPhase.Inactive)
            {
                // After a special ability, default timings return and the ability cooldown starts:
                // AbilityCooldownTicks when positive, else the boss default. Update compares
                // currentTick against this end tick.
                if (agent.PendingAbility != SpecialAbilityId.None)
                {
                    // Restore normal attack phase timings after the special ability.
                    AttackStateComponent attackReset = agent.AttackPhase;
                    attackReset.WindupTicks = AttackStateComponent.Default.WindupTicks;
                    attackReset.StrikeTicks = AttackStateComponent.Default.StrikeTicks;
                    attackReset.RecoveryTicks = AttackStateComponent.Default.RecoveryTicks;
                    agent.AttackPhase = attackReset;
                    agent.PendingAbility = SpecialAbilityId.None;
                    agent.AbilityCooldownEndTick = currentTick
                        + (agent.AbilityCooldownTicks > 0 ? agent.AbilityCooldownTicks : BrileTec.Simulation.BossAbilityTuning.BossCooldownTicks);
                }
                else if (context.EnableRangedStandoff && CreatureRangedAttack.IsRangedWeapon(agent.EquippedWeaponType))
                {
                    // Ranged standoff creatures rest for a resolved number of ticks after each
                    // shot. Other swings leave AttackCooldownRemaining unchanged here.
                    AIStateComponent state = agent.State;
                    state.AttackCooldownRemaining = CreatureRangedAttack.ResolveRestTicks(agent);
                    agent.State = state;
                }

                context.TransitionState(agent, AIState.Combat, currentTick);
            }
        }

        // Checks the updated local copy, so the phase just entered decides whether movement
        // continues. The agent never moves during Strike.
        if (context.EnableMoveWhileAttacking
            && agent.CanMoveWhileAttacking
            && attack.CurrentPhase != AttackPhase.Strike
            && attack.LockedTargetId != 0
            && context.Simulation.TryGetEntityPosition(attack.LockedTargetId, out Vector3 attackTargetPosition, agent.ArenaIndex))
        {
            context.MoveTowardEntity(agent, attack.LockedTargetId, attackTargetPosition, currentTick);
            context.UpdateFacingDirection(agent, attackTargetPosition);
        }
        else
        {
            context.ClearMovement(agent);
        }
    }

    /// <summary>
    /// Applies melee damage at the Strike phase.
    /// </summary>
    private static void ApplyAttackDamage(AIAgentState agent, AIBehaviorContext context, int currentTick)
    {
        // Each guard returns silently: no locked target, target not found in this arena, or
        // diplomacy forbids damage. A ranged weapon whose arrow fires on strike ends here without
        // melee damage.
        AttackStateComponent attack = agent.AttackPhase;
        int targetId = attack.LockedTargetId;
        if (targetId == 0)
            return;

        if (!context.Simulation.TryGetEntityPosition(targetId, out Vector3 targetPos, agent.ArenaIndex))
            return;

        if (!BrileTec.Simulation.Diplomacy.DiplomacyResolver.CanAgentDamageEntity(context.Simulation, agent, targetId))
            return;

        if (CreatureRangedAttack.TryFireArrowOnStrike(agent, context, targetPos, currentTick))
            return;

        // The capsule is aimed along the direction locked when the swing began, not the current
        // line to the target, so a target that moved sideways during windup can be missed.
        float targetRadius = context.Simulation.GetEntityRadius(targetId);
        bool hit = MeleeGeometry.IsTargetInAIMeleeCapsule(
            new System.Numerics.Vector2(agent.Position.X, agent.Position.Z),
            new System.Numerics.Vector2(attack.AttackDirection.X, attack.AttackDirection.Z),
            new System.Numerics.Vector2(targetPos.X, targetPos.Z),
            agent.Agent.AttackRange,
            targetRadius);

        if (!hit)
            return;

        // Strike event, queued damage, then knockback, all only on a capsule hit.
        context.DamageSystem.EmitSimulationEvent(BrileTec.Shared.Networking.SimulationEventPayload.AttackStrike(
            agent.EntityId,
            targetId,
            attack.ActiveAttackPreset,
            0f,
            false,
            false));

        context.DamageSystem.QueueDamage(
            targetId,
            agent.EntityId,
            agent.Agent.AttackDamage,
            context.ResolveDamageType(agent),
            DamageSourceKind.MeleeAttack,
            isDirectHit: true,
            AIMeleeAnimationResolver.ResolveImpactProfile(attack.ActiveAttackPreset));
        KnockbackUtility.ApplyAIMeleeContactKnockback(
            context.Simulation,
            agent,
            targetId,
            AttackImpulseProfile.AIMelee,
            currentTick);
    }

    /// <summary>
    /// Uses the base AttackRange, whereas UpdateRangedCombat fires within 1.5x the resolved weapon
    /// range.
    /// </summary>
    private static bool IsTargetWithinRangedRange(AIAgentState agent, Vector3 targetPos, float targetRadius)
    {
        return CreatureRangedAttack.IsTargetWithinRange(agent, targetPos, targetRadius, agent.Agent.AttackRange);
    }

    /// <summary>
    /// Chooses between backpedalling, firing, moving to a clear firing spot, approaching, or
    /// holding at standoff distance. Each branch sets state, movement and facing for this tick.
    /// </summary>
    private static void UpdateRangedCombat(
        AIAgentState agent,
        AIBehaviorContext context,
        int targetId,
        Vector3 targetPosition,
        float targetRadius,
        int currentTick)
    {
        float weaponRange = CreatureRangedAttack.ResolveRangedRange(agent);
        float standoff = RangedPositioning.StandoffDistance(weaponRange, agent.EntityId);
        Vector3 toT = targetPosition - agent.Position;
        toT.Y = 0f;
        float dist = toT.Length();

        // When crowded, the agent backs off at patrol speed while facing the target.
        // RetreatActivations counts only entries into Retreat, not every tick spent there.
        if (RangedPositioning.IsCrowded(dist, weaponRange))
        {
            if (agent.State.CurrentState != AIState.Retreat)
            {
                context.TransitionState(agent, AIState.Retreat, currentTick);
                context.CombatStats.RetreatActivations++;
            }

            Vector3 backTarget = RangedPositioning.BackpedalGoal(agent, targetPosition, standoff);
            context.MoveAlongPath(agent, backTarget, currentTick, SentryPatrolSpeedScale);
            context.UpdateFacingDirection(agent, targetPosition);
            return;
        }

        bool cooldownReady = !agent.StatusEffects.IsAttackBlocked() && agent.State.AttackCooldownRemaining <= 0;

        // Fires within 1.5x the weapon range. A wall in the way counts a blocked windup and looks
        // for a better spot.
        if (cooldownReady && CreatureRangedAttack.IsTargetWithinRange(agent, targetPosition, targetRadius, weaponRange * 1.5f))
        {
            if (CreatureRangedAttack.HasClearArrowPath(agent, context, targetPosition))
            {
                BeginAttackPhase(agent, targetPosition, targetId, context, currentTick);
                return;
            }

            context.CombatStats.RangedWindupsBlockedByWall++;
            // If no firing spot resolves, control falls through to the band and hold checks below.
            if (RangedPositioning.TryResolveFiringSpot(
                    agent, context, targetId, targetPosition, standoff, currentTick, out Vector3 firingSpot))
            {
                if (agent.State.CurrentState != AIState.Combat)
                    context.TransitionState(agent, AIState.Combat, currentTick);
                context.UpdateFacingDirection(agent, targetPosition);
                context.MoveAlongPath(agent, firingSpot, currentTick, 1f);
                context.CombatStats.RangedRepositions++;
                return;
            }
        }
        else if (RangedPositioning.HasPendingFiringSpot(agent, targetId, out Vector3 heldSpot))
        {
            // While unable to fire, a reserved spot for this target keeps the agent moving there
            // at full speed.
            if (agent.State.CurrentState != AIState.Combat)
                context.TransitionState(agent, AIState.Combat, currentTick);
            context.UpdateFacingDirection(agent, targetPosition);
            context.MoveAlongPath(agent, heldSpot, currentTick, 1f);
            return;
        }

        // Outside the standoff band, the agent closes in at full speed.
        if (RangedPositioning.IsBeyondBand(dist, standoff))
        {
            if (agent.State.CurrentState != AIState.Chase && agent.State.CurrentState != AIState.Combat)
                context.TransitionState(agent, AIState.Combat, currentTick);

            context.UpdateFacingDirection(agent, targetPosition);
            context.MoveAlongPath(agent, targetPosition, currentTick, 1f);
            return;
        }

        // Inside the band with nothing else to do, the agent stands still, faces the target and
        // counts one hold tick.
        if (agent.State.CurrentState != AIState.Combat)
            context.TransitionState(agent, AIState.Combat, currentTick);

        context.ClearMovement(agent);
        context.UpdateFacingDirection(agent, targetPosition);
        context.CombatStats.StandoffHoldTicks++;
    }

    /// <summary>
    /// Runs from the current target. With no target, or no position for it, the agent heads back to
    /// the guard position instead.
    /// </summary>
    private static void HandleFlee(AIAgentState agent, AIBehaviorContext context, int currentTick)
    {
        AIStateComponent state = agent.State;
        int threatId = state.TargetEntityId;
        if (threatId == 0 || !context.Simulation.TryGetEntityPosition(threatId, out Vector3 threatPosition, agent.ArenaIndex))
        {
            context.MoveAlongPath(agent, state.GuardPosition, currentTick);
            return;
        }

        Vector3 away = agent.Position - threatPosition;
        away.Y = 0f;
        if (away.LengthSquared() < 1e-4f)
            away = Vector3.UnitZ;
        else
            away = Vector3.Normalize(away);

        Vector3 toGuard = state.GuardPosition - agent.Position;
        toGuard.Y = 0f;
        Vector3 runDirection = away;
        // More than 1 unit from guard, the guard direction is blended in at half weight, so the
        // flight drifts toward home.
        if (toGuard.LengthSquared() > 1f)
            runDirection = Vector3.Normalize(away + Vector3.Normalize(toGuard) * 0.5f);

        // The flee goal lies half the leash range away but at least 6 units. For example,
        // LeashRange 20 gives 10 and LeashRange 8 gives 6.
        Vector3 fleeGoal = agent.Position + runDirection * MathF.Max(6f, agent.Agent.LeashRange * 0.5f);
        context.MoveAlongPath(agent, fleeGoal, currentTick);
    }

    /// <summary>
    /// Steps 3.5 units straight away from the threat at the slow patrol speed scale while still
    /// facing it.
    /// </summary>
    private static void HandleFightingRetreat(AIAgentState agent, Vector3 threatPosition, AIBehaviorContext context, int currentTick)
    {
        Vector3 away = agent.Position - threatPosition;
        away.Y = 0f;
        away = away.LengthSquared() < 1e-4f ? Vector3.UnitZ : Vector3.Normalize(away);
        Vector3 step = agent.Position + away * 3.5f;
        context.MoveAlongPath(agent, step, currentTick, SentryPatrolSpeedScale);
        context.UpdateFacingDirection(agent, threatPosition);
    }
}
