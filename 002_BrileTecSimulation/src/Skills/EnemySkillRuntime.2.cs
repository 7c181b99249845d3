/*
 * Runs creature skill casts on a fixed tick clock. TryBegin checks that the caster can attack and
 * filters its authored skills by weapon, cooldown, range and tick limits. It picks one skill by
 * weight from a seeded random stream and stores it as the agent's pending cast, overriding the
 * agent's attack-phase timings. Update runs each tick: at the hit tick it resolves the cast as a
 * projectile, charge, heal, area effect or explosion, and at the end tick it calls Finish, which
 * restores the saved timings and drops the pending cast. AppendSnapshots reports pending casts for
 * visuals, and Clear ends them all.
 */
using System.Numerics;
using CombatCore.Animation;
using CombatCore.Damage;
using CombatCore.Determinism;
using CombatCore.Status;
using BrileTec.Shared.AI;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.AI.Behaviors;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Diplomacy;
using BrileTec.Simulation.Skills.Effects;
using BrileTec.Simulation.Simulation;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Skills;

public sealed class EnemySkillRuntime
{
    private readonly SimulationContext _context;
    private readonly DamageSystem _damage;
    private readonly StatusEffectSystem _status;
    private readonly ProjectileSystem _projectiles;
    private readonly SkillEffectContext _effects;
    /// <summary>
    /// Called once per successful TryBegin to give each cast its own id.
    /// </summary>
    private readonly Func<int> _allocateCastId;
    /// <summary>
    /// Reused scratch lists for Explode, so no list is allocated per hit; _agentTargets is appended
    /// into _targets before sorting.
    /// </summary>
    private readonly List<(int EntityId, float DistanceSquared)> _targets = new();
    private readonly List<(int EntityId, float DistanceSquared)> _agentTargets = new();

    internal EnemySkillRuntime(SimulationContext context, DamageSystem damage, StatusEffectSystem status,
        ProjectileSystem projectiles, SkillEffectContext effects, Func<int> allocateCastId)
    {
        _context = context; _damage = damage; _status = status; _projectiles = projectiles;
        _effects = effects; _allocateCastId = allocateCastId;
    }

