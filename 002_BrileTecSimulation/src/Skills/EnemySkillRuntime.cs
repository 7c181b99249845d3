/*
 * Runs creature skill casts as a per-tick state machine. TryBegin first tries trait-driven
 * reactions and then a weighted scoring pass over the creature's skill slots. On success it spends
 * mana, starts the skill's cooldown, stores a pending EnemySkillCast and rewrites the agent's
 * attack-phase timing. Each tick, Update cancels casts that became invalid, runs the effect at
 * HitTick (charge movement, trait effect, arrow, area effect or radial explosion) and calls Finish
 * at EndTick, which puts back the attack-phase timing saved in the cast. Explode, HealingUtility
 * and AreaUtility all refill the shared scratch lists _targets and _agentTargets, so each call
 * overwrites the previous results.
 */
using System.Numerics;
using CombatCore;
using CombatCore.Animation;
using CombatCore.Attacks;
using CombatCore.Damage;
using CombatCore.Status;
using BrileTec.Shared.AI;
using BrileTec.Shared.Combat;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;
using BrileTec.Shared.WorldObjects;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.AI.Behaviors;
using BrileTec.Simulation.Diplomacy;
using BrileTec.Simulation.Skills.Effects;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Skills;

/// <summary>Executes skills from a creature's persisted ordered, weighted skill profile.</summary>
public sealed class EnemySkillRuntime
{
    /// <summary>
    /// Charge speed in distance units per second. TryBegin turns a charge's distance into travel
    /// ticks with it, and CanRepresentTiming uses it for a worst-case charge over the full tuning
    /// range. For example, a 17-unit charge takes 0.5 s of travel.
    /// </summary>
    internal const float ChargeTravelSpeed = 34f;

    private readonly SimulationContext _context; private readonly DamageSystem _damage; private readonly StatusEffectSystem _status;
    /// <summary>
    /// _allocateCastId supplies the cast ids. They key the Refunds map, tag arrows and damage
    /// requests through SourceCastId, and are passed in complemented form to StrengthRolls.Retain.
    /// </summary>
    private readonly ProjectileSystem _projectiles; private readonly SkillEffectContext _effects; private readonly Func<int> _allocateCastId;

    internal EnemySkillRuntime(SimulationContext context, DamageSystem damage, StatusEffectSystem status, ProjectileSystem projectiles, SkillEffectContext effects, Func<int> allocateCastId)
    { _context = context; _damage = damage; _status = status; _projectiles = projectiles; _effects = effects; _allocateCastId = allocateCastId; }

