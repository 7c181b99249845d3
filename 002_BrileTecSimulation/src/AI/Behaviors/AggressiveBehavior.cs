/*
 * Runs the per-tick combat decisions for an aggressive creature AI. `Update` is the entry point. A
 * pending skill cast or an attack already in progress takes each tick first. Otherwise it chooses
 * a target, then works down a ladder: priority strike, ground slam, enemy skill, stance and
 * courage retreats, post-attack retreat, and finally ranged or melee positioning.
 * `BeginAttackPhase` and `BeginSpecialAbility` start an attack. `ProcessAttackPhase` advances it
 * on later ticks and applies damage when the strike ends. Orbit angle, retreat end tick and stance
 * are kept per entity id in dictionaries that `ClearAgentData` empties for a given agent.
 */
using System.Numerics;
using CombatCore.Attacks;
using BrileTec.Shared.AI;
using BrileTec.Shared.Events;
using BrileTec.Shared.Networking;
using BrileTec.Shared.GameData;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Diplomacy;
using BrileTec.Simulation.Skills;

namespace BrileTec.Simulation.AI.Behaviors;

/// <summary>
/// One instance keeps state for every agent it drives, so all per-agent data is keyed by entity id
/// rather than stored on the agent.
/// </summary>
public sealed class AggressiveBehavior : IAIBehavior
{
    /// <summary>
    /// Current orbit angle in radians per entity, seeded from the agent's bearing on its first
    /// orbit tick and moved by OrbitAngleSpeed each orbit tick; at 0.06 rad per tick a full circle
    /// takes about 105 ticks.
    /// </summary>
    private readonly Dictionary<int, float> _orbitAngles = new();
    private static readonly float OrbitAngleSpeed = 0.06f;

    /// <summary>
    /// Tick until which a standoff kiter keeps backing off after finishing an attack, set to the
    /// finishing tick plus 17; expired entries stay until overwritten or cleared.
    /// </summary>
    private readonly Dictionary<int, int> _retreatEndTick = new();
    private static readonly int RetreatDurationTicks = 17;
    /// <summary>
    /// Safe distance is reach × 1.8 × a per-creature factor, e.g. melee reach 2 with factor 1 gives
    /// 3.6 units.
    /// </summary>
    private const float SafeDistanceMultiplier = 1.8f;
    /// <summary>
    /// A RetreatRegroup squad tactic only forces a retreat when the creature's fear scale is at
    /// least this value.
    /// </summary>
    internal const float MinRegroupFearScale = 0.25f;
    /// <summary>
    /// Attack range at or above which a creature kites between blows even without a ranged-tech
    /// weapon.
    /// </summary>
    private const float RangedStandoffAttackRange = 5f;
    /// <summary>
    /// Largest rotation, in radians, applied to a creature's retreat direction by
    /// StandoffRetreatFan.
    /// </summary>
    private const float StandoffRetreatFanRadians = 0.22f;
    private const float SquadFollowKeepDistance = 4f;
    private const float SquadHomeKeepDistance = 2f;

    /// <summary>
    /// Last stance chosen by EngagementPlanner per entity, fed back as the previous stance on the
    /// next tick.
    /// </summary>
    private readonly Dictionary<int, CreatureStance> _stance = new();

    /// <summary>Whether this agent prefers keeping ranged distance instead of closing to melee range.</summary>
    private static bool PrefersStandoff(AIAgentState agent)
    {
        // Either condition is enough, so a melee weapon with an attack range of 5 or more also
        // keeps its distance between attacks.
        return agent.EquippedWeaponType == WeaponType.RangedTech
            || agent.Agent.AttackRange >= RangedStandoffAttackRange;
    }

    /// <summary>
    /// Deterministic per-creature rotation (±<see cref="StandoffRetreatFanRadians"/>) applied to the
    /// retreat direction — a pure hash of the entity id, never an RNG stream.
    /// </summary>
    private static float StandoffRetreatFan(int entityId)
    {
        // The hash value h is mapped to (2h − 1) × 0.22, e.g. h = 0.75 gives a 0.11 rad turn; the
        // same id always gets the same turn.
        return (RangedPositioning.Hash01(entityId, 0x85EBCA6Bu) * 2f - 1f) * StandoffRetreatFanRadians;
    }

    /// <summary>
    /// Removes every per-agent entry this behavior holds; without it, the orbit angle, retreat
    /// window and stance for this id would persist.
    /// </summary>
    public void ClearAgentData(int agentId)
    {
        _orbitAngles.Remove(agentId);
        _retreatEndTick.Remove(agentId);
        _stance.Remove(agentId);
    }

    /// <summary>
    /// Agents with no recorded stance are treated as Commit.
    /// </summary>
    private CreatureStance GetStance(AIAgentState agent) =>
        _stance.TryGetValue(agent.EntityId, out var s) ? s : CreatureStance.Commit;

    private void SetStance(AIAgentState agent, CreatureStance stance) => _stance[agent.EntityId] = stance;

