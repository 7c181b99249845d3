using System;
using System.Collections.Generic;
using System.Numerics;
using CombatCore.Determinism;
using BrileTec.Simulation.Core;
using CombatCore.Status;
using BrileTec.Shared.AI;
using BrileTec.Shared.Combat;
using BrileTec.Shared.Events;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Diplomacy;
using BrileTec.Simulation.Skills;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.AI.Behaviors;

/// <summary>
/// Creature brain for quadrupeds, beasts and bosses.
///
/// Responsibilities of this class:
/// - leash back to the guard point and, for world-anchored sentries, patrol around it;
/// - acquire targets through awareness range and a vision cone, search when sight is lost;
/// - engagement stance and courage drive where the creature goes;
/// - boss specials, ranged standoff and melee swings run through the agent's
///   <see cref="AttackStateComponent"/> (windup → strike → recovery), and the melee strike
///   resolves against the authored capsule (<see cref="MeleeGeometry"/>).
///
/// While a skill cast is pending, the creature keeps walking toward the cast target only when
/// the skill allows movement while casting.
/// </summary>
public sealed class CreatureBehavior : IAIBehavior
{
    private const float LeashArrivalDistance = 2f;
    private const float SentryPatrolMaxRadius = 5f;
    private const float SentryPatrolArriveDistanceSq = 1f;
    // Fraction of creature walk speed while patrolling — a Carapace ambles, never sprints.
    private const float SentryPatrolSpeedScale = 0.45f;
    /// <summary>
    /// A missing entry reads as Commit.
    /// </summary>
    private readonly Dictionary<int, CreatureStance> _stance = new();
    // Agents marked true are walking back to their guard point and must not
    // re-acquire the player until they arrive (prevents a leash/aggro ping-pong).
    private readonly HashSet<int> _returningHome = new();

    // Carapace statue patrol around the guard position.
    private readonly Dictionary<int, Vector3> _patrolTargets = new();
    private readonly Dictionary<int, int> _patrolPauseUntil = new();
    private readonly Dictionary<int, int> _patrolLegCounter = new();

    /// <summary>
    /// All five per-agent tables must be cleared together. Otherwise a reused id would inherit
    /// stance, homing, patrol goal, pause or leg count.
    /// </summary>
    public void ClearAgentData(int agentId)
    {
        _stance.Remove(agentId);
        _returningHome.Remove(agentId);
        _patrolTargets.Remove(agentId);
        _patrolPauseUntil.Remove(agentId);
        _patrolLegCounter.Remove(agentId);
    }

    private CreatureStance GetStance(AIAgentState agent) =>
        _stance.TryGetValue(agent.EntityId, out CreatureStance stance) ? stance : CreatureStance.Commit;

    private void SetStance(AIAgentState agent, CreatureStance stance) => _stance[agent.EntityId] = stance;