    /// <summary>
    /// Returns true only when a cast has been committed: mana is paid, a cooldown is set, a pending
    /// cast is stored and the agent is put in the Attack state. Every false return happens before
    /// the agent's skill state, mana or attack phase is changed, except that the mana check at the
    /// end follows the SelectionOrdinal increment and the cast-id allocation.
    /// </summary>
    public bool TryBegin(AIAgentState agent, AIBehaviorContext behavior, int targetId, int currentTick)
    {
        if (ActorLocomotionPolicy.BlocksAttack(agent)) return false;
        // A new cast needs a living, spawned caster with no pending cast, a Steady attack phase,
        // no attack cooldown, no attack block, and a known creature template. The template's skill
        // list must be non-null and have at most four slots.
        if (!agent.IsAlive || !agent.IsSpawned || agent.Vitals.IsDead || agent.EnemySkills?.Pending is not null ||
            agent.AttackPhase.CurrentPhase != AttackPhase.Steady || agent.State.AttackCooldownRemaining > 0 ||
            agent.StatusEffects.IsAttackBlocked() ||
            !_context.GameData.Creatures.TryGetValue(agent.CreatureTemplateId, out CreatureDefinition? creature) ||
            creature.Skills is null || creature.Skills.Count > 4)
            return false;
        // Trait reactions take priority. The weighted slot selection runs only when no trait
        // candidate is found.
        if (!TrySelectTrait(agent, creature, targetId, currentTick, out Candidate selected) && !TrySelect(agent, behavior, creature, targetId, currentTick, out selected)) return false;
        // targetId is replaced with the candidate's target. Self-targeted and trait skills aim at
        // the caster's own entity id, and the caller's target is not used for them.
        Vector3 tp = selected.Target; targetId = selected.TargetId; float targetDistanceSquared = selected.DistanceSquared;
        EnemySkillState skills = agent.EnemySkills ??= new EnemySkillState(); skills.SelectionOrdinal++;
        SkillDefinition skill = selected.Skill;
        // Selection above has already resolved the full rank tuning and domain rules.
        Vector2 dd = new(tp.X - agent.X, tp.Z - agent.Z); dd = dd.LengthSquared() > 1e-6f ? Vector2.Normalize(dd) : Vector2.UnitY;
        // Cast and recovery time are each at least one tick, so HitTick is always after StartTick
        // and EndTick is always after HitTick.
        int ct = Math.Max(1, _effects.SecondsToTicks(skill.CastTimeSeconds)), rt = Math.Max(1, _effects.SecondsToTicks(skill.RecoverySeconds));
        // A charge covers the tuning range but stops at the target's distance. For example, with
        // range 10 and a target 6 units away, travel is 6. All other effect types have zero travel
        // and zero travel ticks.
        float travel = skill.EffectType == SkillEffectType.Charge ? MathF.Min(selected.Tuning.Range, MathF.Sqrt(targetDistanceSquared)) : 0f;
        // A charge with any travel gets at least one travel tick. For example, 6 units at 34 per
        // second is about 0.18 s, converted by SecondsToTicks.
        int mt = travel > 0f ? Math.Max(1, _effects.SecondsToTicks(travel / ChargeTravelSpeed)) : 0;
        CombatAnimationPreset preset = skill.AnimationPreset ?? (skill.EffectType == SkillEffectType.Arrow ? CombatAnimationPreset.Bow : CombatAnimationPreset.Punch);
        AttackStateComponent phase = agent.AttackPhase;
        // EndTick is start + cast + travel + recovery. For example, at tick 100 with ct 10, mt 6
        // and rt 8, HitTick is 110 and EndTick is 124. The attack phase's current windup, strike
        // and recovery ticks are copied into the cast so Finish can restore them.
        EnemySkillCast c = new(_allocateCastId(), skill.Id, skill.EffectType,
            ContentVisualTags.ResolveSkillTheme(skill.VisualTheme, skill.DamageType), agent.TeamId, agent.ArenaIndex, targetId, new Vector2(tp.X, tp.Z), dd,
            currentTick, currentTick + ct, currentTick + ct + mt + rt, selected.Tuning, skill.DamageType, skill.StatusEffect,
            skill.EffectStackMode, skill.EffectMaxStacks, _effects.ResolveStatusDurationTicks(skill, selected.Tuning), _effects.ResolveAuthoredPeriodicPulseCount(skill), preset,
            phase.WindupTicks, phase.StrikeTicks, phase.RecoveryTicks, false)
        { Origin = new Vector2(agent.X, agent.Z), TravelDistance = travel, TravelTicks = mt,
            RecoveryTicks = rt, MaximumTargets = skill.MaximumTargets, HealingMagicCoefficient = skill.HealingMagicCoefficient,
            WeaponRequirement = skill.WeaponRequirement, ManaSpent = ManaCost(agent, skill) };
        // Mana is checked again here against the exact cost, and it is deducted only on this path.
        if (agent.TraitState.Mana < c.ManaSpent) return false; agent.TraitState.Mana -= c.ManaSpent;
        // Casters with Magic tier II or higher get a refund record under the cast id. It expires
        // DurationSeconds + Range/10 + 1 seconds after EndTick; for example, duration 2 and range
        // 10 give 4 s. Update removes expired records.
        if (c.ManaSpent > 0f && agent.Traits.Magic >= TraitTier.II)
            skills.Refunds[c.CastId] = new CreatureManaRefund { Spent = c.ManaSpent, ExpiryTick = c.EndTick + _effects.SecondsToTicks(c.Tuning.DurationSeconds + c.Tuning.Range / 10f + 1f) };
        // Casting Guard uses up the pending defensive reaction, so TrySelectTrait's Defence III
        // branch does not pick Guard again for the same reaction.
        if (skill.EffectType is SkillEffectType.Guard) agent.TraitState.DefensiveReactionPending = false;
        // Cleared for every new cast. FireArrow sets it again when an arrow is actually released.
        agent.LastBowFrame = null;
        skills.Pending = c; agent.TraitState.StrengthRolls.Retain(~c.CastId, c.EndTick, currentTick);
        // The cooldown starts when the cast begins, not when it lands, and is scaled by the
        // caster's Magic tier multiplier.
        skills.CooldownUntilTicks[skill.Id] = currentTick + _effects.SecondsToTicks(selected.Tuning.CooldownSeconds * CreatureTraitRules.CooldownMultiplier(agent.Traits.Magic));
        // The attack phase is retimed to the skill: windup equals cast time, strike lasts one
        // tick, and recovery equals the skill's recovery. Finish restores the saved values.
        phase.WindupTicks = ct; phase.StrikeTicks = 1; phase.RecoveryTicks = rt;
        phase.BeginAttack(currentTick, new Vector3(dd.X, 0f, dd.Y), targetId, preset, AttackStyleId.Slash);
        // SuppressMeleeStrike stays set for the whole cast and is cleared again only in Finish.
        phase.SuppressMeleeStrike = true; agent.AttackPhase = phase; behavior.UpdateFacingDirection(agent, tp);
        behavior.TransitionState(agent, AIState.Attack, currentTick); behavior.ClearMovement(agent); return true;
    }

    /// <summary>
    /// Walks every agent once per tick. Expired refunds are pruned even for agents that have no
    /// pending cast.
    /// </summary>
    public void Update(int currentTick)
    {
        foreach (AIAgentState agent in _context.GetAllAgents())
        {
            // The expired keys are copied with ToArray first, because removing entries from a
            // dictionary while enumerating it would throw.
            if (agent.EnemySkills is not null)
                foreach (int castId in agent.EnemySkills.Refunds.Where(p => currentTick >= p.Value.ExpiryTick).Select(p => p.Key).ToArray())
                    agent.EnemySkills.Refunds.Remove(castId);
            EnemySkillCast? cast = agent.EnemySkills?.Pending; if (cast is null) continue;
            // Death, despawn or a change of arena cancels a cast at any stage. An attack block, or
            // a weapon skill whose limb injuries prevent attacking, cancels it only before the
            // effect has run. The cancel event is emitted only for casts that never executed.
            if (!agent.IsAlive || !agent.IsSpawned || agent.Vitals.IsDead || agent.ArenaIndex != cast.ArenaIndex ||
                (!cast.Executed && (agent.StatusEffects.IsAttackBlocked() || cast.WeaponRequirement != SkillWeaponRequirement.None && !LimbInjuryRuntime.CanAttack(agent))))
            { Finish(agent, cast, currentTick); if (!cast.Executed) _damage.EmitSimulationEvent(SimulationEventPayload.SkillCastCancelled(agent.EntityId)); continue; }
            // Velocity is zeroed on every tick of a cast. Charges move the caster by setting its
            // position directly, not through velocity.
            agent.VelocityX = 0f; agent.VelocityZ = 0f;
            if (!cast.Executed && currentTick >= cast.HitTick)
            {
                // While AdvanceCharge returns false, the charge is still travelling and continue
                // skips both execution and the EndTick check. Once it returns true, the Charge
                // test fails, the later branches do not match Charge, and the final else calls
                // Explode at the landing point that AdvanceCharge wrote into cast.Target.
                if (cast.EffectType == SkillEffectType.Charge && !AdvanceCharge(agent, ref cast, currentTick)) continue;
                else if (cast.EffectType is SkillEffectType.Blink or SkillEffectType.Guard or SkillEffectType.Remedy) ExecuteTrait(agent, cast, currentTick);
                else if (cast.EffectType == SkillEffectType.Arrow) FireArrow(agent, cast, currentTick);
                else if (cast.EffectType is SkillEffectType.HealingArea or SkillEffectType.Guard or SkillEffectType.WebArea or SkillEffectType.RepulsionAura)
                    _effects.Areas.Start(agent, new SkillDefinition { Id = cast.SkillId, EffectType = cast.EffectType, VisualTheme = cast.Theme,
                        DamageType = cast.DamageType, MaximumTargets = cast.MaximumTargets, HealingMagicCoefficient = cast.HealingMagicCoefficient }, cast.Tuning,
                        cast.EffectType == SkillEffectType.WebArea ? cast.Target.X : agent.X, cast.EffectType == SkillEffectType.WebArea ? cast.Target.Y : agent.Z,
                        currentTick, cast.CastId);
                else Explode(agent, cast, currentTick);
                // The cast value is replaced with a copy marked Executed and stored back, because
                // the pending cast is only changed by writing a new value.
                cast = cast with { Executed = true }; agent.EnemySkills.Pending = cast;
                // The attack phase jumps straight to Recovery on the hit tick, whatever time was
                // left in the windup.
                AttackStateComponent phase = agent.AttackPhase; phase.CurrentPhase = AttackPhase.Recovery; phase.PhaseStartTick = currentTick; agent.AttackPhase = phase;
                agent.LastAttackCommitTick = currentTick;
                _damage.EmitSimulationEvent(SimulationEventPayload.AttackStrike(agent.EntityId, cast.TargetId, cast.AnimationPreset, 0f));
            }
            // This uses the latest cast value, so a charge's recomputed EndTick applies. If
            // EndTick has already passed on the hit tick, the cast finishes in the same tick.
            if (currentTick >= cast.EndTick) Finish(agent, cast, currentTick);
        }
    }