    /// <summary>
    /// The order of checks below is the priority order; each branch that acts returns, so at most
    /// one movement or attack decision is made per tick.
    /// </summary>
    public void Update(AIAgentState agent, AIBehaviorContext context, int currentTick)
    {
        // Mid-cast: the agent is locked on its telegraph (commit or charge) — no repositioning, no new decisions.
        var cast = agent.EnemySkills?.Pending;
        // While a cast is pending, the agent only follows the cast target if move-while-attacking
        // is enabled globally and for the agent, the skill allows it and the target is live;
        // otherwise it stands still.
        if (cast != null)
        {
            if (context.EnableMoveWhileAttacking && agent.CanMoveWhileAttacking
                && context.Simulation.GameData.Skills.TryGetValue(cast.SkillId, out var pendingSkill)
                && pendingSkill.CanMoveWhileCasting
                && context.Simulation.TryGetLiveEntityPosition(cast.TargetId, out var pendTarget, agent.ArenaIndex))
                context.MoveTowardEntity(agent, cast.TargetId, pendTarget, currentTick);
            else
                context.ClearMovement(agent);
            return;
        }

        // Captured before any movement call so distance and melee range are measured from where
        // the agent started this tick.
        var initialPosition = agent.Position;

        var attackContract = agent.AttackPhase;
        // Abandoning a windup changes AttackPhase, so it is reread to avoid acting on the stale
        // contract.
        if (context.TryAbandonWindupOnDeadTarget(agent, currentTick))
            attackContract = agent.AttackPhase;
        // Any non-Steady phase means an attack is underway; ProcessAttackPhase owns movement and
        // damage until it returns to Steady.
        if (attackContract.CurrentPhase != AttackPhase.Steady)
        {
            ProcessAttackPhase(agent, context, currentTick);
            return;
        }

        var hostileEngagement = false;
        // The override can consume the tick entirely (Handled), or supply a target through
        // overrodeTargetId.
        var controlDirective = context.ApplyControlOverride(
            agent,
            currentTick,
            supportsAttack: true,
            out var overrodeTargetId);
        int targetId;
        if (controlDirective == ControlDirective.Handled)
            return;
        // Only PursueAndStrike enables the priority engagement path; Pursue uses the override target
        // with the normal ladder.
        if (controlDirective is ControlDirective.PursueAndStrike or ControlDirective.Pursue)
        {
            targetId = overrodeTargetId;
            hostileEngagement = controlDirective == ControlDirective.PursueAndStrike;
        }
        else if (agent.PlayerSquadId == 0 && context.TryGetMoraleAvengeTarget(agent, currentTick, out var avengeTarget))
            targetId = avengeTarget;
        else if (agent.PlayerSquadId == 0 && context.EnableEngagementStance
            && context.TryGetAllyAvengeTarget(agent, currentTick, out var allyAvenge))
            targetId = allyAvenge;
        else if (agent.PlayerSquadId == 0 && context.TryGetFollowerTarget(agent, out var followerTarget))
            targetId = followerTarget;
        else
            targetId = context.ResolveSquadStanceTarget(agent, currentTick);

        // The standing leash applies only without a control override; a target outside it is
        // dropped to 0.
        if (controlDirective == ControlDirective.None && !context.WithinStandingLeash(agent, targetId))
            targetId = 0;

        // SearchIfUnseen can rewrite targetId by reference and returns true when it has taken over
        // this tick.
        if (controlDirective == ControlDirective.None && context.SearchIfUnseen(agent, ref targetId, currentTick))
            return;

        // On a target change the cached path and firing spot are discarded so the agent does not
        // keep walking toward a spot chosen for the old target.
        if (targetId != agent.State.TargetEntityId)
        {
            var oldTarget = agent.State.TargetEntityId;
            agent.State = agent.State with { TargetEntityId = targetId };
            // Avoid double-firing when both become 0 (e.g. target died while leashed/blocked)
            if (targetId != 0 || oldTarget != 0)
                context.TargetChangedEvents.Add(new AITargetChangedEvent(agent.EntityId, oldTarget, targetId, currentTick));

            context.CachedPaths.Remove(agent.EntityId);
            RangedPositioning.ClearFiringSpot(agent);
        }

        // With no target the agent returns to its standing position.
        if (targetId == 0)
        {
            ApplySquadPositioning(agent, context, currentTick);
            return;
        }

        // The target is not live in this arena: the target is cleared without a TargetChanged
        // event and the agent wanders.
        if (!context.Simulation.TryGetLiveEntityPosition(targetId, out var targetPosition, agent.ArenaIndex))
        {
            agent.State = agent.State with { TargetEntityId = 0 };
            context.TransitionState(agent, AIState.Wander, currentTick);
            context.ClearMovement(agent);
            return;
        }

        var distanceToTarget = Vector3.Distance(initialPosition, targetPosition);
        var attackRange = agent.Agent.AttackRange;
        var targetRadius = context.Simulation.GetEntityRadius(targetId);

        var rangedMode = context.EnableRangedStandoff
                         && CreatureRangedAttack.IsRangedWeapon(agent.EquippedWeaponType);

        // Ranged reach never drops below 6 units.
        var rangedRange = MathF.Max(attackRange, 6f);

        // Ranged agents use the floored ranged range; melee agents use a reach derived from
        // weapon, attack range and target radius.
        var reachForStandoff = rangedMode
            ? rangedRange
            : MeleeGeometry.ResolveAIMeleeReach(agent.EquippedWeaponType, attackRange, targetRadius);

        // e.g. a ranged agent with attack range 8 and factor 1 gets 8 × 1.8 = 14.4 units.
        var safeDistance = reachForStandoff * SafeDistanceMultiplier * RangedPositioning.StandoffRadiusFactor(agent.EntityId);

        // An active control override counts as an advance; focus fire tightens the standoff.
        var inRangedOverride = agent.ControlOverride is { } ov && currentTick < ov.ExpiresAtTick;
        var squadTacticForStandoff = inRangedOverride ? SquadTactic.Advance : context.GetSquadTactic(agent);
        // FocusFire pulls the ring in, e.g. 14.4 becomes 8.64 units.
        if (squadTacticForStandoff == SquadTactic.FocusFire)
            safeDistance *= 0.6f;

        // The capsule test runs on the XZ plane from the agent toward the target, using the
        // unnormalized agent-to-target vector as the direction.
        var isInMeleeRange = MeleeGeometry.IsTargetInAIMeleeCapsule(
            new Vector2(initialPosition.X, initialPosition.Z),
            new Vector2(targetPosition.X - initialPosition.X, targetPosition.Z - initialPosition.Z),
            new Vector2(targetPosition.X, targetPosition.Z),
            attackRange,
            targetRadius);

        // Facing is updated toward the target on every tick that has a live target, before any
        // branch can return.
        context.UpdateFacingDirection(agent, targetPosition);

        // Check boss phase transition
        if (context.EnableCreatureAbilities && agent.Ability != SpecialAbilityId.None)
            context.TryEnterBossPhase(agent, currentTick);

        // Priority combat (e.g. defense-zone intrusion): skip morale, retreat, stance and the ground-slam /
        // enemy-skill ladders — close in and strike.
        if (hostileEngagement)
        {
            // In range but blocked or cooling down, the agent falls through to chasing so it stays
            // pressed against the target.
            if (isInMeleeRange)
            {
                if (!agent.StatusEffects.IsAttackBlocked() && agent.State.AttackCooldownRemaining <= 0)
                {
                    BeginAttackPhase(agent, targetPosition, targetId, context, currentTick);
                    return;
                }
            }

            if (agent.State.CurrentState != AIState.Chase)
                context.TransitionState(agent, AIState.Chase, currentTick);
            context.MoveTowardEntity(agent, targetId, targetPosition, currentTick);
            return;
        }

        // Special ability (ground slam) when in range and off cooldown
        if (context.EnableCreatureAbilities && agent.Ability != SpecialAbilityId.None
            && agent.State.AttackCooldownRemaining <= 0)
        {
            // Blocked by status effects
            if (!agent.StatusEffects.IsAttackBlocked())
            {
                // The slam also needs the general attack cooldown at 0 and fires within a fixed
                // 5.5 units regardless of weapon reach.
                var slamCdReady = currentTick >= agent.AbilityCooldownEndTick;
                if (slamCdReady && distanceToTarget <= 4.5f + 1f)
                {
                    BeginSpecialAbility(agent, targetPosition, targetId, context, currentTick);
                    return;
                }
            }
        }

        // Enemy casts a skill at the target, if its list has a ready option that reaches
        if (context.EnemySkills?.TryBegin(agent, context, targetId, currentTick) == true)
            return;

        // --- Courage layer: emotion from simulation facts, never from raw HP% ---
        var moraleRetreat = squadTacticForStandoff == SquadTactic.RetreatRegroup && !agent.NeverFlee
            && context.Courage.FearScale(agent.EntityId) >= MinRegroupFearScale;

        // The stance planner picks the stance; courage decides whether a fighting retreat really happens.
        // When the creature is not scared, this tick falls through to the ordinary melee/ranged behavior below.
        if (context.EnableEngagementStance)
        {
            // The planner sees distance facts built with the same reach used for the safe
            // distance.
            var engagementFacts = context.BuildEngagementFacts(agent, targetId, targetPosition, reachForStandoff);
            var planned = EngagementPlanner.Select(in engagementFacts, GetStance(agent));
            // The stance is stored before Flee is remapped, so the next tick's planner still sees
            // Flee as the previous stance.
            SetStance(agent, planned);

            // A fleeing creature fights while it retreats.
            if (planned == CreatureStance.Flee)
                planned = CreatureStance.FightingRetreat;

            // Courage advances every tick while engagement stance is enabled, and is told whether
            // the planner or the squad tactic wants to disengage.
            var morale = context.Courage.Advance(
                agent, context.Simulation,
                wantsDisengage: planned == CreatureStance.FightingRetreat || moraleRetreat,
                distanceToThreat: Vector3.Distance(agent.Position, targetPosition),
                attackReach: reachForStandoff, currentTick: currentTick);

            // Unless the creature is Scared right now, both kinds of retreat are cancelled and it
            // fights normally.
            if (morale != CouragePhase.Scared)
            {
                moraleRetreat = false;
                if (planned == CreatureStance.FightingRetreat)
                    planned = CreatureStance.Commit;   // not in a fear zone (right now) → full Area behavior
            }

            // All-in behaves like the priority engagement path: strike when possible, otherwise
            // chase.
            if (planned == CreatureStance.DesperateAllIn)
            {
                // Continuous pressure, no reset → morale escalation reaches its terminal tier.
                if (isInMeleeRange)
                {
                    if (!agent.StatusEffects.IsAttackBlocked() && agent.State.AttackCooldownRemaining <= 0)
                    {
                        BeginAttackPhase(agent, targetPosition, targetId, context, currentTick);
                        return;
                    }
                }

                if (agent.State.CurrentState != AIState.Chase)
                    context.TransitionState(agent, AIState.Chase, currentTick);
                context.MoveTowardEntity(agent, targetId, targetPosition, currentTick);
                return;
            }

            // When a morale retreat is also active, this branch is skipped so the morale retreat
            // below applies its longer 2× distance instead of 1.3×.
            if (planned == CreatureStance.FightingRetreat && !moraleRetreat)
            {
                if (agent.State.CurrentState != AIState.Retreat)
                    context.TransitionState(agent, AIState.Retreat, currentTick);
                MoveAwayFrom(agent, targetPosition, safeDistance * 1.3f, context);
                return;
            }
        }

        // Morale-forced retreat
        if (moraleRetreat)
        {
            if (agent.State.CurrentState != AIState.Retreat)
                context.TransitionState(agent, AIState.Retreat, currentTick);
            MoveAwayFrom(agent, targetPosition, safeDistance * 2f, context);
            return;
        }

        // Retreat logic: if recently attacked, move away briefly (standoff kiters flee further)
        if (_retreatEndTick.TryGetValue(agent.EntityId, out var listedEndTick) && currentTick < listedEndTick)
        {
            if (agent.State.CurrentState != AIState.Retreat)
                context.TransitionState(agent, AIState.Retreat, currentTick);
            MoveAwayFrom(agent, targetPosition, safeDistance, context);
            return;
        }

        bool canAttack = !agent.StatusEffects.IsAttackBlocked();

        // Ranged weapons with standoff enabled take their own band and line-of-sight logic;
        // everything below is melee.
        if (rangedMode)
        {
            UpdateRangedCombat(agent, context, targetId, targetPosition, distanceToTarget,
                rangedRange, targetRadius, canAttack, currentTick);
            return;
        }

        // Melee ladder: strike if possible, chase while the attack is ready, and keep chasing
        // while cooling unless the creature kites.
        if (isInMeleeRange && canAttack && agent.State.AttackCooldownRemaining <= 0)
        {
            BeginAttackPhase(agent, targetPosition, targetId, context, currentTick);
        }
        else if (agent.State.AttackCooldownRemaining <= 0 && canAttack)
        {
            if (agent.State.CurrentState != AIState.Chase)
                context.TransitionState(agent, AIState.Chase, currentTick);
            context.MoveTowardEntity(agent, targetId, targetPosition, currentTick);
        }
        else if (!PrefersStandoff(agent))
        {
            if (agent.State.CurrentState != AIState.Chase)
                context.TransitionState(agent, AIState.Chase, currentTick);
            context.MoveTowardEntity(agent, targetId, targetPosition, currentTick);
        }
        else if (distanceToTarget < safeDistance * 0.9f)
        {
            // Standoff kiter: too close, walk back out between blows
            if (agent.State.CurrentState != AIState.Retreat)
                context.TransitionState(agent, AIState.Retreat, currentTick);
            MoveAwayFrom(agent, targetPosition, safeDistance, context);
        }
        else if (distanceToTarget > safeDistance * 1.3f)
        {
            // Standoff kiter: re-close toward the standoff ring between blows
            if (agent.State.CurrentState != AIState.Chase)
                context.TransitionState(agent, AIState.Chase, currentTick);
            context.MoveTowardEntity(agent, targetId, targetPosition, currentTick);
        }
        else
        {
            if (agent.State.CurrentState != AIState.Orbit)
                context.TransitionState(agent, AIState.Orbit, currentTick);
            OrbitAround(agent, targetPosition, safeDistance, context, currentTick);
        }
    }