    public void Update(AIAgentState agent, AIBehaviorContext context, int currentTick)
    {
        // A skill cast is already in flight: the selector owns this tick's facing, phase and
        // movement, so none of the attack-phase / stance logic - which would overwrite the
        // cast's own direction or brake the agent - may run underneath it. The skill declares
        // whether the body keeps walking toward the cast target.
        if (agent.EnemySkills?.Pending is { } creatureCast)
        {
            // Walking during a cast needs the global flag, the agent flag, the skill's own
            // permission and a live target in this arena. Otherwise the body stops.
            if (context.EnableMoveWhileAttacking &&
                agent.CanMoveWhileAttacking &&
                context.Simulation.GameData.Skills.TryGetValue(creatureCast.SkillId, out var creatureCastDef) &&
                creatureCastDef.CanMoveWhileCasting &&
                context.Simulation.TryGetLiveEntityPosition(creatureCast.TargetId, out var creatureCastGoal, agent.ArenaIndex))
            {
                context.MoveTowardEntity(agent, creatureCast.TargetId, creatureCastGoal, currentTick);
            }
            else
            {
                context.ClearMovement(agent);
            }

            return;
        }

        AIStateComponent state = agent.State;
        // The timer does not advance while a cast is pending, because that branch returns first.
        // Search duration is measured against this timer.
        state.StateTimer++;
        agent.State = state;
        // Vector3.Zero doubles as "not set", so the first position seen here becomes home.
        EnsureGuardPosition(agent);

        // A beast locked on a corpse must notice inside one tick so a long
        // strike/recovery window cannot delay hand-off until the leash pass.
        context.TryAbandonWindupOnDeadTarget(agent, currentTick);

        // While a swing or slam is in progress, leash, targeting and stance are all skipped until
        // the attack returns to Idle.
        if (agent.AttackPhase.CurrentPhase != AttackPhase.Steady)
        {
            ProcessAttackPhase(agent, context, currentTick);
            return;
        }

        ControlDirective control = context.ApplyControlOverride(agent, currentTick, supportsAttack: true, out int overrideTargetId);
        if (control == ControlDirective.Handled) return;

        bool controlPursuit = control == ControlDirective.PursueAndStrike;
        // An override target replaces the current one and bypasses the leash for this tick.
        if (control is ControlDirective.PursueAndStrike or ControlDirective.Pursue)
        {
            state = agent.State;
            state.TargetEntityId = overrideTargetId;
            agent.State = state;
        }
        else if (HandleLeash(agent, context, currentTick))
        {
            // HandleLeash consumes the tick while the creature walks home;
            // normal acquisition resumes only once it has arrived.
            return;
        }

        int targetId = agent.State.TargetEntityId;
        // This remembers the target held before this tick. A creature counts as engaged only if it
        // keeps that same target.
        int sourceTargetId = targetId;
        Vector3? targetPosition = null;
        if (targetId > 0 && context.Simulation.TryGetLiveEntityPosition(targetId, out Vector3 trackedPosition, agent.ArenaIndex))
            targetPosition = trackedPosition;

        if (!targetPosition.HasValue)
        {
            // A lost or dead target falls back to the nearest hostile. That hostile is not
            // engaged, so the vision cone applies to it.
            targetId = context.FindNearestHostile(agent);
            if (targetId > 0 && context.Simulation.TryGetLiveEntityPosition(targetId, out Vector3 acquiredPosition, agent.ArenaIndex))
                targetPosition = acquiredPosition;
        }

        // Sight is only enforced when no control override is active.
        if (control == ControlDirective.None && targetPosition.HasValue &&
            !IsTargetVisible(agent, targetPosition.Value, isEngaged: targetId == sourceTargetId && sourceTargetId > 0))
            targetId = 0;

        // SearchIfUnseen may take over the tick and may change targetId.
        if (control == ControlDirective.None && context.SearchIfUnseen(agent, ref targetId, currentTick)) return;

        if (targetId == 0)
            targetPosition = null;

        // Patrol statues between legs instead of idling at the guard point.
        if (!targetPosition.HasValue)
        {
            // Only world-anchored creatures patrol. During a patrol pause the call returns false
            // and the creature idles below.
            if (agent.IsWorldAnchored && UpdateSentryPatrol(agent, context, currentTick))
                return;

            if (agent.State.CurrentState != AIState.Idle)
                context.TransitionState(agent, AIState.Idle, currentTick);
            context.ClearMovement(agent);
            return;
        }

        if (controlPursuit)
        {
            float pursuitRadius = context.Simulation.GetEntityRadius(targetId);
            // The capsule is aimed along the line to the target, not the current facing, when
            // deciding whether to start a swing.
            bool pursuitReach = CreatureRangedAttack.IsRangedWeapon(agent.EquippedWeaponType)
                ? IsTargetWithinRangedRange(agent, targetPosition.Value, pursuitRadius)
                : MeleeGeometry.IsTargetInAIMeleeCapsule(new Vector2(agent.Position.X, agent.Position.Z), new Vector2(targetPosition.Value.X - agent.Position.X, targetPosition.Value.Z - agent.Position.Z), new Vector2(targetPosition.Value.X, targetPosition.Value.Z), agent.Agent.AttackRange, pursuitRadius);
            if (pursuitReach && !agent.StatusEffects.IsAttackBlocked() && agent.State.AttackCooldownRemaining <= 0)
            {
                BeginAttackPhase(agent, targetPosition.Value, targetId, context, currentTick);
                return;
            }
            if (agent.State.CurrentState != AIState.Attack)
                context.TransitionState(agent, AIState.Attack, currentTick);
            context.UpdateFacingDirection(agent, targetPosition.Value);
            context.MoveAlongPath(agent, targetPosition.Value, currentTick);
            return;
        }

        bool isEngaged = targetId == sourceTargetId && sourceTargetId > 0;
        // This second check also requires CanObserve. A non-engaged target is dropped at once,
        // while an engaged one is searched for.
        if (!context.CanObserve(agent, targetId, out _) || !IsTargetVisible(agent, targetPosition.Value, isEngaged))
        {
            if (!isEngaged)
            {
                ClearTarget(agent);
                if (agent.State.CurrentState != AIState.Idle)
                    context.TransitionState(agent, AIState.Idle, currentTick);
                context.ClearMovement(agent);
                return;
            }

            if (agent.State.CurrentState != AIState.Searching)
                context.TransitionState(agent, AIState.Searching, currentTick);
            // The search walks to the last position recorded by UpdateTarget, or to Vector3.Zero
            // if ClearTarget ran.
            context.MoveAlongPath(agent, agent.State.LastKnownTargetPosition, currentTick);

            // When the search times out, the target and its last known position are cleared, and
            // the creature idles.
            if (agent.State.StateTimer >= agent.Agent.SearchDurationTicks)
            {
                ClearTarget(agent);
                context.TransitionState(agent, AIState.Idle, currentTick);
            }
            return;
        }

        UpdateTarget(agent, targetId, targetPosition.Value, context, currentTick);

        float targetRadius = context.Simulation.GetEntityRadius(targetId);

        // A boss may advance into its next phase before choosing an attack.
        if (context.EnableCreatureAbilities && agent.Ability != SpecialAbilityId.None)
            context.TryEnterBossPhase(agent, currentTick);

        if (context.EnableCreatureAbilities &&
            agent.Ability != SpecialAbilityId.None &&
            agent.State.AttackCooldownRemaining <= 0 &&
            currentTick >= agent.AbilityCooldownEndTick &&
            !agent.StatusEffects.IsAttackBlocked())
        {
            // Boss specials run through the same attack phases as a melee
            // swing once the target is close enough.
            Vector3 toTarget = targetPosition.Value - agent.Position;
            toTarget.Y = 0f;
            // Slams trigger within 5.5 units on the ground plane, ignoring height.
            if (toTarget.Length() <= 5.5f)
            {
                BeginSpecialAbility(agent, targetPosition.Value, targetId, context, currentTick);
                return;
            }
        }

        // The boss special is tried before enemy skills, so a ready slam in range takes
        // precedence.
        if (context.EnemySkills?.TryBegin(agent, context, targetId, currentTick) == true)
        {
            return;
        }

        // After skills: a combat skill declares intent first, then
        // the stance plan may close in.
        if (context.EnableEngagementStance)
        {
            float reach = MeleeGeometry.ResolveAIMeleeReach(agent.EquippedWeaponType,
                agent.Agent.AttackRange, targetRadius);
            EngagementFacts facts = context.BuildEngagementFacts(agent, targetId,
                targetPosition.Value, reach);
            // The planner receives the previous stance, which is Commit when none is stored, so
            // its choice can depend on history.
            CreatureStance stance = EngagementPlanner.Select(in facts, GetStance(agent));
            SetStance(agent, stance);
            // The planner's own choice is stored above, so Flee carries over as the previous
            // stance next tick. For this tick's movement it acts like a fighting retreat.
            if (stance == CreatureStance.Flee) stance = CreatureStance.FightingRetreat;

            CouragePhase phase = context.Courage.Advance(agent, context.Simulation,
                stance == CreatureStance.FightingRetreat,
                Vector3.Distance(agent.Position, targetPosition.Value), reach, currentTick);
            // Retreat is only kept while courage is Scared. Otherwise the creature holds and
            // fights.
            if (phase != CouragePhase.Scared && stance == CreatureStance.FightingRetreat)
                stance = CreatureStance.Commit;

            if (stance == CreatureStance.FightingRetreat)
            {
                context.TransitionState(agent, AIState.Retreat, currentTick);
                HandleFightingRetreat(agent, targetPosition.Value, context, currentTick);
                return;
            }

            // Commit and Disengage both fall through: holding the fight is a legitimate
            // choice, and ranged obligation outranks a beast's wish to circle.
        }

        if (context.EnableRangedStandoff && CreatureRangedAttack.IsRangedWeapon(agent.EquippedWeaponType))
        {
            // With standoff enabled, a ranged creature never reaches the melee range check below.
            UpdateRangedCombat(agent, context, targetId, targetPosition.Value, targetRadius, currentTick);
            return;
        }

        bool isTargetInRange = CreatureRangedAttack.IsRangedWeapon(agent.EquippedWeaponType)
            ? IsTargetWithinRangedRange(agent, targetPosition.Value, targetRadius)
            : MeleeGeometry.IsTargetInAIMeleeCapsule(new Vector2(agent.Position.X, agent.Position.Z), new Vector2(targetPosition.Value.X - agent.Position.X, targetPosition.Value.Z - agent.Position.Z), new Vector2(targetPosition.Value.X, targetPosition.Value.Z), agent.Agent.AttackRange, targetRadius);

        if (isTargetInRange && !agent.StatusEffects.IsAttackBlocked() && agent.State.AttackCooldownRemaining <= 0)
        {
            BeginAttackPhase(agent, targetPosition.Value, targetId, context, currentTick);
            return;
        }

        // Combat is kept rather than downgraded to Approaching.
        if (agent.State.CurrentState != AIState.Attack && agent.State.CurrentState != AIState.Chase)
            context.TransitionState(agent, AIState.Chase, currentTick);

        context.UpdateFacingDirection(agent, targetPosition.Value);
        context.MoveAlongPath(agent, targetPosition.Value, currentTick);
    }