    /// <summary>
    /// Appends one entry per living, spawned agent with a pending cast. Agents are read into the
    /// reused _snapshotAgents list rather than enumerated directly.
    /// </summary>
    public void AppendSnapshots(List<SkillCastStateEntrySnapshot> snapshots, int currentTick)
    {
        _context.ReadAgents(_snapshotAgents);
        foreach (AIAgentState agent in _snapshotAgents)
        {
            if (!agent.IsAlive || !agent.IsSpawned || agent.EnemySkills?.Pending is not { } cast) continue;
            // Arrows and charges are reported with Direction target mode. Every other effect is
            // reported as a Point.
            bool predicted = cast.EffectType is SkillEffectType.Arrow or SkillEffectType.Charge;
            snapshots.Add(new SkillCastStateEntrySnapshot(cast.CastId, agent.EntityId, cast.TeamId, cast.SkillId, cast.Theme,
                predicted ? SkillTargetMode.Direction : SkillTargetMode.Point, cast.Executed ? SkillCastVisualState.Impact : SkillCastVisualState.Casting,
                SkillCastVisualFlags.None,
                cast.Target.X, cast.Target.Y, cast.Direction.X, cast.Direction.Y, cast.Tuning.Radius, cast.Tuning.Range, cast.StartTick, cast.HitTick, cast.EndTick, (byte)cast.Tuning.EffectiveRank));
        }
    }

    /// <summary>
    /// Finish must run before EnemySkills is set to null, because it writes through
    /// agent.EnemySkills. Dropping the state also discards cooldowns and refunds.
    /// </summary>
    public void Clear()
    {
        foreach (AIAgentState agent in _context.GetAllAgents())
        {
            if (agent.EnemySkills?.Pending is { } cast) Finish(agent, cast, _context.CurrentTick);
            agent.EnemySkills = null;
        }
    }