    /// <summary>Ranged enemies open at standoff distance and circle; only fire when a clear line exists to the target.</summary>
    private void UpdateRangedCombat(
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
        // Per-creature standoff distance instead of one shared ring.
        var standoff = RangedPositioning.StandoffDistance(rangedRange, agent.EntityId);

        // Someone closed inside the bubble: back off to the standoff distance first.
        if (RangedPositioning.IsCrowded(distanceToTarget, rangedRange))
        {
            if (agent.State.CurrentState != AIState.Retreat)
            {
                context.TransitionState(agent, AIState.Retreat, currentTick);
                // Counted only on entering Retreat, so the stat counts activations, not retreat
                // ticks.
                context.CombatStats.RetreatActivations++;
            }
            MoveAwayFrom(agent, targetPosition, standoff, context);
            return;
        }

        // A shot may start within 1.5 × the ranged range, wider than the standoff band.
        if (canAttack && agent.State.AttackCooldownRemaining <= 0
            && CreatureRangedAttack.IsTargetWithinRange(agent, targetPosition, targetRadius, rangedRange * 1.5f))
        {
            if (CreatureRangedAttack.HasClearArrowPath(agent, context, targetPosition))
            {
                BeginAttackPhase(agent, targetPosition, targetId, context, currentTick);
                return;
            }

            // If no firing spot is found the agent falls through to the band and orbit logic
            // below.
            context.CombatStats.RangedWindupsBlockedByWall++;
            // Line blocked: move to a firing spot with a clear line.
            if (RangedPositioning.TryResolveFiringSpot(agent, context, targetId, targetPosition, standoff,
                    currentTick, out var reposition))
            {
                if (agent.State.CurrentState != AIState.Chase)
                    context.TransitionState(agent, AIState.Chase, currentTick);
                context.MoveAlongPath(agent, reposition, currentTick);
                context.CombatStats.RangedRepositions++;
                return;
            }
        }
        else if (RangedPositioning.HasPendingFiringSpot(agent, targetId, out var pendingSpot))
        {
            // Keep walking toward a pending firing spot while the shot is not ready.
            if (agent.State.CurrentState != AIState.Chase)
                context.TransitionState(agent, AIState.Chase, currentTick);
            context.MoveAlongPath(agent, pendingSpot, currentTick);
            return;
        }

        // Out of the standoff band: close, don't orbit from a distance as if at the ring
        if (RangedPositioning.IsBeyondBand(distanceToTarget, standoff))
        {
            if (agent.State.CurrentState != AIState.Chase)
                context.TransitionState(agent, AIState.Chase, currentTick);
            context.MoveTowardEntity(agent, targetId, targetPosition, currentTick);
            return;
        }

        // Inside the band the agent circles at its own standoff distance; each such tick is
        // counted as held.
        if (agent.State.CurrentState != AIState.Orbit)
            context.TransitionState(agent, AIState.Orbit, currentTick);
        OrbitAround(agent, targetPosition, standoff, context, currentTick);
        context.CombatStats.StandoffHoldTicks++;
    }