    public bool TryBegin(AIAgentState agent, AIBehaviorContext behavior, int targetId, int currentTick)
    {
        // Any failed gate returns false with nothing changed. The gates are: a dead or unspawned
        // caster, a cast already pending, an attack not in the Ready phase or still on cooldown,
        // attacks blocked by a status, a target that is not a live hostile in the same arena, an
        // unknown creature, a skill list outside 1 to 4 entries, or no clear arrow path.
        if (!agent.IsAlive || !agent.IsSpawned || agent.Vitals.IsDead || agent.EnemySkills?.Pending is not null ||
            agent.AttackPhase.CurrentPhase != AttackPhase.Ready || agent.State.AttackCooldownRemaining > 0 ||
            agent.StatusEffects.IsAttackBlocked() || !TryGetHostilePosition(agent, targetId, out var target) ||
            !_context.GameData.Creatures.TryGetValue(agent.CreatureTemplateId, out var creature) ||
            creature.Skills is not { Count: > 0 and <= 4 } ||
            !CreatureRangedAttack.HasClearArrowPath(agent, behavior, target)) return false;
        // A creature whose skill setup fails validation casts nothing at all, rather than casting
        // only its passing skills.
        if (EnemySkillCapabilities.Validate(creature, _context.GameData.Skills).Count > 0) return false;

        var candidates = new List<(CreatureSkillSlot Slot, SkillDefinition Skill, ResolvedSkillCastTuning Tuning)>();
        double totalWeight = 0;
        // Distance is measured on the ground plane (X and Z) and kept squared, so it can be
        // compared with Range squared without a square root; a NaN or infinite result aborts.
        var distanceSq = Vector2.DistanceSquared(new Vector2(agent.X, agent.Z), new(target.X, target.Z));
        if (!float.IsFinite(distanceSq)) return false;
        // Ordering by SkillId fixes the candidate order, so the same random value picks the same
        // skill whatever the authored slot order.
        foreach (var slot in creature.Skills.OrderBy(slot => slot.SkillId))
        {
            var skill = _context.GameData.Skills[slot.SkillId];
            if (!EnemySkillCapabilities.MeetsWeaponRequirement(agent.EquippedWeaponType, skill.WeaponRequirement)) continue;
            // A skill is on cooldown while currentTick is below its stored tick; a skill never
            // cast has no entry and passes.
            if (agent.EnemySkills?.CooldownUntilTicks.TryGetValue(slot.SkillId, out var until) == true && currentTick < until) continue;
            var tuning = ResolvedSkillCastTuning.Resolve(skill, slot.Level);
            if (distanceSq > tuning.Range * tuning.Range) continue;
            // Skips a skill whose cast, travel, recovery, cooldown or duration ticks added to
            // currentTick would reach int.MaxValue.
            if (!CanRepresentTiming(skill, tuning, currentTick)) continue;
            candidates.Add((slot, skill, tuning));
            totalWeight += slot.Weight;
        }
        if (candidates.Count == 0) return false;
        var agentState = agent; var memory = agentState.EnemySkills ??= new EnemySkillState();
        // The stream is keyed by tick, arena, caster and a per-caster selection ordinal, so the
        // same state gives the same pick. The ordinal is advanced after each pick, so later picks
        // draw new values.
        var stream = _context.AuthoritativeRng.CreateScopedStream(3965124609u, currentTick,
            agent.ArenaIndex, agent.EntityId, memory.SelectionOrdinal);
        // Each candidate's weight is subtracted in order until choice drops to zero or below.
        // Example: weights 1 and 3 with choice 2.5 give 2.5-1=1.5 and then 1.5-3=-1.5, so the
        // second skill wins.
        var choice = stream.NextFloat() * totalWeight;
        // Defaults to the last candidate, so a float remainder that never reaches zero still
        // selects something.
        var selected = candidates[^1];
        foreach (var candidate in candidates)
        {
            choice -= candidate.Slot.Weight;
            if (choice <= 0) { selected = candidate; break; }
        }
        memory.SelectionOrdinal++;
        var skillDefinition = selected.Skill;

        var direction = new Vector2(target.X - agent.X, target.Z - agent.Z);
        // A target on top of the caster gives a zero vector, which Normalize would turn into NaN,
        // so UnitY is used instead.
        direction = direction.LengthSquared() > 0.000001f ? Vector2.Normalize(direction) : Vector2.UnitY;
        // Windup and recovery last at least one tick each, so the hit tick comes after the start
        // tick and the end tick comes after the hit tick.
        var windup = Math.Max(1, _effects.SecondsToTicks(skillDefinition.CastTimeSeconds));
        var recovery = Math.Max(1, _effects.SecondsToTicks(skillDefinition.RecoverySeconds));
        // Only charges travel: they cover the distance to the target, capped at the tuned range,
        // at 40 units per second. Example: a target 10 away with range 8 gives a travel distance
        // of 8, which is 0.2 seconds of travel.
        var arrowDistance = skillDefinition.EffectType == SkillEffectType.Charge
            ? MathF.Min(selected.Tuning.Range, MathF.Sqrt(distanceSq)) : 0;
        var arrowTicks = arrowDistance > 0
            ? Math.Max(1, _effects.SecondsToTicks(arrowDistance / 40f)) : 0;
        // An authored preset wins; otherwise Melee skills use BowStrike and every other effect
        // uses SpellCast.
        var visualPreset = skillDefinition.AnimationPreset ?? (skillDefinition.EffectType == SkillEffectType.Melee
            ? CombatAnimationPreset.BowStrike : CombatAnimationPreset.SpellCast);
        var phase = agent.AttackPhase;
        // The agent's current windup, strike and recovery ticks go into the cast's last timing
        // arguments, so Finish can put them back after this cast overrides them.
        var cast = new EnemySkillCast(_allocateCastId(), skillDefinition.Id, skillDefinition.EffectType,
            ContentVisualTags.ResolveSkillTheme(skillDefinition.VisualTheme, skillDefinition.DamageType),
            agent.TeamId, agent.ArenaIndex, targetId,
            new Vector2(target.X, target.Z), direction, currentTick,
            currentTick + windup, currentTick + windup + arrowTicks + recovery, selected.Tuning,
            skillDefinition.DamageType, skillDefinition.StatusEffect, skillDefinition.EffectStackMode,
            skillDefinition.EffectMaxStacks, _effects.ResolveStatusDurationTicks(skillDefinition, selected.Tuning),
            _effects.ResolveAuthoredPeriodicPulseCount(skillDefinition), visualPreset,
            phase.WindupTicks, phase.StrikeTicks, phase.RecoveryTicks, false)
        { Origin = new Vector2(agent.X, agent.Z), TravelDistance = arrowDistance,
          TravelTicks = arrowTicks, RecoveryTicks = recovery };
        agent.EnemySkills.Pending = cast;
        // The cooldown starts when the cast begins, not when it resolves, and is keyed by skill
        // id, so the creature's other skills keep their own timers.
        agent.EnemySkills.CooldownUntilTicks[skillDefinition.Id] = currentTick + _effects.SecondsToTicks(selected.Tuning.CooldownSeconds);
        // The attack phase drives the cast with the skill's own windup, a one-tick strike and
        // recovery; SuppressMeleeStrike stays set until Finish clears it.
        phase.WindupTicks = windup; phase.StrikeTicks = 1; phase.RecoveryTicks = recovery;
        phase.BeginAttack(currentTick, new(direction.X, 0, direction.Y), targetId, visualPreset, AttackStyleId.Slash);
        phase.SuppressMeleeStrike = true; agent.AttackPhase = phase;
        behavior.UpdateFacingDirection(agent, target);
        // The caster stops moving and enters Attacking; Update also zeroes its velocity on every
        // tick the cast is pending.
        behavior.TransitionState(agent, AIState.Attacking, currentTick); behavior.ClearMovement(agent);
        return true;
    }