    /// <summary>
    /// Moves a charging caster by one tick's share of the travel distance. Returns true when the
    /// charge ends, either because the full distance is covered or because the arena edge, a wall
    /// or a world object stopped it.
    /// </summary>
    private bool AdvanceCharge(AIAgentState agent, ref EnemySkillCast cast, int tick)
    {
        // The fraction of travel done after this tick. For example, with HitTick 110 and
        // TravelTicks 6, tick 110 gives 1/6 and tick 115 gives 1.
        float fraction = Math.Clamp((tick - cast.HitTick + 1f) / Math.Max(1, cast.TravelTicks), 0f, 1f);
        AgilityTracking tracking = CreatureTraitRules.Tracking(CreatureTraitRules.EffectiveAgility(agent.Traits, agent.ArchetypeId));
        // The fraction already applied, taken from LastTravelTick, or from HitTick - 1 (which
        // gives 0) on the first step. Moving by the difference means skipped ticks still add up to
        // exactly TravelDistance.
        float previousFraction = Math.Clamp((Math.Max(cast.HitTick - 1, cast.LastTravelTick) - cast.HitTick + 1f) / Math.Max(1, cast.TravelTicks), 0f, 1f);
        // Steering toward a still-hostile target happens only while the applied fraction is below
        // the agility ChargeWindow, and only until 60 degrees of total steering are used.
        if (previousFraction < tracking.ChargeWindow && cast.SteeringDegrees < 60f && TryGetHostilePosition(agent, cast.TargetId, out Vector3 pursuit))
        {
            // The turn rate is capped so a single tick cannot go past the 60-degree budget. For
            // example, with 50 degrees used, at most 10 degrees per tick are allowed.
            tracking = tracking with { DegreesPerSecond = MathF.Min(tracking.DegreesPerSecond, (60f - cast.SteeringDegrees) * _effects.TicksPerSecond) };
            Vector2 turned = CreatureTraitRules.TurnTowards(cast.Direction, new Vector2(pursuit.X - agent.X, pursuit.Z - agent.Z), tracking, 1f / _effects.TicksPerSecond);
            // The unsigned angle between the old and new direction in degrees, computed as atan2
            // of the 2D cross product over the dot product.
            float delta = MathF.Abs(MathF.Atan2(cast.Direction.X * turned.Y - cast.Direction.Y * turned.X, Vector2.Dot(cast.Direction, turned))) * 180f / MathF.PI;
            // Facing and attack direction follow the steered direction. Both are copied out,
            // changed and written back.
            cast = cast with { Direction = turned, SteeringDegrees = MathF.Min(60f, cast.SteeringDegrees + delta) }; var state = agent.State; state.FacingDirection = new Vector3(turned.X, 0f, turned.Y); agent.State = state;
            AttackStateComponent phase = agent.AttackPhase; phase.AttackDirection = state.FacingDirection; agent.AttackPhase = phase;
        }
        Vector2 next = new Vector2(agent.X, agent.Z) + cast.Direction * (cast.TravelDistance * MathF.Max(0f, fraction - previousFraction));
        cast = cast with { LastTravelTick = tick }; agent.EnemySkills!.Pending = cast;
        bool blocked = false;
        // Clamping to the playable area counts as blocked when it moves the point by more than
        // 0.01 (summed absolute difference on both axes).
        if (_context.MultiArena is { } travelArena)
        {
            (float restrictedX, float restrictedZ) = travelArena.ClampToPlayableArea(next.X, next.Y, agent.ArenaIndex);
            blocked = MathF.Abs(restrictedX - next.X) + MathF.Abs(restrictedZ - next.Y) > 0.01f;
            next = new Vector2(restrictedX, restrictedZ);
        }

        // On a wall hit the step is cut to 2% of the segment short of the contact fraction, so the
        // caster stops before the wall.
        if (_context.ArenaLayout is { } wallArena && WallCollisionHelper.TryIntersectAnyWall(
                wallArena, agent.X, agent.Z, next.X, next.Y, agent.Radius,
                out float wallFraction, out _, out _, 0f))
        {
            next = new Vector2(agent.X, agent.Z) + (next - new Vector2(agent.X, agent.Z)) * MathF.Max(0f, wallFraction - 0.02f);
            blocked = true;
        }
        // World-object blocking compares positions at sampled ground heights for both the start
        // and end of the step.
        if (_context.ArenaLayout is { } objectArena && WorldObjectCollision.IsMovementBlocked(
                objectArena, agent.ArenaIndex,
                new Vector3(agent.X, WorldObjectGround.Sample(_context.MultiArena, agent.ArenaIndex, agent.X, agent.Z), agent.Z),
                new Vector3(next.X, WorldObjectGround.Sample(_context.MultiArena, agent.ArenaIndex, next.X, next.Y), next.Y),
                agent.Radius, agent.Height, out ObjectColliderHit hit))
        {
            next = new Vector2(agent.X, agent.Z) + (next - new Vector2(agent.X, agent.Z)) * MathF.Max(0f, hit.Fraction - 0.02f);
            blocked = true;
        }
        // Spatial grids are invalidated after every position change. The charge keeps going only
        // when it was not blocked and has not reached full travel.
        agent.X = next.X; agent.Z = next.Y; _context.InvalidateDynamicSpatialGrids(); if (!blocked && fraction < 1f) return false;
        // The landing point becomes the explosion centre, and recovery is measured again from this
        // tick, so an early stop still gets the full recovery time.
        cast = cast with { Target = next, EndTick = tick + cast.RecoveryTicks }; agent.EnemySkills.Pending = cast; return true;
    }

    /// <summary>
    /// Ends a cast, whether it completed or was cancelled: it leaves Recovery, restores the attack
    /// phase's original tick lengths, clears the melee suppression and removes the pending cast.
    /// </summary>
    private static void Finish(AIAgentState agent, EnemySkillCast cast, int currentTick)
    {
        AttackStateComponent phase = agent.AttackPhase; phase.CurrentPhase = AttackPhase.Recovery; phase.TransitionToNextPhase(currentTick);
        phase.WindupTicks = cast.OriginalWindupTicks; phase.StrikeTicks = cast.OriginalStrikeTicks; phase.RecoveryTicks = cast.OriginalRecoveryTicks;
        phase.SuppressMeleeStrike = false; agent.AttackPhase = phase; agent.EnemySkills!.Pending = null;
    }

    /// <summary>
    /// Rejects skills whose cast, worst-case charge, recovery, cooldown or duration ticks, added to
    /// the current tick, would reach int.MaxValue. The sums are done in double so the check itself
    /// cannot overflow.
    /// </summary>
    private bool CanRepresentTiming(SkillDefinition skill, ResolvedSkillCastTuning tuning, int currentTick) =>
        (double)Math.Max(1f, MathF.Round(skill.CastTimeSeconds * _effects.TicksPerSecond)) +
        (skill.EffectType == SkillEffectType.Charge ? Math.Ceiling(tuning.Range / ChargeTravelSpeed * _effects.TicksPerSecond) : 0) +
        Math.Max(1f, MathF.Round(skill.RecoverySeconds * _effects.TicksPerSecond)) + currentTick < int.MaxValue &&
        (double)MathF.Round(tuning.CooldownSeconds * _effects.TicksPerSecond) + currentTick < int.MaxValue &&
        (double)MathF.Round(tuning.DurationSeconds * _effects.TicksPerSecond) + currentTick < int.MaxValue;

    /// <summary>
    /// Looks up a player with the id first, then an agent. Either must be alive, spawned, in the
    /// caster's arena and hostile by diplomacy. A player's Y coordinate becomes Z, with height 0.
    /// </summary>
    private bool TryGetHostilePosition(AIAgentState source, int targetId, out Vector3 position)
    {
        position = default;
        PlayerState? player = _context.GetPlayerIfExists(targetId);
        if (player is not null && player.IsAlive && player.IsSpawned && player.ArenaIndex == source.ArenaIndex && DiplomacyResolver.CanAgentDamagePlayer(_context, source, player)) { position = new Vector3(player.X, 0f, player.Y); return true; }
        AIAgentState? other = _context.GetAgentIfExists(targetId);
        if (other is not null && other.IsAlive && other.IsSpawned && other.ArenaIndex == source.ArenaIndex && DiplomacyResolver.AreAgentsOpposed(_context, source, other)) { position = other.Position; return true; }
        return false;
    }