    private void BeginAttackPhase(
        AIAgentState agent,
        Vector3 targetPosition,
        int targetId,
        AIBehaviorContext context,
        int currentTick)
    {
        // If the agent cannot brake, no attack starts and nothing is changed this tick.
        if (!ActorLocomotionPolicy.BrakeForAttack(agent))
            return;

        // When the agent stands on the target, it attacks along its current facing instead of
        // normalizing a zero vector.
        var attackDirection = targetPosition - agent.Position;
        if (attackDirection.LengthSquared() > 0.0001f)
            attackDirection = Vector3.Normalize(attackDirection);
        else
            attackDirection = agent.State.FacingDirection;

        var phase = agent.AttackPhase;
        var plannedAnim = AIMeleeAnimationResolver.ResolveAttackPreset(agent, context.Simulation);
        var plannedStyle = CreatureRangedAttack.ResolveAttackStyle(agent, context, targetPosition, currentTick);
        // An injured-limb veto comes after the animation and style are resolved but before the
        // phase is touched, so the attack is simply not started.
        if (!LimbInjuryRuntime.CanAttack(agent))
            return;
        // Traits may adjust the phase before BeginAttack reads it.
        CreatureTraitRuntime.PrepareOrdinaryAttack(agent, ref phase);
        phase.BeginAttack(currentTick, attackDirection, targetId, plannedAnim, plannedStyle);
        // Written back before the event below, which reads the timings from agent.AttackPhase.
        agent.AttackPhase = phase;
        RangedPositioning.ClearFiringSpot(agent);
        context.CombatStats.RecordWindup(
            CreatureRangedAttack.IsRangedWeapon(agent.EquippedWeaponType), Vector3.Distance(agent.Position, targetPosition));

        if (agent.State.CurrentState != AIState.Attack)
            context.TransitionState(agent, AIState.Attack, currentTick);

        // Movement continues during the attack only when move-while-attacking is enabled both
        // globally and for the agent.
        if (!context.EnableMoveWhileAttacking || !agent.CanMoveWhileAttacking)
            context.ClearMovement(agent);

        // Reported duration is windup + strike + recovery ticks, e.g. 10 + 3 + 12 = 25.
        context.AttackEvents.Add(new AIAttackEvent(
            agent.EntityId,
            targetId,
            attackDirection,
            agent.Agent.WeaponTemplateId,
            currentTick,
            agent.AttackPhase.WindupTicks + agent.AttackPhase.StrikeTicks + agent.AttackPhase.RecoveryTicks));
    }