    /// <summary>
    /// Enforce <see cref="AIAgent.LeashRange"/>. Returns true when this tick
    /// is consumed by leash handling (returning home, or fresh leash cleanup). Falls back
    /// to false when the leash is disabled or the agent may re-acquire.
    /// </summary>
    private bool HandleLeash(AIAgentState agent, AIBehaviorContext context, int currentTick)
    {
        float leashRange = agent.Agent.LeashRange;
        // A leash of zero or less disables leashing entirely.
        if (leashRange <= 0f)
            return false;

        Vector3 home = agent.State.GuardPosition;
        Vector3 toHome = agent.Position - home;
        // Distance to home ignores height.
        toHome.Y = 0f;
        float distSq = toHome.LengthSquared();

        // Once flagged, the creature keeps walking home even after it re-enters the leash radius.
        // It only stops when it comes within 2 units.
        if (_returningHome.Contains(agent.EntityId))
        {
            // This compares squared distances: within 2 units means distSq is 4 or less.
            if (distSq <= LeashArrivalDistance * LeashArrivalDistance)
            {
                // Arrived home — stand down and allow acquisition again.
                _returningHome.Remove(agent.EntityId);
                context.ClearMovement(agent);
                return false;
            }

            context.MoveAlongPath(agent, home, currentTick);
            return true;
        }

        // While within the leash radius, normal behavior continues.
        if (distSq <= leashRange * leashRange)
            return false;

        // Crossing the leash drops the target before the return starts, so the creature walks home
        // without a target.
        ClearTarget(agent);
        _returningHome.Add(agent.EntityId);
        if (agent.State.CurrentState != AIState.Idle)
            context.TransitionState(agent, AIState.Idle, currentTick);
        context.MoveAlongPath(agent, home, currentTick);
        return true;
    }