    private void FireArrow(AIAgentState agent, EnemySkillCast cast, int currentTick)
    {
        // Casters holding a bow release from a height resolved for humanoids. All other casters
        // release from a fixed 1.1.
        float release = agent.EquippedWeaponType == WeaponType.Bow
            ? ProjectileLaunchMath.ResolveHumanoidLaunchHeight(agent.EntityId, agent.ArchetypeId, 0f, false) : 1.1f;
        BowReleaseFrame frame = BowReleaseResolver.Resolve(_context, agent.EntityId, DamageSourceKind.Creature,
            new Vector2(agent.X, agent.Z), cast.Direction, release, currentTick, cast.TargetId, cast.Tuning.Range);
        const float BowSpeed = 37.95f;
        Vector3 velocity = frame.Direction * BowSpeed;
        // Power below 1 is raised to 1 so every arrow deals some base damage.
        ProjectileState p = ProjectileState.CreateStraightProjectileFromVelocity(0, agent.EntityId, frame.Center, velocity,
            MathF.Max(1f, cast.Tuning.Power), agent.TeamId, currentTick);
        p.SourceKind = DamageSourceKind.Creature; p.BowFrame = frame;
        p.Gravity = 18f; p.WorldSpaceLaunch = true;
        agent.LastBowFrame = frame;
        p.CollisionRadius = 0.12f; p.DamageType = cast.DamageType; p.SourceSkillId = cast.SkillId; p.SourceCastId = cast.CastId;
        p.DamageScalingMode = DamageScalingMode.Custom; p.SourceOutputMultiplier = cast.Tuning.DamageOutputMultiplier;
        p.CruiseHeightY = null;
        p.MuzzleSettleEndTick = 0;
        // Flight time is the range minus 0.6, divided by 23 units per second, converted to ticks
        // and then passed to ResolveArrowFlightTicks, with a minimum of one tick. For example,
        // range 24 gives about 1.02 s.
        p.MaxLifetimeTicks = Math.Max(1, ProjectileLaunchMath.ResolveArrowFlightTicks(
            MathF.Max(0f, cast.Tuning.Range - 0.6f) / 23f * _effects.TicksPerSecond));
        // The cast's status payload travels with the projectile so it can be applied on hit.
        p.HitStatusEffect = cast.StatusEffect; p.HitStatusMagnitude = cast.Tuning.EffectMagnitude; p.HitStatusDurationTicks = cast.StatusDurationTicks;
        p.HitStatusStackMode = cast.StackMode; p.HitStatusMaxStacks = cast.MaxStacks; p.HitStatusPeriodicPulseCount = cast.PeriodicPulseCount;
        p.HitStatusTier = cast.Tuning.StatusTier;
        _projectiles.SpawnProjectile(p);
    }

    /// <summary>
    /// Deals damage around cast.Target, which is the stored aim point or a charge's landing point.
    /// </summary>
    private void Explode(AIAgentState agent, EnemySkillCast cast, int currentTick)
    {
        // The radius is never below 0.5, even when the tuning radius is zero.
        Vector3 origin = new(cast.Target.X, 0f, cast.Target.Y); float radius = MathF.Max(0.5f, cast.Tuning.Radius);
        // Players and agents (excluding the caster) from the radius queries are merged into the
        // shared _targets list.
        _targets.Clear(); _context.QueryPlayersInRadius(origin, radius, _targets); _context.QueryAgentsInRadius(origin, radius, _agentTargets, agent.EntityId); _targets.AddRange(_agentTargets);
        // Targets are sorted by entity id so damage and status are queued in a deterministic
        // order.
        _targets.Sort((a, b) => a.Item1.CompareTo(b.Item1));
        foreach ((int targetId, _) in _targets)
        {
            // Each target must still be hostile, inside the radius measured from the ground-level
            // origin, and visible from the origin.
            if (!TryGetHostilePosition(agent, targetId, out Vector3 position) || Vector3.DistanceSquared(origin, position) > radius * radius ||
                !_effects.Areas.Visible(origin.X, origin.Z, position.X, position.Z)) continue;
            _damage.QueueDamage(new DamageRequest(targetId, agent.EntityId, MathF.Max(1f, cast.Tuning.Power), cast.DamageType,
                DamageScalingMode.Custom, false, true, true, 0, 0, DamageImpactProfile.Arrow, cast.Tuning.DamageOutputMultiplier, cast.SkillId) { SourceKind = DamageSourceKind.Creature, SourceCastId = cast.CastId });
            // A status effect is applied only when the cast has one and a positive duration.
            // Poison and Burn scale with magic, and all others use the custom scaling.
            if (cast.StatusEffect != StatusEffectType.None && cast.StatusDurationTicks > 0)
                _status.ApplyEffect(targetId, agent.EntityId, cast.StatusEffect, cast.StatusDurationTicks, cast.Tuning.EffectMagnitude, currentTick,
                    cast.StackMode, cast.MaxStacks, cast.SkillId,
                    cast.StatusEffect is StatusEffectType.Poison or StatusEffectType.Burn ? DamageScalingMode.Magic : DamageScalingMode.Custom,
                    1f, cast.PeriodicPulseCount, 0, DamageSourceKind.Creature);
        }
    }

