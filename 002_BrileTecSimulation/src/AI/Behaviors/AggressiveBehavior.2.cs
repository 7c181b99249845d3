/*
 * Drives one AI agent per tick: it picks a target, then chooses whether to attack, chase, retreat,
 * orbit, or hold a squad position. Update is the entry point. While an attack is already running,
 * Update hands off to ProcessAttackPhase, which advances the attack phases and applies damage, or
 * the ground slam, when the Strike phase ends. Target choice takes the first hit from this chain:
 * control override, morale avenge, ally avenge, follower target, squad target. Ranged weapons with
 * standoff enabled go through UpdateRangedCombat, while MoveAwayFrom and OrbitAround turn intents
 * into movement with walkability fallbacks. Orbit angle, retreat end tick and stance live in
 * dictionaries keyed by entity id, shared by every agent this instance serves, and ClearAgentData
 * drops them.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using CombatCore.Attacks;
using BrileTec.Shared.AI;
using BrileTec.Shared.Events;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Diplomacy;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.AI.Behaviors;

/// <summary>
/// Aggressive AI - chases and attacks enemies on sight.
/// Uses smooth movement and proper animation.
/// </summary>
public sealed class AggressiveBehavior : IAIBehavior
{
    // Orbit state for attack positioning
    readonly Dictionary<int, float> _orbitAngles = new();
    /// <summary>
    /// Per-agent orbit angles live in _orbitAngles, which is only emptied by ClearAgentData, so an
    /// agent resumes its old angle even after switching targets. At 0.06 rad per OrbitAround call,
    /// a full circle takes about 105 calls (2π / 0.06 ≈ 104.7).
    /// </summary>
    static readonly float OrbitAngleSpeed = 0.06f; // radians per step while orbiting
    /// <summary>
    /// Safe distance is meleeReach × 1.8 × the per-entity standoff factor; a reach of 2 gives 3.6
    /// before that factor.
    /// </summary>
    const float SafeDistanceMultiplier = 1.8f;
    /// <summary>
    /// While fighting, a temporary squad stance is kept alive for at least 150 ticks past the
    /// current tick.
    /// </summary>
    const int TempStanceBattleRefreshTicks = 150;

    // Ranged standoff
    const float RangedStandoffAttackRange = 5f;
    /// <summary>
    /// After an attack finishes, an agent for which PrefersStandoff is true backs away for this
    /// many ticks. Update honours the window only after stance and squad-tactic checks have run.
    /// </summary>
    static readonly int RetreatDurationTicks = 17;
    /// <summary>
    /// Maps entity id to the tick at which the post-attack retreat ends; entries are overwritten,
    /// not removed, when the window expires.
    /// </summary>
    readonly Dictionary<int, int> _retreatEndTick = new();

    // Squad positioning
    const float SquadFollowKeepDistance = 4f;
    /// <summary>
    /// FollowOwner agents move once they are more than 4 units from the owner; Regroup and Defend
    /// agents move once they are more than 2 units from home.
    /// </summary>
    const float SquadHomeKeepDistance = 2f;

    // Stance state
    readonly Dictionary<int, CreatureStance> _stance = new();

    /// <summary>
    /// True for bows or any attack range of 5 or more, whether or not ranged standoff is enabled.
    /// It decides whether an agent on cooldown keeps its distance and whether it retreats after
    /// attacking.
    /// </summary>
    static bool PrefersStandoff(AIAgentState agent) =>
        agent.EquippedWeaponType == WeaponType.Bow || agent.Agent.AttackRange >= RangedStandoffAttackRange;

    /// <summary>
    /// Maps the per-entity hash value h to (2h − 1) × 0.22 rad: h = 0 gives −0.22, h = 0.5 gives 0,
    /// h = 1 gives 0.22. The angle depends only on the entity id, so each agent always fans to the
    /// same side.
    /// </summary>
    static float StandoffRetreatFan(int entityId) => (RangedPositioning.Hash01(entityId, 0x85EBCA6Bu) * 2f - 1f) * StandoffRetreatFanRadians;

    /// <summary>
    /// 0.22 rad is about 12.6 degrees, the widest rotation the fan applies to a retreat direction.
    /// </summary>
    const float StandoffRetreatFanRadians = 0.22f;

    /// <summary>
    /// Must be called when an agent leaves; otherwise a reused entity id would inherit a stale
    /// orbit angle, retreat window and stance.
    /// </summary>
    public void ClearAgentData(int agentId)
    {
        _orbitAngles.Remove(agentId);
        _retreatEndTick.Remove(agentId);
        _stance.Remove(agentId);
    }

    /// <summary>
    /// Agents with no stored stance are treated as Commit, which is what EngagementPlanner.Select
    /// receives as the previous stance on first contact.
    /// </summary>
    CreatureStance GetStance(AIAgentState agent) =>
        _stance.TryGetValue(agent.EntityId, out CreatureStance current) ? current : CreatureStance.Commit;

    void SetStance(AIAgentState agent, CreatureStance stance) => _stance[agent.EntityId] = stance;

    /// <summary>
    /// The order of checks sets priority. Pending enemy skills come first, then a running attack,
    /// then control override and target choice, then forced chase, boss slam, enemy skills,
    /// engagement stance, squad retreat, post-attack retreat, ranged standoff, and finally the
    /// melee chase, retreat and orbit bands.
    /// </summary>
    public void Update(AIAgentState agent, AIBehaviorContext context, int currentTick)
    {
        // Enemy skills are active — hold still (no chase, no auto-attack).
        if (agent.EnemySkills?.Pending is not null)
        {
            // This returns before ProcessAttackPhase, so an attack already in progress does not
            // advance while a skill is pending.
            context.ClearMovement(agent);
            return;
        }

        var currentPos = agent.Position;
        var attackState = agent.AttackPhase;

        // If already attacking, handle attack phase
        if (attackState.CurrentPhase != AttackPhase.None)
        {
            // A running attack locks out target changes and all other decisions until its phases
            // return to None.
            ProcessAttackPhase(agent, context, currentTick);
            return;
        }

        // Check for direct control override
        int targetId = 0;
        bool forceChase = false;
        // Handled means the context has already moved or acted for this agent this tick, so
        // nothing else runs.
        var controlDirective = context.ApplyControlOverride(agent, currentTick, true, out var overrideTargetId);
        if (controlDirective == ControlDirective.Handled)
        {
            return;
        }

        if (controlDirective is ControlDirective.AttackTarget or ControlDirective.PursueAndStrike)
        {
            targetId = overrideTargetId;
            // PursueAndStrike skips stances, squad tactics, abilities and standoff in favour of
            // the forced-chase branch below. AttackTarget only sets the target and then follows
            // the normal flow.
            forceChase = controlDirective == ControlDirective.PursueAndStrike;
        }
        // ------------------------------------------------------------------
        // Retaliation: creatures that were just damaged switch to attacking
        // their attacker.
        // ------------------------------------------------------------------
        else if (context.TryGetMoraleAvengeTarget(agent, currentTick, out int avengeTarget))
            targetId = avengeTarget;

        // A squad member that just saw a squadmate fall seeks revenge.
        else if (context.EnableEngagementStance
            && context.TryGetAllyAvengeTarget(agent, currentTick, out int allyAvengeTarget))
            targetId = allyAvengeTarget;

        else if (context.TryGetFollowerTarget(agent, out int followerTarget))
        {
            targetId = followerTarget;
        }

        // Squad tactic fallback: use the squad's assigned target so all squad
        // members focus on the same target as the leader.
        else
            targetId = context.ResolveSquadStanceTarget(agent, currentTick);

        // Update target tracking
        if (targetId != agent.State.TargetEntityId)
        {
            // State is read, changed and assigned back as a whole, so the new target id is visible
            // to later code in this tick.
            int previousTargetId = agent.State.TargetEntityId;
            var newState = agent.State;
            newState.TargetEntityId = targetId;
            agent.State = newState;

            if (targetId != 0 || previousTargetId != 0)
            {
                context.TargetChangedEvents.Add(new AITargetChangedEvent(
                    agent.EntityId, previousTargetId, targetId, currentTick));
            }

            // The cached path and any ranged firing spot were planned for the old target; dropping
            // them makes the next movement call replan.
            context.CachedPaths.Remove(agent.EntityId);
            RangedPositioning.ClearFiringSpot(agent);
        }

        // Refresh temporary group stance while this agent is actively fighting a target.
        if (targetId != 0 && agent.TempSquadStanceExpiryTick > 0)
        {
            // With tick 1000 and expiry 1100, the refreshed value of 1150 replaces it. An expiry
            // of 1200 is kept because it is later. An expiry of 0 means no temporary stance and is
            // left alone.
            int refreshedExpiry = currentTick + TempStanceBattleRefreshTicks;
            if (refreshedExpiry > agent.TempSquadStanceExpiryTick)
                agent.TempSquadStanceExpiryTick = refreshedExpiry;
        }

        // No target - position near squad home or owner.
        if (targetId == 0)
        {
            // With no target, the agent stages near its owner or squad home instead of standing in
            // place.
            ApplySquadPositioning(agent, context, currentTick);
            return;
        }

        // Get target position
        if (!context.Simulation.TryGetEntityPosition(targetId, out var targetPosition, agent.ArenaIndex))
        {
            // Target gone, clear it
            var clearState = agent.State;
            // The target id is cleared here so the next tick does not try to resolve a missing
            // entity again.
            clearState.TargetEntityId = 0;
            agent.State = clearState;
            context.TransitionState(agent, AIState.Idle, currentTick);
            context.ClearMovement(agent);
            return;
        }

        // Calculate distance
        float distanceToTarget = Vector3.Distance(currentPos, targetPosition);
        float attackRange = agent.Agent.AttackRange;

        // Check if target is in attack range (actual weapon range)
        float targetRadius = context.Simulation.GetEntityRadius(targetId);
        // Standoff needs both the context flag and a ranged weapon; a bow with the flag off is
        // handled by the melee bands below.
        bool useRangedStandoff = context.EnableRangedStandoff && CreatureRangedAttack.IsRangedWeapon(agent.EquippedWeaponType);
        // Ranged range is at least 6: an attack range of 4 becomes 6, and 8 stays 8.
        float rangedRange = MathF.Max(attackRange, 6f);
        float meleeReach = useRangedStandoff
            ? rangedRange
            : MeleeGeometry.ResolveAIMeleeReach(agent.EquippedWeaponType, attackRange, targetRadius);
        // Example: a reach of 2 gives 2 × 1.8 = 3.6, which is then scaled by the per-entity factor
        // so agents spread out at different radii.
        float safeDistance = meleeReach * SafeDistanceMultiplier * RangedPositioning.StandoffRadiusFactor(agent.EntityId);

        // An unexpired control override forces the Advance tactic. That skips the RetreatRegroup
        // branch and the FocusFire shrink.
        bool forceCommit = agent.ControlOverride is { } moraleCommit && currentTick < moraleCommit.ExpiresAtTick;

        // Get squad tactic for formation behavior
        var squadTactic = forceCommit ? SquadTactic.Advance : context.GetSquadTactic(agent);

        // FocusFire: pack in hard — 40% reduced safe distance
        if (squadTactic == SquadTactic.FocusFire)
        {
            // FocusFire example: a safe distance of 3.6 becomes 2.16.
            safeDistance *= 0.6f;
        }

        // The capsule points from the agent straight at the target, so this checks reach along the
        // current line to the target, not along the facing.
        bool isInAttackRange = MeleeGeometry.IsTargetInAIMeleeCapsule(
            new Vector2(currentPos.X, currentPos.Z),
            new Vector2(targetPosition.X - currentPos.X, targetPosition.Z - currentPos.Z),
            new Vector2(targetPosition.X, targetPosition.Z),
            attackRange,
            targetRadius);

        // Face toward target for AI attack control
        context.UpdateFacingDirection(agent, targetPosition);

        // Boss phase transition: fire once when HP crosses threshold.
        if (context.EnableCreatureAbilities && agent.Ability != SpecialAbilityId.None)
        {
            // Bosses with an ability get a chance to change phase each tick before any attack
            // decision.
            context.TryEnterBossPhase(agent, currentTick);
        }

        // ------------------------------------------------------------------
        // Forced pursuit (player command): keep closing to melee reach and
        // strike as soon as possible.
        // ------------------------------------------------------------------
        if (forceChase)
        {
            // Forced chase attacks only when in capsule range, not blocked and off cooldown;
            // otherwise it keeps closing even while on cooldown.
            if (isInAttackRange && !agent.StatusEffects.IsAttackBlocked() && agent.State.AttackCooldownRemaining <= 0)
            {
                BeginAttackPhase(agent, targetPosition, targetId, context, currentTick);
            }
            else
            {
                if (agent.State.CurrentState != AIState.Moving)
                    context.TransitionState(agent, AIState.Moving, currentTick);
                context.MoveTowardEntity(agent, targetId, targetPosition, currentTick);
            }
            return;
        }

        // ------------------------------------------------------------------
        // Boss abilities: Ground Slam on close approach.
        // ------------------------------------------------------------------
        if (context.EnableCreatureAbilities && agent.Ability != SpecialAbilityId.None
            && agent.State.AttackCooldownRemaining <= 0)
        {
            // Ground slam needs the ability cooldown elapsed, the normal attack cooldown at 0 and
            // the target within 5.5 units; it takes priority over normal attacks.
            if (!agent.StatusEffects.IsAttackBlocked()
                && currentTick >= agent.AbilityCooldownEndTick
                && distanceToTarget <= 5.5f)
            {
                BeginSpecialAbility(agent, targetPosition, targetId, context, currentTick);
                return;
            }
        }

        // ------------------------------------------------------------------
        // Enemy multi-phase skills.
        // ------------------------------------------------------------------
        if (context.EnemySkills?.TryBegin(agent, context, targetId, currentTick) == true)
            return;

        // ------------------------------------------------------------------
        // Engagement stance: all-in attack or fighting retreat.
        // ------------------------------------------------------------------
        if (context.EnableEngagementStance)
        {
            // The facts use meleeReach, so ranged agents are judged against their ranged range.
            var facts = context.BuildEngagementFacts(agent, targetId, targetPosition, meleeReach);
            var newStance = EngagementPlanner.Select(facts, GetStance(agent));
            // The stance is stored before Flee is remapped, so next tick the planner sees Flee as
            // the previous stance, not FightingRetreat.
            SetStance(agent, newStance);

            if (newStance == CreatureStance.Flee)
                newStance = CreatureStance.FightingRetreat;

            // DesperateAllIn ignores cooldown for movement and keeps chasing until it can strike.
            if (newStance == CreatureStance.DesperateAllIn)
            {
                if (isInAttackRange && !agent.StatusEffects.IsAttackBlocked()
                    && agent.State.AttackCooldownRemaining <= 0)
                {
                    BeginAttackPhase(agent, targetPosition, targetId, context, currentTick);
                    return;
                }
                if (agent.State.CurrentState != AIState.Moving)
                    context.TransitionState(agent, AIState.Moving, currentTick);
                context.MoveTowardEntity(agent, targetId, targetPosition, currentTick);
                return;
            }

            // Under RetreatRegroup this branch is skipped, so the squad retreat below applies with
            // 2× instead of 1.3× the safe distance.
            if (newStance == CreatureStance.FightingRetreat && squadTactic != SquadTactic.RetreatRegroup)
            {
                if (agent.State.CurrentState != AIState.Retreating)
                    context.TransitionState(agent, AIState.Retreating, currentTick);
                // Example: a safe distance of 3.6 makes the retreat aim 4.68 units from the
                // target.
                MoveAwayFrom(agent, targetPosition, safeDistance * 1.3f, context);
                return;
            }
        }

        // ---- Squad tactics override ----
        if (squadTactic == SquadTactic.RetreatRegroup)
        {
            if (agent.State.CurrentState != AIState.Retreating)
                context.TransitionState(agent, AIState.Retreating, currentTick);
            // A squad regroup aims twice the safe distance away, e.g. 7.2 units for a safe
            // distance of 3.6.
            MoveAwayFrom(agent, targetPosition, safeDistance * 2f, context);
            return;
        }

        // Standoff retreat: after its own attack, a standoff agent backs off
        // briefly so it does not hug point-blank.
        if (_retreatEndTick.TryGetValue(agent.EntityId, out int retreatUntil)
            && currentTick < retreatUntil)
        {
            // The window is set in ProcessAttackPhase; while it lasts the agent backs off to the
            // safe distance instead of re-engaging.
            if (agent.State.CurrentState != AIState.Retreating)
                context.TransitionState(agent, AIState.Retreating, currentTick);
            MoveAwayFrom(agent, targetPosition, safeDistance, context);
            return;
        }

        // Attack permission is evaluated each tick from the status effects.
        bool canAttack = !agent.StatusEffects.IsAttackBlocked();

        // Attack permission is sampled from status effects just above. Ranged agents with standoff
        // enabled never reach the melee bands below.
        if (useRangedStandoff)
        {
            UpdateRangedCombat(agent, context, targetId, targetPosition, distanceToTarget,
                rangedRange, targetRadius, canAttack, currentTick);
            return;
        }

        // Check if target is in attack range
        if (isInAttackRange && canAttack && agent.State.AttackCooldownRemaining <= 0)
        {
            // Target in attack range AND attack is allowed - execute attack
            BeginAttackPhase(agent, targetPosition, targetId, context, currentTick);
        }
        else if (agent.State.AttackCooldownRemaining <= 0 && canAttack)
        {
            // Target not in attack range yet and attack is allowed - move toward it
            if (agent.State.CurrentState != AIState.Moving)
                context.TransitionState(agent, AIState.Moving, currentTick);

            // Off cooldown but out of capsule range, the agent closes in.
            context.MoveTowardEntity(agent, targetId, targetPosition, currentTick);
        }
        else if (!PrefersStandoff(agent))
        {
            // On cooldown or attack not allowed - keep following the target
            if (agent.State.CurrentState != AIState.Moving)
                context.TransitionState(agent, AIState.Moving, currentTick);
            // Agents that do not prefer standoff keep chasing during cooldown instead of holding a
            // band.
            context.MoveTowardEntity(agent, targetId, targetPosition, currentTick);
        }
        else if (distanceToTarget < safeDistance * 0.9f)
        {
            // Too close - dead zone prevents jitter at safe-distance boundary.
            if (agent.State.CurrentState != AIState.Retreating)
                context.TransitionState(agent, AIState.Retreating, currentTick);
            // The bands have a dead zone. For a safe distance of 4, the agent retreats below 3.6,
            // approaches above 5.2 and orbits in between, so it does not flip between retreat and
            // approach at one boundary.
            MoveAwayFrom(agent, targetPosition, safeDistance, context);
        }
        else if (distanceToTarget > safeDistance * 1.3f)
        {
            // Too far - move closer; inside the band the orbit below absorbs small drift.
            if (agent.State.CurrentState != AIState.Moving)
                context.TransitionState(agent, AIState.Moving, currentTick);
            context.MoveTowardEntity(agent, targetId, targetPosition, currentTick);
        }
        else
        {
            // At ideal distance but cannot attack (on cooldown).
            // Instead of stopping, orbit around the target
            // so the agent continues to "engage" and keeps facing the target.
            if (agent.State.CurrentState != AIState.Orbiting)
                context.TransitionState(agent, AIState.Orbiting, currentTick);
            // Orbiting keeps a cooling-down standoff agent moving at the safe radius.
            OrbitAround(agent, targetPosition, safeDistance, context, currentTick);
        }
    }

    /// <summary>
    /// Checks run in this order: crowding retreat, then firing if off cooldown and the target is
    /// within 1.5× ranged range with a clear arrow path, then moving to a firing spot when a wall
    /// blocks the shot, then resuming a pending firing spot, then approaching or orbiting at the
    /// standoff distance.
    /// </summary>
    void UpdateRangedCombat(
        AIAgentState agent,
        AIBehaviorContext context,
        int targetId,
        Vector3 targetPosition,
        float distanceToTarget,
        float rangedRange,
        float targetRadius,
        bool canAttack,
        int currentTick)
    {
        // The standoff distance is derived per entity, so different archers hold different radii.
        float standoffDistance = RangedPositioning.StandoffDistance(rangedRange, agent.EntityId);
        if (RangedPositioning.IsCrowded(distanceToTarget, rangedRange))
        {
            if (agent.State.CurrentState != AIState.Retreating)
            {
                context.TransitionState(agent, AIState.Retreating, currentTick);
                // The counter is bumped only when the agent enters Retreating, so it counts
                // retreat starts, not retreating ticks.
                context.CombatStats.RetreatActivations++;
            }
            MoveAwayFrom(agent, targetPosition, standoffDistance, context);
            return;
        }

        // The firing window reaches 1.5× the ranged range: a range of 6 allows shots out to 9
        // units, which is beyond the band it tries to hold.
        if (canAttack && agent.State.AttackCooldownRemaining <= 0
            && CreatureRangedAttack.IsTargetWithinRange(agent, targetPosition, targetRadius, rangedRange * 1.5f))
        {
            if (CreatureRangedAttack.HasClearArrowPath(agent, context, targetPosition))
            {
                BeginAttackPhase(agent, targetPosition, targetId, context, currentTick);
                return;
            }

            // Reaching here means the shot is ready but blocked, so it is counted before a firing
            // spot is searched for.
            context.CombatStats.RangedWindupsBlockedByWall++;
            // If no firing spot is found, control falls through to the band logic below.
            if (RangedPositioning.TryResolveFiringSpot(
                    agent, context, targetId, targetPosition, standoffDistance, currentTick, out Vector3 firingSpot))
            {
                if (agent.State.CurrentState != AIState.Moving)
                    context.TransitionState(agent, AIState.Moving, currentTick);
                context.MoveAlongPath(agent, firingSpot, currentTick, 1.0f);
                context.CombatStats.RangedRepositions++;
                return;
            }
        }
        else if (RangedPositioning.HasPendingFiringSpot(agent, targetId, out Vector3 resumedFiringSpot))
        {
            if (agent.State.CurrentState != AIState.Moving)
                context.TransitionState(agent, AIState.Moving, currentTick);
            context.MoveAlongPath(agent, resumedFiringSpot, currentTick, 1.0f);
            return;
        }

        // Beyond the band the agent approaches; inside it, it orbits at the standoff distance.
        if (RangedPositioning.IsBeyondBand(distanceToTarget, standoffDistance))
        {
            if (agent.State.CurrentState != AIState.Moving)
                context.TransitionState(agent, AIState.Moving, currentTick);
            context.MoveTowardEntity(agent, targetId, targetPosition, currentTick);
        }
        else
        {
            if (agent.State.CurrentState != AIState.Orbiting)
                context.TransitionState(agent, AIState.Orbiting, currentTick);
            OrbitAround(agent, targetPosition, standoffDistance, context, currentTick);
            // Counts the ticks an archer spends holding its band while orbiting.
            context.CombatStats.StandoffHoldTicks++;
        }
    }

    /// <summary>
    /// Starts a normal attack. The attack direction is fixed here and used later to test the hit,
    /// the attack-phase state is written back, a windup is recorded, and an attack event is raised
    /// carrying the summed phase length.
    /// </summary>
    void BeginAttackPhase(
        AIAgentState agent,
        Vector3 targetPosition,
        int targetId,
        AIBehaviorContext context,
        int currentTick)
    {
        // Calculate attack direction from current pos to target
        var direction = targetPosition - agent.Position;
        // Within 0.01 units (squared length 0.0001) the direction is undefined, so the current
        // facing is used instead.
        if (direction.LengthSquared() > 0.0001f)
        {
            direction = Vector3.Normalize(direction);
        }
        else
        {
            direction = agent.State.FacingDirection;
        }

        var state = agent.AttackPhase;
        var preset = AIMeleeAnimationResolver.ResolveAttackPreset(agent, context.Simulation);
        // The style comes from CreatureRangedAttack so ranged weapons can pick a ranged style; the
        // slam path uses the melee resolver instead.
        var styleId = CreatureRangedAttack.ResolveAttackStyle(agent, context, targetPosition);
        state.BeginAttack(currentTick, direction, targetId, preset, styleId);

        // AttackPhase is read, changed and assigned back; the call on the local copy has effect
        // only once this assignment runs.
        agent.AttackPhase = state;

        // A started attack consumes any planned firing spot.
        RangedPositioning.ClearFiringSpot(agent);

        bool isRangedWindup = CreatureRangedAttack.IsRangedWeapon(agent.EquippedWeaponType);
        context.CombatStats.RecordWindup(
            isRangedWindup,
            Vector3.Distance(agent.Position, targetPosition));

        if (agent.State.CurrentState != AIState.Attacking)
        {
            context.TransitionState(agent, AIState.Attacking, currentTick);
        }

        // Movement is cleared unless both the global flag and the agent allow moving while
        // attacking.
        if (!context.EnableMoveWhileAttacking || !agent.CanMoveWhileAttacking)
            context.ClearMovement(agent);

        // The event's duration is windup + strike + recovery, e.g. 10 + 4 + 12 = 26 ticks.
        context.AttackEvents.Add(new AIAttackEvent(
            agent.EntityId,
            targetId,
            direction,
            agent.Agent.WeaponTemplateId,
            currentTick,
            agent.AttackPhase.WindupTicks + agent.AttackPhase.StrikeTicks + agent.AttackPhase.RecoveryTicks));
    }

    /// <summary>
    /// Overrides the three phase timings with ground slam values before BeginAttack, then marks
    /// PendingAbility. These timings stay on AttackPhase until ProcessAttackPhase restores the
    /// defaults after the slam ends. Movement is always cleared, whatever the move-while-attacking
    /// settings.
    /// </summary>
    void BeginSpecialAbility(
        AIAgentState agent,
        Vector3 targetPosition,
        int targetId,
        AIBehaviorContext context,
        int currentTick)
    {
        var direction = targetPosition - agent.Position;
        direction = direction.LengthSquared() > 0.0001f
            ? Vector3.Normalize(direction)
            : agent.State.FacingDirection;

        var state = agent.AttackPhase;
        state.WindupTicks = BossAbilityTuning.GroundSlamWindupTicks;
        state.StrikeTicks = BossAbilityTuning.GroundSlamStrikeTicks;
        state.RecoveryTicks = BossAbilityTuning.GroundSlamRecoveryTicks;
        state.BeginAttack(currentTick, direction, targetId,
            AIMeleeAnimationResolver.ResolveAttackPreset(agent, context.Simulation),
            AIMeleeAnimationResolver.ResolveAttackStyle(agent, context.Simulation));
        agent.AttackPhase = state;
        agent.PendingAbility = SpecialAbilityId.GroundSlam;

        if (agent.State.CurrentState != AIState.Attacking)
            context.TransitionState(agent, AIState.Attacking, currentTick);

        context.ClearMovement(agent);

        // TotalAttackDuration reflects the slam timings just set.
        context.AttackEvents.Add(new AIAttackEvent(
            agent.EntityId,
            targetId,
            direction,
            agent.Agent.WeaponTemplateId,
            currentTick,
            agent.AttackPhase.TotalAttackDuration));
    }

    /// <summary>
    /// Runs each tick while an attack is active. When ShouldTransition fires, it advances one
    /// phase; damage or the slam lands when the phase just finished was Strike. Otherwise it steers
    /// the agent and keeps it facing the locked target.
    /// </summary>
    void ProcessAttackPhase(AIAgentState agent, AIBehaviorContext context, int currentTick)
    {
        var state = agent.AttackPhase;

        // The phase that just ended is captured before transitioning, because the effects depend
        // on what finished, not on what begins.
        if (state.ShouldTransition(currentTick))
        {
            var completedPhase = state.CurrentPhase;
            state.TransitionToNextPhase(currentTick);
            agent.AttackPhase = state;

            if (completedPhase == AttackPhase.Strike)
            {
                // The commit tick is recorded at the end of Strike even if the damage below is
                // then skipped by range or diplomacy checks.
                agent.LastAttackCommitTick = currentTick;
                if (agent.PendingAbility == SpecialAbilityId.GroundSlam)
                {
                    // The slam hits within radius 4 for 1.5× attack damage: a base damage of 20
                    // deals 30.
                    context.ApplyAreaSlam(agent,
                        4f,
                        agent.Agent.AttackDamage * 1.5f,
                        BossAbilityTuning.GroundSlamStunTicks,
                        currentTick);
                }
                else
                {
                    ApplyAttackDamage(agent, context, currentTick);
                }
            }

            if (state.CurrentPhase == AttackPhase.None)
            {
                // Ability cleanup returns early, so a boss slam never starts the standoff retreat
                // or the ranged rest cooldown.
                if (agent.PendingAbility != SpecialAbilityId.None)
                {
                    // Restore default timings for the next normal attack.
                    var cleaned = agent.AttackPhase;
                    cleaned.WindupTicks = AttackStateComponent.Default.WindupTicks;
                    cleaned.StrikeTicks = AttackStateComponent.Default.StrikeTicks;
                    cleaned.RecoveryTicks = AttackStateComponent.Default.RecoveryTicks;
                    agent.AttackPhase = cleaned;
                    agent.PendingAbility = SpecialAbilityId.None;
                    // If the agent has no own cooldown (0 or less), the shared boss cooldown is
                    // used; either value is added to the current tick.
                    agent.AbilityCooldownEndTick = currentTick +
                        (agent.AbilityCooldownTicks > 0
                            ? agent.AbilityCooldownTicks
                            : BossAbilityTuning.BossCooldownTicks);
                    return;
                }

                if (PrefersStandoff(agent))
                {
                    // The retreat window starts when the attack fully ends, e.g. tick 400 gives
                    // retreat until tick 417.
                    _retreatEndTick[agent.EntityId] = currentTick + RetreatDurationTicks;
                    if (context.EnableRangedStandoff && CreatureRangedAttack.IsRangedWeapon(agent.EquippedWeaponType))
                    {
                        var coolingState = agent.State;
                        // Only ranged weapons with standoff enabled get their rest ticks written
                        // as the attack cooldown here.
                        coolingState.AttackCooldownRemaining =
                            CreatureRangedAttack.ResolveRestTicks(agent);
                        agent.State = coolingState;
                    }
                }
                return;
            }
        }

        // Move while attacking if weapon allows it
        if (context.EnableMoveWhileAttacking
            && agent.CanMoveWhileAttacking
            && agent.PendingAbility == SpecialAbilityId.None
            && state.CurrentPhase != AttackPhase.Strike
            && state.LockedTargetId != 0
            && context.Simulation.TryGetEntityPosition(state.LockedTargetId, out var targetPos, agent.ArenaIndex))
        {
            // The agent may keep chasing outside Strike when no ability is pending and the locked
            // target still resolves; otherwise it stands still.
            context.MoveTowardEntity(agent, state.LockedTargetId, targetPos, currentTick);
        }
        else
        {
            context.ClearMovement(agent);
        }

        // Keep facing the target while preparing the attack
        if (state.LockedTargetId != 0 && context.Simulation.TryGetEntityPosition(state.LockedTargetId, out var currentTargetPos, agent.ArenaIndex))
        {
            // Facing follows the target only while Preparing; after that the direction stays
            // fixed, so a target can step out of the strike line.
            if (state.CurrentPhase == AttackPhase.Preparing)
            {
                context.UpdateFacingDirection(agent, currentTargetPos);
            }
        }
    }

    /// <summary>
    /// Applies a normal attack's hit at the end of Strike. It returns early in order when there is
    /// no locked target, the target cannot be found, diplomacy forbids damage, or an arrow was
    /// fired instead. Only then is the melee capsule tested, and a hit raises the strike event,
    /// queues the damage and applies knockback.
    /// </summary>
    void ApplyAttackDamage(AIAgentState agent, AIBehaviorContext context, int currentTick)
    {
        var state = agent.AttackPhase;
        var targetEntityId = state.LockedTargetId;
        if (targetEntityId == 0)
            return;

        if (!context.Simulation.TryGetEntityPosition(targetEntityId, out var targetPosition, agent.ArenaIndex))
            return;

        if (!DiplomacyResolver.CanAgentDamageEntity(context.Simulation, agent, targetEntityId))
            return;

        // When an arrow is fired, its own hit handling replaces the melee path, so the capsule
        // test and knockback below do not run.
        if (CreatureRangedAttack.TryFireArrowOnStrike(agent, context, targetPosition, currentTick))
            return;

        float attackRange = agent.Agent.AttackRange;
        float targetRadius = context.Simulation.GetEntityRadius(targetEntityId);
        // The capsule uses the direction fixed when the attack began, not the current line to the
        // target, so a target that moved during windup can be missed.
        bool isTargetInRange = MeleeGeometry.IsTargetInAIMeleeCapsule(
            new Vector2(agent.Position.X, agent.Position.Z),
            new Vector2(state.AttackDirection.X, state.AttackDirection.Z),
            new Vector2(targetPosition.X, targetPosition.Z),
            attackRange,
            targetRadius);
        if (!isTargetInRange)
        {
            return;
        }

        // The strike event is raised only for a confirmed capsule hit, before the damage is
        // queued.
        context.DamageSystem.EmitSimulationEvent(SimulationEventPayload.AttackStrike(
            agent.EntityId,
            targetEntityId,
            state.ActiveAttackPreset,
            0f,
            false,
            false));
        context.DamageSystem.QueueDamage(
            targetEntityId,
            agent.EntityId,
            agent.Agent.AttackDamage,
            context.ResolveDamageType(agent),
            BrileTec.Simulation.Combat.DamageSourceKind.AI,
            isAreaHit: false,
            AIMeleeAnimationResolver.ResolveImpactProfile(state.ActiveAttackPreset));

        // Knockback, mass-scaled impulse.
        KnockbackUtility.ApplyAIMeleeContactKnockback(
            context.Simulation,
            agent,
            targetEntityId,
            AttackImpulseProfile.AIMelee,
            currentTick);
    }

    /// <summary>
    /// Picks a staging point with no target: the owner for FollowOwner when beyond 4 units, or
    /// squad home for Regroup and Defend when beyond 2 units. In any other case, including a
    /// FollowOwner agent whose owner cannot be found, it goes Idle and stops.
    /// </summary>
    void ApplySquadPositioning(AIAgentState agent, AIBehaviorContext context, int currentTick)
    {
        Vector3? desiredPosition = null;

        if (agent.SquadPositionMode == SquadPositionMode.FollowOwner
            && agent.OwnerPlayerId > 0
            && context.Simulation.TryGetEntityPosition(agent.OwnerPlayerId, out var ownerPos, agent.ArenaIndex))
        {
            if (Vector3.Distance(agent.Position, ownerPos) > SquadFollowKeepDistance)
            {
                desiredPosition = ownerPos;
            }
        }
        else if (agent.SquadPositionMode is SquadPositionMode.Regroup or SquadPositionMode.Defend)
        {
            // Home takes the agent's own Y, so only horizontal distance decides whether it moves.
            var home = new Vector3(agent.SquadHomeX, agent.Position.Y, agent.SquadHomeZ);
            if (Vector3.Distance(agent.Position, home) > SquadHomeKeepDistance)
            {
                desiredPosition = home;
            }
        }

        if (desiredPosition is { } stagingPosition)
        {
            if (agent.State.CurrentState != AIState.Moving)
                context.TransitionState(agent, AIState.Moving, currentTick);
            context.MoveAlongPath(agent, stagingPosition, currentTick, 1.0f);
        }
        else
        {
            if (agent.State.CurrentState != AIState.Idle)
                context.TransitionState(agent, AIState.Idle, currentTick);
            context.ClearMovement(agent);
        }
    }

    /// <summary>
    /// Move agent away from target position.
    /// </summary>
    void MoveAwayFrom(AIAgentState agent, Vector3 targetPosition, float safeDistance, AIBehaviorContext context)
    {
        // Slow retreat (45% of normal speed)
        float slowSpeed = agent.Agent.MoveSpeed * 0.45f;

        // Retreat speed is 45% of move speed, e.g. 4 becomes 1.8.
        var currentPos = agent.Position;
        // With no grid resolved, the walkability checks are skipped and the retreat uses pathing
        // at a 0.45 speed factor.
        var navGrid = context.ResolveNavigationGrid(agent.X, agent.Z, agent.ArenaIndex);

        // Calculate direction away from target
        var awayDirection = currentPos - targetPosition;
        // Y is zeroed so the retreat stays on the ground plane.
        awayDirection.Y = 0;

        // When the agent is within 0.1 units of the target there is no usable away direction. The
        // angle (tick + id) × 0.1 gives each agent a different direction that rotates over ticks.
        if (awayDirection.LengthSquared() < 0.01f)
        {
            // Same position, pick a tick-based direction
            float angle = (context.Simulation.CurrentTick + agent.EntityId) * 0.1f;
            awayDirection = new Vector3(MathF.Cos(angle), 0, MathF.Sin(angle));
        }
        else
        {
            awayDirection = Vector3.Normalize(awayDirection);
        }

        // Slight fan so nearby agents do not retreat in perfect lockstep.
        float fan = StandoffRetreatFan(agent.EntityId);
        // This is a 2D rotation in the XZ plane by the fan angle; the destination below is then
        // placed the given distance from the target, not from the agent.
        if (fan != 0f)
        {
            float cos = MathF.Cos(fan);
            float sin = MathF.Sin(fan);
            awayDirection = new Vector3(
                awayDirection.X * cos - awayDirection.Z * sin,
                0,
                awayDirection.X * sin + awayDirection.Z * cos);
        }

        // Calculate desired position away from target
        var desiredAwayPosition = targetPosition + awayDirection * safeDistance;

        // Check if desired away position is walkable
        if (navGrid != null && !navGrid.IsWalkable(desiredAwayPosition.X, desiredAwayPosition.Z))
        {
            // Try other directions
            float baseAngle = MathF.Atan2(awayDirection.Z, awayDirection.X);
            // Offsets are tried nearest first: ±45°, ±90°, ±135°. Straight toward the target is
            // never tried, and if none is walkable the fanned direction is kept.
            float[] tryOffsets = [MathF.PI * 0.25f, -MathF.PI * 0.25f, MathF.PI * 0.5f, -MathF.PI * 0.5f, MathF.PI * 0.75f, -MathF.PI * 0.75f];

            foreach (float offset in tryOffsets)
            {
                float tryAngle = baseAngle + offset;
                var tryDirection = new Vector3(MathF.Cos(tryAngle), 0, MathF.Sin(tryAngle));
                var tryPosition = targetPosition + tryDirection * safeDistance;

                if (navGrid.IsWalkable(tryPosition.X, tryPosition.Z))
                {
                    desiredAwayPosition = tryPosition;
                    awayDirection = tryDirection;
                    break;
                }
            }

            // Check if the next step in the direction of movement is walkable
            float nextStep = 1.0f;
            // Even with a walkable destination, the first one-unit step must also be clear before
            // moving in a straight line.
            var nextPosition = currentPos + awayDirection * nextStep;
            if (!navGrid.IsWalkable(nextPosition.X, nextPosition.Z))
            {
                // Blocked - try sideways movement
                float sideAngle = baseAngle + MathF.PI * 0.5f;
                // The side directions are ±90° from the original away angle, not from the
                // direction picked in the loop.
                var sideDirection = new Vector3(MathF.Cos(sideAngle), 0, MathF.Sin(sideAngle));
                var sideNext = currentPos + sideDirection * nextStep;

                if (navGrid.IsWalkable(sideNext.X, sideNext.Z))
                {
                    context.ApplySmoothMovement(agent, sideDirection, slowSpeed);
                    return;
                }

                // Try the other side
                sideAngle += MathF.PI;
                sideDirection = new Vector3(MathF.Cos(sideAngle), 0, MathF.Sin(sideAngle));
                sideNext = currentPos + sideDirection * nextStep;
                if (navGrid.IsWalkable(sideNext.X, sideNext.Z))
                {
                    context.ApplySmoothMovement(agent, sideDirection, slowSpeed);
                    return;
                }

                // Fully blocked - stop
                context.ClearMovement(agent);
                // With the next step and both sides blocked, the agent stops for this tick.
                return;
            }

            // When the grid blocked the first destination, the agent steers directly at slow speed
            // instead of pathing.
            context.ApplySmoothMovement(agent, awayDirection, slowSpeed);
        }
        else
        {
            // Simple straight away
            context.MoveAlongPath(agent, desiredAwayPosition, context.Simulation.CurrentTick, 0.45f);
        }
    }

    /// <summary>
    /// Orbit agent around target to maintain attack distance.
    /// </summary>
    void OrbitAround(AIAgentState agent, Vector3 targetPosition, float orbitRadius, AIBehaviorContext context, int currentTick)
    {
        // On first call for an agent, the angle is seeded from its current bearing around the
        // target. Each call steps +0.06 rad, falling back to −0.06, then to the current angle at
        // 0.8× radius, and finally pathing to the target when all are blocked.
        var navGrid = context.ResolveNavigationGrid(agent.X, agent.Z, agent.ArenaIndex);

        // Get or assign orbit angle
        if (!_orbitAngles.TryGetValue(agent.EntityId, out float currentAngle))
        {
            var offset = agent.Position - targetPosition;
            currentAngle = MathF.Atan2(offset.Z, offset.X);
            _orbitAngles[agent.EntityId] = currentAngle;
        }

        // Calculate new position on circle around target
        float newAngle = currentAngle + OrbitAngleSpeed;
        // Wraps the angle into 0 to 2π: 6.30 becomes about 0.017.
        if (newAngle > MathF.PI * 2) newAngle -= MathF.PI * 2;

        var newPosition = new Vector3(
            targetPosition.X + MathF.Cos(newAngle) * orbitRadius,
            0,
            targetPosition.Z + MathF.Sin(newAngle) * orbitRadius);

        // Check if new orbit position is walkable
        bool newPositionWalkable = navGrid == null || navGrid.IsWalkable(newPosition.X, newPosition.Z);

        if (!newPositionWalkable)
        {
            // Try opposite direction
            float oppositeAngle = currentAngle - OrbitAngleSpeed;
            // Stepping back below zero wraps forward, e.g. −0.03 becomes about 6.25.
            if (oppositeAngle < 0) oppositeAngle += MathF.PI * 2;

            var oppositePosition = new Vector3(
                targetPosition.X + MathF.Cos(oppositeAngle) * orbitRadius,
                0,
                targetPosition.Z + MathF.Sin(oppositeAngle) * orbitRadius);

            if (navGrid == null || navGrid.IsWalkable(oppositePosition.X, oppositePosition.Z))
            {
                newAngle = oppositeAngle;
                newPosition = oppositePosition;
            }
            else
            {
                // Both orbit directions blocked - move toward the current angle
                // at a reduced radius
                float reducedRadius = orbitRadius * 0.8f;
                // In this case newAngle still holds the forward step, so the stored angle keeps
                // advancing although the agent aims at the current angle.
                newPosition = new Vector3(
                    targetPosition.X + MathF.Cos(currentAngle) * reducedRadius,
                    0,
                    targetPosition.Z + MathF.Sin(currentAngle) * reducedRadius);

                if (navGrid != null && !navGrid.IsWalkable(newPosition.X, newPosition.Z))
                {
                    // Completely stuck - path toward the target instead
                    context.MoveAlongPath(agent, targetPosition, currentTick, 1.0f);
                    // The orbit angle is not stored on this path, so the next call retries from
                    // the same angle.
                    return;
                }
            }
        }

        _orbitAngles[agent.EntityId] = newAngle;

        // Move toward new orbit position
        var toOrbit = newPosition - agent.Position;
        // The orbit point has Y = 0; zeroing here keeps the heading horizontal whatever the
        // agent's height.
        toOrbit.Y = 0;

        // Within about 0.32 units (squared 0.1) of the orbit point, the agent stops instead of
        // jittering around it.
        if (toOrbit.LengthSquared() > 0.1f)
        {
            var orbitDirection = Vector3.Normalize(toOrbit);

            // Verify the next step along orbit direction is walkable
            if (navGrid != null)
            {
                float nextStep = 1.0f;
                var nextPos = agent.Position + orbitDirection * nextStep;
                if (!navGrid.IsWalkable(nextPos.X, nextPos.Z))
                {
                    // Direct next step is blocked - use pathfinding
                    context.MoveAlongPath(agent, newPosition, currentTick, 1.0f);
                    // A blocked one-unit step hands the move to pathfinding at full speed instead
                    // of steering into the obstacle.
                    return;
                }
            }

            // 70% speed for orbiting
            context.ApplySmoothMovement(agent, orbitDirection, agent.Agent.MoveSpeed * 0.7f);
        }
        else
        {
            // Close enough to the orbit point: movement is cleared, and the next call advances the
            // angle again.
            context.ClearMovement(agent);
        }
    }

}