    public void Update(int currentTick)
    {
        foreach (var agent in _context.GetAllAgents())
        {
            var cast = agent.EnemySkills?.Pending;
            if (cast is null) continue;
            // Death, despawning or an arena change end the cast at any point, but an attack block
            // ends it only before it has resolved. The cancel event is sent only for casts that
            // never resolved.
            if (!agent.IsAlive || !agent.IsSpawned || agent.Vitals.IsDead || agent.ArenaIndex != cast.ArenaIndex || (!cast.Executed && agent.StatusEffects.IsAttackBlocked()))
            { Finish(agent, cast, currentTick); if (!cast.Executed) _damage.EmitSimulationEvent(SimulationEventPayload.SkillCastCancelled(agent.EntityId)); continue; }
            // Velocity is zeroed every tick to keep the caster in place; a charge moves it by
            // setting its position directly.
            agent.VelocityX = 0; agent.VelocityZ = 0;
            if (!cast.Executed && currentTick >= cast.HitTick)
            {
                // A charge moves on each tick from the hit tick onward. While it is still under
                // way, the rest of the tick is skipped, including the end-tick check. Once it
                // arrives, it falls through to Explode at its landing point.
                if (cast.EffectType == SkillEffectType.Charge && !AdvanceCharge(agent, ref cast, currentTick)) continue;
                // A plain area effect is centred on the target point captured at cast start, while
                // meteor rain is centred on the caster.
                if (cast.EffectType == SkillEffectType.SpawnProjectile) FireArrow(agent, cast, currentTick);
                else if (cast.EffectType == SkillEffectType.PersonalHeal) _status.ApplyEffect(agent.EntityId, agent.EntityId, StatusEffectType.Regeneration, cast.StatusDurationTicks, cast.Tuning.EffectMagnitude, currentTick, StatusEffectStackMode.Refresh, 1, cast.SkillId, DamageScalingMode.FixedPower);
                else if (cast.EffectType is SkillEffectType.SpawnAreaEffect or SkillEffectType.SpawnMeteorRain)
                    _effects.Areas.Start(agent, new() { Id = cast.SkillId, EffectType = cast.EffectType, VisualTheme = cast.Theme, DamageType = cast.DamageType },
                        cast.Tuning, cast.EffectType == SkillEffectType.SpawnAreaEffect ? cast.Target.X : agent.X,
                        cast.EffectType == SkillEffectType.SpawnAreaEffect ? cast.Target.Y : agent.Z, currentTick);
                else Explode(agent, cast, currentTick);
                // The cast is a value that with copies, so the executed copy must be written back
                // to Pending; later ticks then go straight to the end-tick check.
                cast = cast with { Executed = true }; agent.EnemySkills!.Pending = cast;
                // The phase jumps to Recovery at the moment of resolution, whatever windup time
                // the phase itself had left.
                var phase = agent.AttackPhase; phase.CurrentPhase = AttackPhase.Recovery; phase.PhaseStartTick = currentTick; agent.AttackPhase = phase;
                agent.LastAttackCommitTick = currentTick;
                _damage.EmitSimulationEvent(SimulationEventPayload.AttackStrike(agent.EntityId, cast.TargetId, cast.AnimationPreset, 0));
            }
            // Uses the local cast, which after a charge carries the EndTick that AdvanceCharge
            // moved.
            if (currentTick >= cast.EndTick) Finish(agent, cast, currentTick);
        }
    }