    /// <summary>
    /// Walk a short deterministic loop inside <see cref="SentryPatrolMaxRadius"/>
    /// (capped by the leash) around the Carapace's guard position. Short pauses between legs
    /// make the statue read as a sentry instead of robotic back-and-forth.
    /// </summary>
    private bool UpdateSentryPatrol(AIAgentState agent, AIBehaviorContext context, int currentTick)
    {
        // A false return during the pause lets the caller switch to Idle and stop the creature.
        if (_patrolPauseUntil.TryGetValue(agent.EntityId, out int resumeTick) && currentTick < resumeTick)
            return false;

        if (!_patrolTargets.TryGetValue(agent.EntityId, out Vector3 goal))
        {
            // A waypoint is picked only when none is stored. Arrival removes it, so each leg picks
            // exactly once.
            goal = PickPatrolWaypoint(agent, context, currentTick);
            _patrolTargets[agent.EntityId] = goal;
            if (agent.State.CurrentState != AIState.Wander)
                context.TransitionState(agent, AIState.Wander, currentTick);
        }

        Vector3 delta = agent.Position - goal;
        delta.Y = 0f;
        // Arrival means within 1 unit on the ground plane.
        if (delta.LengthSquared() <= SentryPatrolArriveDistanceSq)
        {
            _patrolTargets.Remove(agent.EntityId);
            int leg = _patrolLegCounter.TryGetValue(agent.EntityId, out int prevLeg) ? prevLeg : 0;
            // This stream is salted differently from the waypoint stream. Keying it by tick,
            // arena, entity and leg gives each arrival its own repeatable pause.
            DeterministicRandomStream pauseRng = context.Simulation.AuthoritativeRng
                .CreateScopedStream(0x5E9A0002u, currentTick, agent.ArenaIndex, agent.EntityId, leg);
            // The pause lasts 50 ticks plus up to 74 more, since the draw is scaled by 75 and
            // truncated. A draw of 0.5 gives 50 + 37 = 87 ticks.
            _patrolPauseUntil[agent.EntityId] = currentTick + 50 + (int)(pauseRng.NextFloat() * 75f);
            if (agent.State.CurrentState != AIState.Idle)
                context.TransitionState(agent, AIState.Idle, currentTick);
            return false;
        }

        context.MoveAlongPath(agent, goal, currentTick, SentryPatrolSpeedScale);
        return true;
    }