    /// <summary>
    /// Starts a ground slam with its own timings and sets PendingAbility, which ProcessAttackPhase
    /// uses to apply the area hit and later restore default timings and set the slam cooldown.
    /// </summary>
    private void BeginSpecialAbility(
        AIAgentState agent,
        Vector3 targetPosition,
        int targetId,
        AIBehaviorContext context,
        int currentTick)
    {
        if (!ActorLocomotionPolicy.BrakeForAttack(agent))
            return;

        var attackDirection = targetPosition - agent.Position;
        attackDirection = attackDirection.LengthSquared() > 0.0001f
            ? Vector3.Normalize(attackDirection)
            : agent.State.FacingDirection;

        var phase = agent.AttackPhase;
        phase.WindupTicks = BossAbilityTuning.GroundSlamWindupTicks;
        phase.StrikeTicks = BossAbilityTuning.GroundSlamStrikeTicks;
        phase.RecoveryTicks = BossAbilityTuning.GroundSlamRecoveryTicks;
        phase.BeginAttack(
            currentTick,
            attackDirection,
            targetId,
            AIMeleeAnimationResolver.ResolveAttackPreset(agent, context.Simulation),
            AIMeleeAnimationResolver.ResolveAttackStyle(agent, context.Simulation));
        agent.AttackPhase = phase;
        agent.PendingAbility = SpecialAbilityId.GroundSlam;

        if (agent.State.CurrentState != AIState.Attack)
            context.TransitionState(agent, AIState.Attack, currentTick);

        // Slam casters always stand still, regardless of the move-while-attacking settings.
        context.ClearMovement(agent);

        context.AttackEvents.Add(new AIAttackEvent(
            agent.EntityId,
            targetId,
            attackDirection,
            agent.Agent.WeaponTemplateId,
            currentTick,
            agent.AttackPhase.TotalAttackDuration));
    }