    /// <summary>
    /// Adds one entry per pending cast of a live, spawned agent, including casts already in
    /// recovery. Projectile and charge casts are drawn as a line, and all others as self-centred.
    /// </summary>
    public void AppendSnapshots(List<SkillCastStateEntrySnapshot> snapshots, int currentTick)
    {
        foreach (var agent in _context.GetAllAgents())
        {
            if (!agent.IsAlive || !agent.IsSpawned) continue;
            if (agent.EnemySkills?.Pending is not { } cast) continue;
            snapshots.Add(new(cast.CastId, agent.EntityId, cast.TeamId, cast.SkillId, cast.Theme,
                cast.EffectType is SkillEffectType.SpawnProjectile or SkillEffectType.Charge ? SkillTargetMode.LineOrTravelPath : SkillTargetMode.SelfCentered,
                cast.Executed ? SkillCastVisualState.Executed : SkillCastVisualState.Windup,
                SkillCastVisualFlags.EnemyCast | (cast.EffectType == SkillEffectType.Melee ? SkillCastVisualFlags.SpawnedVisual : SkillCastVisualFlags.None), cast.Target.X, cast.Target.Y,
                cast.Direction.X, cast.Direction.Y, cast.Tuning.Radius, cast.Tuning.Range, cast.StartTick, cast.HitTick, cast.EndTick,
                (byte)cast.Tuning.EffectiveRank));
        }
    }

    public void Clear()
    {
        // Ends each pending cast at the context's current tick, then drops all per-agent skill
        // memory, including cooldowns and the selection ordinal.
        foreach (var agent in _context.GetAllAgents()) { if (agent.EnemySkills?.Pending is { } cast) Finish(agent, cast, _context.CurrentTick); agent.EnemySkills = null; }
    }