    /// <summary>
    /// Deterministic sentry bounce. Uses the authored patrol route when the spawn provides one;
    /// otherwise samples within the patrol radius, gated on valid spawn positions.
    /// </summary>
    private Vector3 PickPatrolWaypoint(AIAgentState agent, AIBehaviorContext context, int currentTick)
    {
        Vector3 home = agent.State.GuardPosition;
        float leashRange = agent.Agent.LeashRange;
        // The radius is the smaller of 5 and 40% of the leash, so a patrol stays well inside the
        // leash. Leash 10 gives 4 and leash 20 gives 5. With the leash disabled the radius is 5.
        float patrolRadius = MathF.Min(SentryPatrolMaxRadius,
            leashRange > 0f ? leashRange * 0.4f : SentryPatrolMaxRadius);

        // The leg number starts at 1 and advances on every pick, authored or sampled. It seeds
        // both random streams, so each leg draws fresh values.
        int leg = _patrolLegCounter.TryGetValue(agent.EntityId, out int prevLeg) ? prevLeg + 1 : 1;
        _patrolLegCounter[agent.EntityId] = leg;

        if (agent.AuthoredPatrol.Length != 0)
            return agent.AuthoredPatrol[(leg - 1) % agent.AuthoredPatrol.Length];

        DeterministicRandomStream rng = context.Simulation.AuthoritativeRng
            .CreateScopedStream(0x5E9A0001u, currentTick, agent.ArenaIndex, agent.EntityId, leg);

        NavigationGrid? grid = context.Simulation.GetGridForArena(agent.ArenaIndex)
            ?? context.Simulation.NavigationGrid;

        for (int attempt = 0; attempt < 10; attempt++)
        {
            float angle = rng.NextFloat() * (MathF.PI * 2f);
            // Candidates never land closer than 1.5 units to home. With patrolRadius 4 the
            // distance is 1.5 to 4. With a radius at or below 2 the spread floors at 0.5, so
            // points fall 1.5 to 2 units out, even past the radius.
            float dist = 1.5f + rng.NextFloat() * MathF.Max(0.5f, patrolRadius - 1.5f);
            Vector3 candidate = new(
                home.X + MathF.Cos(angle) * dist,
                0f,
                home.Z + MathF.Sin(angle) * dist);
            // Without a navigation grid, the first sample is accepted unchecked.
            if (grid is null || grid.IsValidSpawnPosition(candidate.X, candidate.Z))
                return candidate;
        }

        // If all ten samples fail the spawn check, the creature walks back to its guard position.
        return home;
    }

    private static void EnsureGuardPosition(AIAgentState agent)
    {
        AIStateComponent state = agent.State;
        if (state.GuardPosition == Vector3.Zero)
        {
            state.GuardPosition = agent.Position;
            agent.State = state;
        }
    }

    private static void ClearTarget(AIAgentState agent)
    {
        AIStateComponent state = agent.State;
        state.TargetEntityId = 0;
        state.LastKnownTargetPosition = Vector3.Zero;
        agent.State = state;
    }

    private static void UpdateTarget(AIAgentState agent, int targetId, Vector3 targetPosition, AIBehaviorContext context, int currentTick)
    {
        AIStateComponent state = agent.State;
        if (state.TargetEntityId != targetId)
        {
            int previous = state.TargetEntityId;
            state.TargetEntityId = targetId;
            agent.State = state;
            context.TargetChangedEvents.Add(new AITargetChangedEvent(agent.EntityId, previous, targetId, currentTick));
        }

        state = agent.State;
        state.LastKnownTargetPosition = targetPosition;
        agent.State = state;
    }

    private static bool IsTargetVisible(AIAgentState agent, Vector3 targetPosition, bool isEngaged)
    {
        float awarenessRange = MathF.Max(agent.Agent.AggroRange, 0f);
        float visionRange = agent.Agent.VisionRange;
        // Without a vision range, sight falls back to the awareness range. If both are unset, it
        // uses 8 units.
        if (visionRange <= 0f)
            visionRange = awarenessRange <= 0f ? 8f : awarenessRange;

        float perceptionRange = MathF.Max(visionRange, awarenessRange);
        Vector3 toTarget = targetPosition - agent.Position;
        toTarget.Y = 0f;
        // A target at the same spot is always visible. This also avoids normalizing a zero vector
        // below.
        if (toTarget.LengthSquared() < 0.0001f)
            return true;

        float distance = toTarget.Length();
        if (distance > perceptionRange)
            return false;

        // Within the raw awareness radius the creature feels the player; beyond it the
        // creature has to *see* them, so the cone applies.
        if (distance <= awarenessRange)
            return true;

        // A creature that already has this player as its live target cannot lose sight of
        // them behind its own flank.
        if (isEngaged)
            return true;

        // An unset angle means 180 degrees. After the clamp, the arc is 10 to 180 degrees.
        float configuredAngle = agent.Agent.VisionAngleDegrees <= 0f
            ? 180f
            : agent.Agent.VisionAngleDegrees;
        configuredAngle = Math.Clamp(configuredAngle, 10f, 180f);

        Vector3 forward = agent.State.FacingDirection;
        // With no facing, the cone points along +Z.
        if (forward.LengthSquared() < 0.0001f)
            forward = Vector3.UnitZ;
        else
            forward = Vector3.Normalize(forward);

        Vector3 toTargetNormalized = Vector3.Normalize(toTarget);
        float alignment = Math.Clamp(Vector3.Dot(forward, toTargetNormalized), -1f, 1f);
        // Converts radians to degrees.
        float angleDegrees = MathF.Acos(alignment) * 57.2957795f;

        // Cone is authored for the whole sight arc; distance inside the cone is unchanged.
        return angleDegrees <= configuredAngle * 0.5f;
    }