    /// <summary>
    /// Runs every tick while the attack phase is not Steady; at most one phase transition happens
    /// per call.
    /// </summary>
    private void ProcessAttackPhase(AIAgentState agent, AIBehaviorContext context, int currentTick)
    {
        CreatureTraitRuntime.Track(agent, context, currentTick);
        var phase = agent.AttackPhase;

        if (phase.ShouldTransition(currentTick))
        {
            var oldPhase = phase.CurrentPhase;
            phase.TransitionToNextPhase(currentTick);
            agent.AttackPhase = phase;

            // Damage is applied once, on the tick the Strike phase ends.
            if (oldPhase == AttackPhase.Strike)
            {
                // Strike resolved: apply the slam or the ordinary hit
                agent.LastAttackCommitTick = currentTick;
                if (agent.PendingAbility == SpecialAbilityId.GroundSlam)
                    context.ApplyAreaSlam(agent, 4f, agent.Agent.AttackDamage * 1.5f, BossAbilityTuning.GroundSlamStunTicks, currentTick);
                else
                    ApplyAttackDamage(agent, context, currentTick);
            }

            // On returning to Steady, a slam restores the default phase timings and starts the
            // ability cooldown, falling back to the boss cooldown when the agent has none set.
            if (phase.CurrentPhase == AttackPhase.Steady)
            {
                if (agent.PendingAbility != SpecialAbilityId.None)
                {
                    // Restore default attack phase timing after special ability
                    var p = agent.AttackPhase;
                    p.WindupTicks = AttackStateComponent.Default.WindupTicks;
                    p.StrikeTicks = AttackStateComponent.Default.StrikeTicks;
                    p.RecoveryTicks = AttackStateComponent.Default.RecoveryTicks;
                    agent.AttackPhase = p;
                    agent.PendingAbility = SpecialAbilityId.None;
                    agent.AbilityCooldownEndTick = currentTick + (agent.AbilityCooldownTicks > 0
                        ? agent.AbilityCooldownTicks
                        : BossAbilityTuning.BossCooldownTicks);
                }
                else if (PrefersStandoff(agent))
                {
                    // Kite after each attack; ranged creatures also rest before the next shot.
                    _retreatEndTick[agent.EntityId] = currentTick + RetreatDurationTicks;
                    if (context.EnableRangedStandoff
                        && CreatureRangedAttack.IsRangedWeapon(agent.EquippedWeaponType))
                    {
                        agent.State = agent.State with
                        {
                            AttackCooldownRemaining =
                                CreatureRangedAttack.ResolveRestTicks(agent, context),
                        };
                    }
                }
                // The tick that returns to Steady makes no movement change.
                return;
            }
        }

        // Tracking movement applies only to ordinary attacks outside the Strike phase that have a
        // locked target.
        if (context.EnableMoveWhileAttacking && agent.CanMoveWhileAttacking
            && agent.PendingAbility == SpecialAbilityId.None
            && phase.CurrentPhase != AttackPhase.Strike
            && phase.LockedTargetId != 0)
        {
            if (context.Simulation.TryGetLiveEntityPosition(phase.LockedTargetId, out var trackedTarget, agent.ArenaIndex))
            {
                context.MoveTowardEntity(agent, phase.LockedTargetId, trackedTarget, currentTick);
            }
            else
            {
                context.ClearMovement(agent);
            }
        }
        else
        {
            context.ClearMovement(agent);
        }

        // Facing follows the locked target only during Preparing, so the strike keeps the
        // direction already committed.
        if (phase.LockedTargetId != 0
            && context.Simulation.TryGetLiveEntityPosition(phase.LockedTargetId, out var trackedTargetPos, agent.ArenaIndex)
            && phase.CurrentPhase == AttackPhase.Preparing)
        {
            context.UpdateFacingDirection(agent, trackedTargetPos);
        }
    }