    private bool AdvanceCharge(AIAgentState agent, ref EnemySkillCast cast, int tick)
    {
        // The hit tick already counts as one step of travel. Example: with TravelTicks 4, progress
        // is 0.25 at the hit tick, then 0.5 and 0.75, and 1 three ticks later.
        var progress = System.Math.Clamp((tick - cast.HitTick + 1f) / System.Math.Max(1, cast.TravelTicks), 0f, 1f);
        // The caster moves along a straight line from Origin, its position at cast start, by the
        // fraction of TravelDistance reached so far.
        var target = cast.Origin + cast.Direction * (cast.TravelDistance * progress);
        var clamped = false;
        if (_context.MultiArena is { } arenas)
        {
            var bounded = arenas.ClampToPlayableArea(target.X, target.Y, agent.ArenaIndex);
            // A shift of more than 0.01 (summed over both axes) from the arena clamp counts as
            // hitting the boundary and ends the charge.
            clamped = System.MathF.Abs(bounded.X - target.X) + System.MathF.Abs(bounded.Y - target.Y) > 0.01f;
            target = new(bounded.X, bounded.Y);
        }
        if (_context.ArenaLayout is { } layout && WallCollisionHelper.TryIntersectAnyWall(layout,
            agent.X, agent.Z, target.X, target.Y, agent.Radius, out var fraction, out _, out _))
        { target = new Vector2(agent.X, agent.Z) + (target - new Vector2(agent.X, agent.Z)) * System.MathF.Max(0, fraction - 0.02f); clamped = true; }
        // Spatial grids are invalidated because the position changed outside normal movement.
        agent.X = target.X; agent.Z = target.Y; _context.InvalidateDynamicSpatialGrids();
        // Returning false keeps the charge going on the next tick without resolving the cast.
        if (!clamped && progress < 1f) return false;
        // The landing point becomes the explosion centre, and recovery is timed from this tick.
        cast = cast with { Target = target, EndTick = tick + cast.RecoveryTicks };
        agent.EnemySkills!.Pending = cast;
        return true;
    }

    private static void Finish(AIAgentState agent, EnemySkillCast cast, int currentTick)
    {
        // Ends the phase from Recovery, restores the timings saved at cast start and clears the
        // pending cast; the caller decides whether to emit a cancel event.
        var phase = agent.AttackPhase; phase.CurrentPhase = AttackPhase.Recovery; phase.TransitionToNextPhase(currentTick);
        phase.WindupTicks = cast.OriginalWindupTicks; phase.StrikeTicks = cast.OriginalStrikeTicks; phase.RecoveryTicks = cast.OriginalRecoveryTicks;
        phase.SuppressMeleeStrike = false; agent.AttackPhase = phase; agent.EnemySkills!.Pending = null;
    }

    /// <summary>
    /// Adds up the tick offsets in float and double arithmetic, so a sum that would pass
    /// int.MaxValue is caught before any int tick is computed.
    /// </summary>
    private bool CanRepresentTiming(SkillDefinition skill, ResolvedSkillCastTuning tuning, int currentTick)
        => Math.Max(1f, MathF.Round(skill.CastTimeSeconds * _effects.TicksPerSecond))
            + (skill.EffectType == SkillEffectType.Charge ? Math.Ceiling(tuning.Range / 40d * _effects.TicksPerSecond) : 0)
            + Math.Max(1f, MathF.Round(skill.RecoverySeconds * _effects.TicksPerSecond))
            + currentTick < int.MaxValue
            && Math.Round(tuning.CooldownSeconds * _effects.TicksPerSecond) + currentTick < int.MaxValue
            && Math.Round(tuning.DurationSeconds * _effects.TicksPerSecond) + currentTick < int.MaxValue;

    private bool TryGetHostilePosition(AIAgentState source, int targetId, out Vector3 position)
    {
        position = default;
        var player = _context.GetPlayerIfExists(targetId);
        // Players are checked before agents for the same id; the player's Y becomes the Z of a
        // position at height 0.
        if (player?.IsAlive == true && player.IsSpawned && player.ArenaIndex == source.ArenaIndex && DiplomacyResolver.CanAgentDamagePlayer(_context, source, player))
        { position = new(player.X, 0, player.Y); return true; }
        var agent = _context.GetAgentIfExists(targetId);
        if (agent?.IsAlive == true && agent.IsSpawned && agent.ArenaIndex == source.ArenaIndex && DiplomacyResolver.AreAgentsOpposed(_context, source, agent))
        { position = agent.Position; return true; }
        return false;
    }