    private static void BeginAttackPhase(AIAgentState agent, Vector3 targetPosition, int targetId, AIBehaviorContext context, int currentTick)
    {
        // The swing only begins once the locomotion brake for the attack is applied.
        if (!ActorLocomotionPolicy.BrakeForAttack(agent))
        {
            return;
        }

        Vector3 attackDir = MeleeGeometry.ResolveFacingToTarget(agent.Position, targetPosition, agent.State.FacingDirection);
        AttackStateComponent attackState = agent.AttackPhase;
        CombatCore.Animation.CombatAnimationPreset attackPreset = AIMeleeAnimationResolver.ResolveAttackPreset(agent, context.Simulation);
        BrileTec.Simulation.Combat.AttackStyleId selectedStyle =
            CreatureRangedAttack.ResolveAttackStyle(agent, context, targetPosition, currentTick);
        if (!LimbInjuryRuntime.CanAttack(agent))
        {
            return;
        }
        CreatureTraitRuntime.PrepareOrdinaryAttack(agent, ref attackState);
        attackState.BeginAttack(currentTick, attackDir, targetId, attackPreset, selectedStyle);
        agent.AttackPhase = attackState;
        // Starting a shot ends any committed detour to a firing spot.
        RangedPositioning.ClearFiringSpot(agent);
        context.CombatStats.RecordWindup(CreatureRangedAttack.IsRangedWeapon(agent.EquippedWeaponType), System.Numerics.Vector3.Distance(agent.Position, targetPosition));
        context.TransitionState(agent, AIState.Attack, currentTick);
        // The body stops unless the feature flag and the agent both allow moving during the
        // attack.
        if (!context.EnableMoveWhileAttacking || !agent.CanMoveWhileAttacking) context.ClearMovement(agent);
        context.AttackEvents.Add(new AIAttackEvent(agent.EntityId, targetId, attackDir, agent.Agent.WeaponTemplateId, currentTick, agent.AttackPhase.TotalAttackDuration));
    }

    private static void BeginSpecialAbility(AIAgentState agent, Vector3 targetPosition, int targetId, AIBehaviorContext context, int currentTick)
    {
        // Boss slams apply the same locomotion brake as every other swing
        // before the strike frame lands.
        if (!ActorLocomotionPolicy.BrakeForAttack(agent))
        {
            return;
        }

        Vector3 dir = targetPosition - agent.Position;
        // A target on top of the creature falls back to the current facing.
        dir = dir.LengthSquared() > 0.0001f ? Vector3.Normalize(dir) : agent.State.FacingDirection;
        AttackStateComponent attackState = agent.AttackPhase;
        // The slam overrides the phase lengths. They are restored to the defaults when the attack
        // returns to Idle.
        attackState.WindupTicks = BossAbilityTuning.GroundSlamWindupTicks;
        attackState.StrikeTicks = BossAbilityTuning.GroundSlamStrikeTicks;
        attackState.RecoveryTicks = BossAbilityTuning.GroundSlamRecoveryTicks;
        attackState.BeginAttack(
            currentTick,
            dir,
            targetId,
            AIMeleeAnimationResolver.ResolveAttackPreset(agent, context.Simulation),
            AIMeleeAnimationResolver.ResolveAttackStyle(agent, context.Simulation));
        agent.AttackPhase = attackState;
        // This flag makes the strike frame resolve as an area slam instead of ordinary damage.
        agent.PendingAbility = SpecialAbilityId.GroundSlam;
        if (agent.State.CurrentState != AIState.Attack)
            context.TransitionState(agent, AIState.Attack, currentTick);
        context.ClearMovement(agent);
        context.AttackEvents.Add(new AIAttackEvent(agent.EntityId, targetId, dir, agent.Agent.WeaponTemplateId, currentTick, agent.AttackPhase.TotalAttackDuration));
    }