    /// <summary>
    /// Negative authored costs count as zero. The cost is then scaled by the Magic tier multiplier.
    /// </summary>
    internal static float ManaCost(AIAgentState agent, SkillDefinition skill) =>
        MathF.Max(0f, skill.ManaCost) * CreatureTraitRules.ManaCostMultiplier(agent.Traits.Magic);
    /// <summary>
    /// Scratch buffers reused by Explode, HealingUtility and AreaUtility. Each call clears or
    /// overwrites them, so they hold only the latest query.
    /// </summary>
    private readonly List<(int, float)> _targets = new();
    private readonly List<(int EntityId, float DistanceSquared)> _agentTargets = new();
    private readonly List<AIAgentState> _snapshotAgents = new();

    /// <summary>
    /// A Defence III agent with a pending defensive reaction tries the first Guard skill in its
    /// slots, then falls back to fixed skill id 2901. A Magic III agent with a visible hostile
    /// within 4 units (squared distance 16) tries fixed id 2903 on itself, then a displacement
    /// skill with id 2902 that moves away from the threat.
    /// </summary>
    private bool TrySelectTrait(AIAgentState agent, CreatureDefinition creature, int targetId, int tick, out Candidate selected)
    {
        selected = default;
        if (agent.Traits.Defence == TraitTier.III && agent.TraitState.DefensiveReactionPending)
        {
            foreach (CreatureSkillSlot slot in creature.Skills)
                if (_context.GameData.Skills.TryGetValue(slot.SkillId, out SkillDefinition? guard) && guard.EffectType is SkillEffectType.Guard &&
                    TryTraitCandidate(agent, guard.Id, slot.Level, tick, agent.Position, agent.EntityId, out selected)) return true;
            if (TryTraitCandidate(agent, 2901, 1, tick, agent.Position, agent.EntityId, out selected)) return true;
        }
        if (agent.Traits.Magic != TraitTier.III || !TryGetHostilePosition(agent, targetId, out Vector3 threat) ||
            Vector3.DistanceSquared(agent.Position, threat) > 16f || !_effects.Areas.Visible(agent.X, agent.Z, threat.X, threat.Z)) return false;
        if (TryTraitCandidate(agent, 2903, 1, tick, agent.Position, agent.EntityId, out selected)) return true;
        if (!_context.GameData.Skills.TryGetValue(2902, out SkillDefinition? shout)) return false;
        // The direction away from the threat falls back to UnitX when the threat stands on the
        // caster.
        Vector2 away = new Vector2(agent.X - threat.X, agent.Z - threat.Z); away = away.LengthSquared() > .001f ? Vector2.Normalize(away) : Vector2.UnitX;
        for (int i = 0; i < 5; i++)
        {
            // Five escape angles are tried in order: 0, +45, -45, +90 and -90 degrees. For
            // example, i = 3 gives (4/2) × 1 = 2 quarter-pi steps, which is +90 degrees.
            float angle = (i == 0 ? 0 : (i + 1) / 2 * (i % 2 == 1 ? 1 : -1)) * MathF.PI / 4f;
            Vector2 direction = new(away.X * MathF.Cos(angle) - away.Y * MathF.Sin(angle), away.X * MathF.Sin(angle) + away.Y * MathF.Cos(angle));
            Vector2 bounded = new Vector2(agent.X, agent.Z) + direction * shout.Range;
            // A landing spot is accepted only when TryDisplace moves the caster at least one unit
            // and the spot ends more than 2 units from the threat.
            if (TryDisplace(agent, bounded, out Vector2 legal) && Vector2.Distance(legal, new Vector2(threat.X, threat.Z)) > 2f &&
                TryTraitCandidate(agent, shout.Id, 1, tick, new Vector3(legal.X, 0f, legal.Y), targetId, out selected)) return true;
        }
        return false;
    }
    /// <summary>
    /// Builds a candidate for any skill id, whether or not it is in the creature's slots. It checks
    /// support, cooldown, mana and timing, and resolves the tuning at the given rank.
    /// </summary>
    private bool TryTraitCandidate(AIAgentState agent, int id, int rank, int tick, Vector3 target, int targetId, out Candidate candidate)
    {
        candidate = default;
        if (!_context.GameData.Skills.TryGetValue(id, out SkillDefinition? skill) || !EnemySkillCapabilities.IsSupported(skill) ||
            ((agent.EnemySkills?.CooldownUntilTicks.TryGetValue(id, out int until) ?? false) && tick < until) || agent.TraitState.Mana < ManaCost(agent, skill)) return false;
        ResolvedSkillCastTuning tuning = ResolvedSkillCastTuning.Resolve(skill, rank, false);
        if (!CanRepresentTiming(skill, tuning, tick)) return false;
        candidate = new Candidate(skill, tuning, target, targetId, Vector3.DistanceSquared(agent.Position, target)); return true;
    }
    /// <summary>
    /// Shortens a desired move by clamping it to the arena, then cutting it at the first wall and
    /// at world objects, each time 2% short of contact. Succeeds only when at least one unit of
    /// movement remains.
    /// </summary>
    private bool TryDisplace(AIAgentState agent, Vector2 desired, out Vector2 legal)
    {
        Vector2 origin = new(agent.X, agent.Z);
        if (_context.MultiArena is { } arenas) { (float x, float z) = arenas.ClampToPlayableArea(desired.X, desired.Y, agent.ArenaIndex); desired = new(x, z); }
        if (_context.ArenaLayout is { } layout && WallCollisionHelper.TryIntersectAnyWall(layout, origin.X, origin.Y, desired.X, desired.Y,
            agent.Radius, out float w, out _, out _, 0f)) desired = origin + (desired - origin) * MathF.Max(0f, w - .02f);
        if (_context.ArenaLayout is { } objectLayout && WorldObjectCollision.IsMovementBlocked(objectLayout, agent.ArenaIndex,
            new(agent.X, WorldObjectGround.Sample(_context.MultiArena, agent.ArenaIndex, agent.X, agent.Z), agent.Z), new(desired.X, WorldObjectGround.Sample(_context.MultiArena, agent.ArenaIndex, desired.X, desired.Y), desired.Y),
            agent.Radius, agent.Height, out ObjectColliderHit hit)) desired = origin + (desired - origin) * MathF.Max(0f, hit.Fraction - .02f);
        legal = desired; return Vector2.DistanceSquared(origin, legal) >= 1f;
    }
    private void ExecuteTrait(AIAgentState agent, EnemySkillCast cast, int tick)
    {
        // Guard lasts for the tuning duration, and its damage reduction is clamped to the range 0
        // to 0.75.
        if (cast.EffectType == SkillEffectType.Guard) { agent.TraitState.GuardUntilTick = tick + _effects.SecondsToTicks(cast.Tuning.DurationSeconds); agent.TraitState.GuardReduction = Math.Clamp(cast.Tuning.EffectMagnitude, 0f, .75f); return; }
        if (cast.EffectType == SkillEffectType.Remedy) { agent.Injuries.Clear(tick); return; }
        // The Blink landing is checked again at execution time. If less than one unit of legal
        // movement remains, the caster does not move.
        if (cast.EffectType == SkillEffectType.Blink && TryDisplace(agent, cast.Target, out Vector2 landing)) { agent.X = landing.X; agent.Z = landing.Y; agent.VelocityX = agent.VelocityZ = 0f; _context.InvalidateDynamicSpatialGrids(); }
    }
    /// <summary>
    /// Pass one validates the whole profile. Any null slot, weight that is not finite or not
    /// positive, unknown or unsupported skill, level outside 1 to MaxLevel, unmet template weapon
    /// requirement or duplicate skill id rejects every slot. Pass two scores the usable slots and
    /// keeps the highest score.
    /// </summary>
    private bool TrySelect(AIAgentState agent, AIBehaviorContext behavior, CreatureDefinition creature, int targetId, int tick, out Candidate selected)
    {
        selected = default;
        for (int slotIndex = 0; slotIndex < creature.Skills.Count; slotIndex++)
        {
            CreatureSkillSlot slot = creature.Skills[slotIndex];
            if (slot is not null && float.IsFinite(slot.Weight) && slot.Weight > 0f &&
                _context.GameData.Skills.TryGetValue(slot.SkillId, out SkillDefinition? skill) &&
                EnemySkillCapabilities.IsSupported(skill) && slot.Level >= 1 && slot.Level <= skill.MaxLevel &&
                EnemySkillCapabilities.MeetsWeaponRequirement(creature.WeaponType, skill.WeaponRequirement))
            {
                for (int earlier = 0; earlier < slotIndex; earlier++)
                    if (creature.Skills[earlier].SkillId == slot.SkillId) return false;
            }
            else return false;
        }
        bool targetHostile = TryGetHostilePosition(agent, targetId, out Vector3 target);
        float best = 0f;
        foreach (CreatureSkillSlot slot in creature.Skills)
        {
            // The indexer is used because pass one has already confirmed that every slot's skill
            // exists.
            SkillDefinition skill = _context.GameData.Skills[slot.SkillId];
            if (skill.WeaponRequirement != SkillWeaponRequirement.None && !LimbInjuryRuntime.CanAttack(agent)) continue;
            if (!EnemySkillCapabilities.MeetsWeaponRequirement(agent.EquippedWeaponType, skill.WeaponRequirement)) continue;
            if ((agent.EnemySkills?.CooldownUntilTicks.TryGetValue(slot.SkillId, out int until) ?? false) && tick < until) continue;
            ResolvedSkillCastTuning tuning = ResolvedSkillCastTuning.Resolve(skill, slot.Level, false);
            if (!CanRepresentTiming(skill, tuning, tick) || agent.TraitState.Mana < ManaCost(agent, skill)) continue;
            if (skill.EffectType == SkillEffectType.Remedy && !agent.Injuries.Any) continue;
            // Target mode is the selection domain, not merely where the already-selected hit happens to land.
            bool targetedDomain = skill.TargetMode == SkillTargetMode.Self; Vector3 domain = targetedDomain ? agent.Position : target;
            // Rejects a skill when its domain lies outside the tuning range or the distance is not
            // finite. Self-mode domains always pass, because their distance is zero.
            float domainDistanceSquared = Vector3.DistanceSquared(agent.Position, domain); if (!float.IsFinite(domainDistanceSquared) || domainDistanceSquared > tuning.Range * tuning.Range) continue;
            float potency;
            // Remedy scores 100 and Guard scores 80 only when their trigger is present. Healing
            // scores by HealingUtility. RepulsionAura scores 8 per eligible hostile around the
            // caster.
            if (skill.EffectType == SkillEffectType.Remedy) potency = agent.Injuries.Any ? 100 : 0;
            else if (skill.EffectType == SkillEffectType.Guard) potency = agent.TraitState.DefensiveReactionPending ? 80 : 0;
            else if (skill.EffectType == SkillEffectType.HealingArea) { potency = HealingUtility(agent, skill, tuning); if (potency <= 0) continue; }
            else if (skill.EffectType is SkillEffectType.Guard or SkillEffectType.RepulsionAura)
            { potency = AreaUtility(agent, agent.Position, tuning.Radius, false) * 8; if (potency <= 0) continue; }
            else
            {
                if (!targetHostile || !_effects.Areas.Visible(agent.X, agent.Z, target.X, target.Z)) continue;
                if (skill.EffectType == SkillEffectType.Arrow && !CreatureRangedAttack.HasClearArrowPath(agent, behavior, target)) continue;
                // Offensive base potency is min(Power, 40) × 0.3 + 4, so it ranges from 4 to 16.
                // For example, power 20 gives 10.
                potency = MathF.Min(40f, tuning.Power) * .3f + 4;
                // Arrow and WebArea scores are multiplied by the number of hostiles around the
                // target, clamped to 1 through 6.
                if (skill.EffectType is SkillEffectType.Arrow or SkillEffectType.WebArea)
                    potency *= Math.Clamp(AreaUtility(agent, target, tuning.Radius, false), 1, 6);
                if (skill.StatusEffect == StatusEffectType.Blind)
                    { AIAgentState? victim = _context.GetAgentIfExists(targetId); if (victim?.AttackPhase.CurrentPhase == AttackPhase.Preparing) potency += 10f; }
            }
            if (potency <= 0) continue;
            // A deterministic jitter between 0.95 and 1.05, hashed from the entity and skill ids,
            // so equal scores differ between creatures but stay the same across ticks.
            float stochastic = 0.95f + RangedPositioning.Hash01(agent.EntityId ^ skill.Id, 334353u) * 0.1f;
            // The weight factor is 0.9 + 0.2w/(1 + w). It is 1.0 for weight 1 and approaches 1.1
            // for large weights.
            potency *= stochastic * (0.9f + 0.2f * slot.Weight / (1f + slot.Weight));
            // Slow skills score lower. For example, a 1 s cast, 2 s recovery and 10 s cooldown
            // divide the score by 2.1.
            potency /= 1f + skill.CastTimeSeconds * .5f + skill.RecoverySeconds * .25f + tuning.CooldownSeconds * .01f;
            // Equal scores go to the lower skill id. Scores must be above zero, so selected is
            // always set before a tie is compared.
            if (potency > best || (potency == best && skill.Id < selected.Skill.Id))
            { best = potency; selected = new(skill, tuning, domain, targetedDomain ? agent.EntityId : targetId, domainDistanceSquared); }
        }
        return best > 0f;
    }