    /// <summary>
    /// Ordinary hits pass a chain of guards: a locked target, the target still live, diplomacy
    /// allowing damage, and no arrow fired in place of a melee hit.
    /// </summary>
    private void ApplyAttackDamage(AIAgentState agent, AIBehaviorContext context, int currentTick)
    {
        var phase = agent.AttackPhase;
        var targetId = phase.LockedTargetId;

        if (targetId == 0)
            return;

        if (!context.Simulation.TryGetLiveEntityPosition(
                targetId,
                out var currentTargetPosition,
                agent.ArenaIndex))
            return;
        if (!DiplomacyResolver.CanAgentDamageEntity(context.Simulation, agent, targetId))
            return;

        if (CreatureRangedAttack.TryFireArrowOnStrike(agent, context, currentTargetPosition, currentTick))
            return;

        var attackRange = agent.Agent.AttackRange;
        var targetRadius = context.Simulation.GetEntityRadius(targetId);

        // The capsule uses the direction locked at attack start, so a target that moves out of
        // that line during the windup is missed.
        var isInMeleeRange = MeleeGeometry.IsTargetInAIMeleeCapsule(
            new Vector2(agent.Position.X, agent.Position.Z),
            new Vector2(phase.AttackDirection.X, phase.AttackDirection.Z),
            new Vector2(currentTargetPosition.X, currentTargetPosition.Z),
            attackRange,
            targetRadius);

        if (!isInMeleeRange)
            return;

        // The strike event is emitted first, then the damage is queued, then contact knockback is
        // applied.
        context.DamageSystem.EmitSimulationEvent(SimulationEventPayload.AttackStrike(
            agent.EntityId,
            targetId,
            phase.ActiveAttackPreset,
            0f,
            false,
            false));

        context.DamageSystem.QueueDamage(
            targetId,
            agent.EntityId,
            agent.Agent.AttackDamage,
            context.ResolveDamageType(agent),
            DamageSourceKind.Creature,
            impactProfile: AIMeleeAnimationResolver.ResolveImpactProfile(phase.ActiveAttackPreset));

        KnockbackUtility.ApplyAIMeleeContactKnockback(context.Simulation, agent, targetId,
            AttackImpulseProfile.AIMelee, currentTick);
    }

    private void ApplySquadPositioning(AIAgentState agent, AIBehaviorContext context, int currentTick)
    {
        context.ApplyStandingPosition(agent, currentTick);
    }

    /// <summary>
    /// The goal is a point safeDistance from the target along the away direction, not a fixed step
    /// from the agent, and speed is scaled by the backpedal factor.
    /// </summary>
    private void MoveAwayFrom(AIAgentState agent, Vector3 targetPosition, float safeDistance, AIBehaviorContext context)
    {
        var agentMoveSpeed = agent.Agent.MoveSpeed * AiRetreatTuning.ResolveBackpedalScale(agent);

        var safetyPosition = agent.Position;
        var navigationGrid = context.ResolveNavigationGrid(agent.X, agent.Z, agent.ArenaIndex);
        
        // 理想的な逃げ方向（ターゲットから離れる方向）
        var desiredDirection = agent.Position - targetPosition;
        desiredDirection.Y = 0;
        
        // The agent is almost on the target, so a tick- and id-based angle is used, e.g. tick 100
        // and id 5 give 10.5 rad.
        if (desiredDirection.LengthSquared() < 0.01f)
        {
            // Deterministic fallback: vary by simulation tick AND entity id (no RNG)
            float angle = (context.Simulation.CurrentTick + agent.EntityId) * 0.1f;
            desiredDirection = new Vector3(MathF.Cos(angle), 0, MathF.Sin(angle));
        }
        else
        {
            desiredDirection = Vector3.Normalize(desiredDirection);
        }

        // Per-creature retreat fan: rotates the retreat direction slightly so retreating creatures spread out.
        var retreatFan = StandoffRetreatFan(agent.EntityId);
        // Standard 2D rotation on the XZ plane by the per-creature fan angle.
        if (retreatFan != 0f)
        {
            var cosF = MathF.Cos(retreatFan);
            var sinF = MathF.Sin(retreatFan);
            desiredDirection = new Vector3(
                desiredDirection.X * cosF - desiredDirection.Z * sinF, 0f,
                desiredDirection.X * sinF + desiredDirection.Z * cosF);
        }

        var safetyCandidate = targetPosition + desiredDirection * safeDistance;

        // 障害物・壁反射（行き止まり対策）
        if (navigationGrid != null && !navigationGrid.IsWalkable(safetyCandidate.X, safetyCandidate.Z))
        {
            // 壁に当たっている場合、その壁に沿って横に移動する（スライド）
            var baseAngle = MathF.Atan2(desiredDirection.Z, desiredDirection.X);
            float[] angleOffsets = [MathF.PI / 4f, -MathF.PI / 4f, MathF.PI / 2f, -MathF.PI / 2f, MathF.PI * 0.75f, -MathF.PI * 0.75f];
            
            foreach (var offset in angleOffsets)
            {
                var checkAngle = baseAngle + offset;
                var checkDir = new Vector3(MathF.Cos(checkAngle), 0, MathF.Sin(checkAngle));
                var checkPos = targetPosition + checkDir * safeDistance;
                
                if (navigationGrid.IsWalkable(checkPos.X, checkPos.Z))
                {
                    safetyCandidate = checkPos;
                    desiredDirection = checkDir;
                    break;
                }
            }

            // 現在地から一歩先が歩けるか確認し、無理なら壁に沿って移動
            var wallStepDist = 1.0f; // 先に進む距離
            var stepPos = safetyPosition + desiredDirection * wallStepDist;
            
            if (!navigationGrid.IsWalkable(stepPos.X, stepPos.Z))
            {
                // 完全に行き止まりに近いなら、壁に対してさらに90度回転した方向を試す
                var turnAngle = baseAngle + MathF.PI / 2f;
                var turnDir = new Vector3(MathF.Cos(turnAngle), 0, MathF.Sin(turnAngle));
                var turnStepPos = safetyPosition + turnDir * wallStepDist;
                
                if (navigationGrid.IsWalkable(turnStepPos.X, turnStepPos.Z))
                {
                    context.ApplySmoothMovement(agent, turnDir, agentMoveSpeed);
                }
                else
                {
                    var oppositeTurnDir = new Vector3(MathF.Cos(turnAngle + MathF.PI), 0, MathF.Sin(turnAngle + MathF.PI));
                    var oppositeTurnStepPos = safetyPosition + oppositeTurnDir * wallStepDist;
                    
                    if (navigationGrid.IsWalkable(oppositeTurnStepPos.X, oppositeTurnStepPos.Z))
                    {
                        context.ApplySmoothMovement(agent, oppositeTurnDir, agentMoveSpeed);
                    }
                    else
                    {
                        context.ClearMovement(agent);
                    }
                }
            }
            else
            {
                context.ApplySmoothMovement(agent, desiredDirection, agentMoveSpeed);
            }
        }
        else
        {
            // A walkable goal is reached by pathing, again with the backpedal speed scale.
            context.MoveAlongPath(agent, safetyCandidate, context.Simulation.CurrentTick,
                AiRetreatTuning.ResolveBackpedalScale(agent));
        }
    }