    private static void ProcessAttackPhase(AIAgentState agent, AIBehaviorContext context, int currentTick)
    {
        CreatureTraitRuntime.Track(agent, context, currentTick);
        AttackStateComponent state = agent.AttackPhase;
        // At most one phase transition happens per tick.
        if (state.ShouldTransition(currentTick))
        {
            AttackPhase previousPhase = state.CurrentPhase;
            state.TransitionToNextPhase(currentTick);
            agent.AttackPhase = state;

            // Damage lands as the Strike phase ends, not when it begins.
            if (previousPhase == AttackPhase.Strike)
            {
                // Boss specials resolve their area slam on the strike frame.
                if (agent.PendingAbility == SpecialAbilityId.GroundSlam)
                {
                    // The slam uses a 4-unit radius and deals 1.5 times attack damage, so 20
                    // damage becomes 30.
                    context.ApplyAreaSlam(agent, 4f, agent.Agent.AttackDamage * 1.5f, BossAbilityTuning.GroundSlamStunTicks, currentTick);
                }
                else
                {
                    ApplyAttackDamage(agent, context, currentTick);
                }
            }

            if (state.CurrentPhase == AttackPhase.Steady)
            {
                if (agent.PendingAbility != SpecialAbilityId.None)
                {
                    AttackStateComponent abilityState = agent.AttackPhase;
                    // This undoes the slam's custom durations so the next ordinary swing uses the
                    // defaults.
                    abilityState.WindupTicks = AttackStateComponent.Default.WindupTicks;
                    abilityState.StrikeTicks = AttackStateComponent.Default.StrikeTicks;
                    abilityState.RecoveryTicks = AttackStateComponent.Default.RecoveryTicks;
                    agent.AttackPhase = abilityState;
                    agent.PendingAbility = SpecialAbilityId.None;
                    // The agent's own cooldown is used when positive. Otherwise the shared boss
                    // cooldown applies.
                    agent.AbilityCooldownEndTick = currentTick + (agent.AbilityCooldownTicks > 0 ? agent.AbilityCooldownTicks : BossAbilityTuning.BossCooldownTicks);
                }
                else if (context.EnableRangedStandoff && CreatureRangedAttack.IsRangedWeapon(agent.EquippedWeaponType))
                {
                    // A ranged creature rests before loading its next shot.
                    AIStateComponent cooldownState = agent.State;
                    // Only ranged creatures get a rest here. Melee swings set no cooldown in this
                    // method.
                    cooldownState.AttackCooldownRemaining = CreatureRangedAttack.ResolveRestTicks(agent, context);
                    agent.State = cooldownState;
                }

                context.TransitionState(agent, AIState.Chase, currentTick);
            }
        }

        // An agent allowed to move while attacking keeps walking toward its
        // locked target outside the strike frame.
        if (context.EnableMoveWhileAttacking &&
            agent.CanMoveWhileAttacking &&
            state.CurrentPhase != AttackPhase.Strike &&
            state.LockedTargetId != 0 &&
            context.Simulation.TryGetLiveEntityPosition(state.LockedTargetId, out Vector3 targetPos, agent.ArenaIndex))
        {
            context.MoveTowardEntity(agent, state.LockedTargetId, targetPos, currentTick);
            context.UpdateFacingDirection(agent, targetPos);
            return;
        }

        context.ClearMovement(agent);
    }

    private static void ApplyAttackDamage(AIAgentState agent, AIBehaviorContext context, int currentTick)
    {
        AttackStateComponent state = agent.AttackPhase;
        int targetId = state.LockedTargetId;
        // Zero means no locked target, so nothing resolves.
        if (targetId == 0) return;

        if (!context.Simulation.TryGetLiveEntityPosition(targetId, out Vector3 targetPos, agent.ArenaIndex)) return;
        // The diplomacy check runs before either an arrow or a melee hit.
        if (!DiplomacyResolver.CanAgentDamageEntity(context.Simulation, agent, targetId)) return;

        // A ranged strike fires an arrow instead of resolving the melee capsule.
        if (CreatureRangedAttack.TryFireArrowOnStrike(agent, context, targetPos, currentTick))
        {
            return;
        }

        float targetRadius = context.Simulation.GetEntityRadius(targetId);
        // As for beasts, the strike resolves against the authored cone/reach
        // along the attack direction committed at begin - no plain distance check.
        bool isTargetInRange = MeleeGeometry.IsTargetInAIMeleeCapsule(
            new Vector2(agent.Position.X, agent.Position.Z),
            new Vector2(state.AttackDirection.X, state.AttackDirection.Z),
            new Vector2(targetPos.X, targetPos.Z),
            agent.Agent.AttackRange,
            targetRadius);

        if (!isTargetInRange) return;

        context.DamageSystem.EmitSimulationEvent(SimulationEventPayload.AttackStrike(agent.EntityId, targetId, state.ActiveAttackPreset));
        context.DamageSystem.QueueDamage(
            targetId,
            agent.EntityId,
            agent.Agent.AttackDamage,
            context.ResolveDamageType(agent),
            DamageSourceKind.Creature,
            true,
            impactProfile: AIMeleeAnimationResolver.ResolveImpactProfile(state.ActiveAttackPreset));

        // Knockback is applied only after a hit that passed the capsule check.
        KnockbackUtility.ApplyAIMeleeContactKnockback(
            context.Simulation,
            agent,
            targetId,
            AttackImpulseProfile.AIMelee,
            currentTick);
    }

    private static bool IsTargetWithinRangedRange(AIAgentState agent, Vector3 targetPos, float targetRadius)
        => CreatureRangedAttack.IsTargetWithinRange(agent, targetPos, targetRadius, agent.Agent.AttackRange);