    /// <summary>
    /// Healing value is the self-heal (capped at missing health) plus the largest capped heals for
    /// up to MaximumTargets - 1 allies, times 0.8. For example, potency 30, 10 missing on self and
    /// one ally missing 50 give (10 + 30) × 0.8 = 32.
    /// </summary>
    private float HealingUtility(AIAgentState source, SkillDefinition skill, ResolvedSkillCastTuning tuning)
    {
        float potency = (tuning.Power + skill.HealingMagicCoefficient * source.CombatStats.MagicPower) * tuning.HealingOutputMultiplier;
        float self = MathF.Min(potency, MathF.Max(0, source.Vitals.MaxHealth - source.Vitals.Health));
        Span<float> top = stackalloc float[16]; int count = 0;
        // One target slot is reserved for the caster, so allies fill only MaximumTargets - 1
        // places in the 16-entry buffer.
        int capacity = skill.MaximumTargets - 1; _targets.Clear(); _agentTargets.Clear();
        _context.QueryPlayersInRadius(source.Position, tuning.Radius, _targets);
        _context.QueryAgentsInRadius(source.Position, tuning.Radius, _agentTargets, source.EntityId);
        foreach ((int id, _) in _targets) AddHealingCandidate(id, source, potency, top, capacity, ref count);
        foreach ((int id, _) in _agentTargets) AddHealingCandidate(id, source, potency, top, capacity, ref count);
        for (int i = 0; i < count; i++) self += top[i];
        return self * .8f;
    }