    private void FireArrow(AIAgentState agent, EnemySkillCast cast, int currentTick)
    {
        const float spawnHeightY = 1.1f;
        var spawn = ProjectileLaunchMath.ComputeSpawnPosition(agent.X, agent.Z, cast.Direction, spawnHeightY);
        // The launch velocity is scaled by 1.30, but the lifetime below assumes 23 units per
        // second over range minus 0.6. Example at 20 ticks per second: range 12 gives 11.4/23*20,
        // about 9.9, before ResolveArrowFlightTicks.
        var velocity = ProjectileLaunchMath.ComputeVelocity(cast.Direction, 23f, spawnHeightY, 1.15f) * 1.30f;
        var projectile = ProjectileState.CreateStraightProjectileFromVelocity(0, agent.EntityId, spawn, velocity, System.MathF.Max(1f, cast.Tuning.Power), agent.TeamId, currentTick);
        projectile.SourceKind = DamageSourceKind.Creature; projectile.CollisionRadius = 0.12f; projectile.DamageType = cast.DamageType;
        projectile.SourceSkillId = cast.SkillId; projectile.DamageScalingMode = DamageScalingMode.FixedPower;
        projectile.SourceOutputMultiplier = cast.Tuning.DamageOutputMultiplier; projectile.CruiseHeightY = 1.15f;
        projectile.MuzzleSettleEndTick = currentTick + ProjectileLaunchMath.ResolveMuzzleSettleTicks(spawnHeightY, 50, 1.3f);
        projectile.MaxLifetimeTicks = Math.Max(1, ProjectileLaunchMath.ResolveArrowFlightTicks(System.MathF.Max(0, cast.Tuning.Range - 0.6f) / 23f * _effects.TicksPerSecond));
        // Status effect settings from the cast travel with the projectile so they apply on hit.
        projectile.HitStatusEffect = cast.StatusEffect; projectile.HitStatusMagnitude = cast.Tuning.EffectMagnitude;
        projectile.HitStatusDurationTicks = cast.StatusDurationTicks; projectile.HitStatusStackMode = cast.StackMode;
        projectile.HitStatusMaxStacks = cast.MaxStacks; projectile.HitStatusPeriodicPulseCount = cast.PeriodicPulseCount;
        _projectiles.SpawnProjectile(projectile);
    }

    private void Explode(AIAgentState agent, EnemySkillCast cast, int currentTick)
    {
        // The radius is held to at least 0.5, so a zero-radius skill still hits its centre point.
        var center = new Vector3(cast.Target.X, 0, cast.Target.Y); var radius = System.MathF.Max(0.5f, cast.Tuning.Radius);
        _targets.Clear(); _context.QueryPlayersInRadius(center, radius, _targets); _context.QueryAgentsInRadius(center, radius, _agentTargets, agent.EntityId); _targets.AddRange(_agentTargets);
        // Sorting by entity id queues damage and status in a fixed order whatever order the radius
        // queries return.
        _targets.Sort((a, b) => a.EntityId.CompareTo(b.EntityId));
        foreach (var (targetId, _) in _targets)
        {
            // Only hostile targets that the area visibility check finds in view of the centre are
            // hit.
            if (!TryGetHostilePosition(agent, targetId, out var position) || !_effects.Areas.Visible(center.X, center.Z, position.X, position.Z)) continue;
            _damage.QueueDamage(new(targetId, agent.EntityId, System.MathF.Max(1, cast.Tuning.Power), cast.DamageType,
                DamageScalingMode.FixedPower, false, true, true, 0, 0, DamageImpactProfile.Crush,
                cast.Tuning.DamageOutputMultiplier, cast.SkillId)
            { SourceKind = DamageSourceKind.Creature });
            // Poison and PlagueRot use standard scaling and all other effects use fixed power; no
            // status is applied when there is no effect or no duration.
            if (cast.StatusEffect != StatusEffectType.None && cast.StatusDurationTicks > 0)
                _status.ApplyEffect(targetId, agent.EntityId, cast.StatusEffect, cast.StatusDurationTicks, cast.Tuning.EffectMagnitude, currentTick,
                    cast.StackMode, cast.MaxStacks, cast.SkillId,
                    cast.StatusEffect is StatusEffectType.Poison or StatusEffectType.PlagueRot ? DamageScalingMode.Standard : DamageScalingMode.FixedPower,
                    periodicPulseCount: cast.PeriodicPulseCount);
        }
    }
}