    // A ranged creature lives on a ring around its prey. Too close it
    // backpedals; inside its legal reach it holds and loads; outside it closes to the
    // edge of the band instead of tracking to point-blank range.
    private static void UpdateRangedCombat(AIAgentState agent, AIBehaviorContext context, int targetId, Vector3 targetPosition, float targetRadius, int currentTick)
    {
        float reach = CreatureRangedAttack.ResolveRangedRange(agent);
        // Standoff distance depends on the entity id, so shooters on the same target can hold
        // different rings.
        float standoff = RangedPositioning.StandoffDistance(reach, agent.EntityId);

        Vector3 delta = targetPosition - agent.Position;
        delta.Y = 0f;
        float distance = delta.Length();

        // Being crowded is checked first and overrides firing, even when a shot is ready.
        if (RangedPositioning.IsCrowded(distance, reach))
        {
            if (agent.State.CurrentState != AIState.Retreat)
            {
                context.TransitionState(agent, AIState.Retreat, currentTick);
                context.CombatStats.RetreatActivations++;
            }
            Vector3 backOff = RangedPositioning.BackpedalGoal(agent, targetPosition, standoff);
            context.MoveAlongPath(agent, backOff, currentTick, AiRetreatTuning.ResolveBackpedalScale(agent));
            context.UpdateFacingDirection(agent, targetPosition);
            return;
        }

        bool readyToFire = !agent.StatusEffects.IsAttackBlocked() && agent.State.AttackCooldownRemaining <= 0;
        // A shot may begin out to 1.5 times reach. A reach of 10 allows a windup at up to 15
        // units.
        if (readyToFire && CreatureRangedAttack.IsTargetWithinRange(agent, targetPosition, targetRadius, reach * 1.5f))
        {
            if (CreatureRangedAttack.HasClearArrowPath(agent, context, targetPosition, null))
            {
                BeginAttackPhase(agent, targetPosition, targetId, context, currentTick);
                return;
            }

            // A blocked shot is counted even when no firing spot can be found. Control then falls
            // through to the band checks.
            context.CombatStats.RangedWindupsBlockedByWall++;
            if (RangedPositioning.TryResolveFiringSpot(agent, context, targetId, targetPosition, standoff, currentTick, out Vector3 cutoff))
            {
                // A wall stood between the shooter and its prey as the cooldown
                // cleared - it walks around the wall to the firing spot it chose.
                if (agent.State.CurrentState != AIState.Chase)
                    context.TransitionState(agent, AIState.Chase, currentTick);
                context.UpdateFacingDirection(agent, targetPosition);
                context.MoveAlongPath(agent, cutoff, currentTick);
                context.CombatStats.RangedRepositions++;
                return;
            }
        }
        else if (RangedPositioning.HasPendingFiringSpot(agent, targetId, out Vector3 pending))
        {
            // While not ready to fire, keep walking to the firing spot committed
            // after a blocked shot.
            if (agent.State.CurrentState != AIState.Chase)
                context.TransitionState(agent, AIState.Chase, currentTick);
            context.UpdateFacingDirection(agent, targetPosition);
            context.MoveAlongPath(agent, pending, currentTick);
            return;
        }

        // Beyond the band, the shooter moves straight toward the target. Movement stops again once
        // it is inside the band.
        if (RangedPositioning.IsBeyondBand(distance, standoff))
        {
            if (agent.State.CurrentState != AIState.Attack && agent.State.CurrentState != AIState.Chase)
                context.TransitionState(agent, AIState.Chase, currentTick);
            context.UpdateFacingDirection(agent, targetPosition);
            context.MoveAlongPath(agent, targetPosition, currentTick);
            return;
        }

        // Inside the band, the shooter holds position and faces the prey. Each tick here counts as
        // one hold tick.
        if (agent.State.CurrentState != AIState.Chase)
            context.TransitionState(agent, AIState.Chase, currentTick);
        context.ClearMovement(agent);
        context.UpdateFacingDirection(agent, targetPosition);
        context.CombatStats.StandoffHoldTicks++;
    }

    private static void HandleFightingRetreat(AIAgentState agent, Vector3 threatPosition, AIBehaviorContext context, int currentTick)
    {
        Vector3 away = agent.Position - threatPosition;
        away.Y = 0f;
        // When the threat is at the same spot, the creature retreats along +Z.
        away = away.LengthSquared() < 0.0001f ? Vector3.UnitZ : Vector3.Normalize(away);
        // The goal is recomputed 3.5 units away every tick, so the creature keeps backing off
        // while facing the threat.
        Vector3 goal = agent.Position + away * 3.5f;
        context.MoveAlongPath(agent, goal, currentTick, AiRetreatTuning.ResolveBackpedalScale(agent));
        context.UpdateFacingDirection(agent, threatPosition);
    }
}