    /// <summary>
    /// Keeps the injuries span sorted in descending order and holds at most capacity entries. It
    /// accepts only friendly, eligible entities.
    /// </summary>
    private void AddHealingCandidate(int id, AIAgentState source, float healing, Span<float> injuries, int capacity, ref int count)
    {
        if (capacity == 0 || !_context.TryGetCombatEntity(id, out ICombatEntity target) || !EligibleAreaTarget(source, target, true)) return;
        float value = MathF.Min(healing, MathF.Max(0, target.Vitals.MaxHealth - target.Vitals.Health));
        // Walks left past smaller values to find the insert index. For example, [20, 8] with value
        // 10 gives index 1, which produces [20, 10, 8] when capacity allows.
        int insert = count; while (insert > 0 && injuries[insert - 1] < value) insert--;
        // A value that would land at or beyond capacity is smaller than every kept entry and is
        // dropped.
        if (insert >= capacity) return;
        // When the buffer is full, the last entry is pushed out by the shift.
        int retained = Math.Min(count, capacity - 1);
        for (int i = retained; i > insert; i--) injuries[i] = injuries[i - 1];
        injuries[insert] = value; count = Math.Min(count + 1, capacity);
    }

    /// <summary>
    /// Counts the players and agents in the radius whose friendliness to the caster matches the
    /// friendly flag and who pass EligibleAreaTarget.
    /// </summary>
    private int AreaUtility(AIAgentState source, Vector3 position, float radius, bool friendly)
    {
        _targets.Clear();
        _agentTargets.Clear();
        _context.QueryPlayersInRadius(position, radius, _targets);
        _context.QueryAgentsInRadius(position, radius, _agentTargets, source.EntityId);
        int affected = 0;
        foreach ((int id, _) in _targets)
            if (_context.TryGetCombatEntity(id, out ICombatEntity target) && EligibleAreaTarget(source, target, friendly)) affected++;
        foreach ((int id, _) in _agentTargets)
            if (_context.TryGetCombatEntity(id, out ICombatEntity target) && EligibleAreaTarget(source, target, friendly)) affected++;
        return affected;
    }

    /// <summary>
    /// An entity qualifies only when it is alive, has a resolvable position in the caster's arena,
    /// matches the requested friendliness, and is visible from the caster's position rather than
    /// from the area centre.
    /// </summary>
    private bool EligibleAreaTarget(AIAgentState source, ICombatEntity target, bool friendly) =>
        target.IsAlive && !target.Vitals.IsDead && AreaSkillRuntime.TryPosition(target, out int arenaIndex, out float x, out float z) &&
        arenaIndex == source.ArenaIndex && AreaSkillRuntime.IsFriendly(_context, source, target) == friendly &&
        _effects.Areas.Visible(source.X, source.Z, x, z);

    /// <summary>
    /// A selected skill with its resolved tuning, its aim point and target id, and its squared
    /// distance from the caster.
    /// </summary>
    private readonly record struct Candidate(SkillDefinition Skill, ResolvedSkillCastTuning Tuning, Vector3 Target, int TargetId, float DistanceSquared);
}