    /// <summary>
    /// Steps the stored angle around the target and steers toward the point at orbitRadius on that
    /// angle.
    /// </summary>
    private void OrbitAround(AIAgentState agent, Vector3 targetPosition, float orbitRadius, AIBehaviorContext context, int currentTick)
    {
        var navigationGrid = context.ResolveNavigationGrid(agent.X, agent.Z, agent.ArenaIndex);

        if (!_orbitAngles.TryGetValue(agent.EntityId, out var currentAngle))
        {
            var diff = agent.Position - targetPosition;
            currentAngle = MathF.Atan2(diff.Z, diff.X);
            _orbitAngles[agent.EntityId] = currentAngle;
        }

        // Always orbit counter-clockwise: deterministic (no per-creature direction draw). On a
        // blocked arc the opposite way is still tried below before falling back to a short step.
        var forwardAngle = currentAngle + OrbitAngleSpeed;
        // Only the upward wrap is handled; an angle seeded negative from Atan2 stays negative
        // until it climbs past 0.
        if (forwardAngle > MathF.PI * 2)
        {
            forwardAngle -= MathF.PI * 2;
        }

        var forwardCandidate = new Vector3(
            targetPosition.X + MathF.Cos(forwardAngle) * orbitRadius,
            0,
            targetPosition.Z + MathF.Sin(forwardAngle) * orbitRadius);

        var forwardWalkable = navigationGrid == null || navigationGrid.IsWalkable(forwardCandidate.X, forwardCandidate.Z);

        // Fallback order: forward arc, backward arc, a point at 0.8 × radius on the current angle,
        // and finally pathing straight to the target.
        if (!forwardWalkable)
        {
            var backwardAngle = currentAngle - OrbitAngleSpeed;
            if (backwardAngle < 0)
            {
                backwardAngle += MathF.PI * 2;
            }

            var backwardCandidate = new Vector3(
                targetPosition.X + MathF.Cos(backwardAngle) * orbitRadius,
                0,
                targetPosition.Z + MathF.Sin(backwardAngle) * orbitRadius);

            if (navigationGrid == null || navigationGrid.IsWalkable(backwardCandidate.X, backwardCandidate.Z))
            {
                forwardAngle = backwardAngle;
                forwardCandidate = backwardCandidate;
            }
            else
            {
                var shortStepRadius = orbitRadius * 0.8f;
                forwardCandidate = new Vector3(
                    targetPosition.X + MathF.Cos(currentAngle) * shortStepRadius,
                    0,
                    targetPosition.Z + MathF.Sin(currentAngle) * shortStepRadius);

                if (navigationGrid != null && !navigationGrid.IsWalkable(forwardCandidate.X, forwardCandidate.Z))
                {
                    context.MoveAlongPath(agent, targetPosition, currentTick);
                    return;
                }
            }
        }

        // In the short-step case the stored angle still moves to the forward angle even though the
        // agent is steered toward a point on the current angle.
        _orbitAngles[agent.EntityId] = forwardAngle;
        var toCandidate = forwardCandidate - agent.Position;
        toCandidate.Y = 0;

        // Within about 0.32 units (squared 0.1) of the candidate, the agent stops rather than
        // jitter.
        if (toCandidate.LengthSquared() > 0.1f)
        {
            var orbitDirection = Vector3.Normalize(toCandidate);

            if (navigationGrid != null)
            {
                var orbitLookAhead = 1.0f;
                var orbitCandidatePos = agent.Position + orbitDirection * orbitLookAhead;
                // A wall one unit ahead switches from direct steering to pathing toward the orbit
                // point.
                if (!navigationGrid.IsWalkable(orbitCandidatePos.X, orbitCandidatePos.Z))
                {
                    context.MoveAlongPath(agent, forwardCandidate, currentTick);
                    return;
                }
            }

            // Orbiting moves at 70% of normal speed.
            context.ApplySmoothMovement(agent, orbitDirection, agent.Agent.MoveSpeed * 0.7f);
        }
        else
        {
            context.ClearMovement(agent);
        }
    }
}
