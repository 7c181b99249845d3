/*
 * Runs lingering area skills cast at a point. Start checks that the caster is spawned and builds
 * an Area record. Healing areas resolve at once and are never stored. Other areas replace the
 * caster's earlier area of the same effect type and pulse immediately. Update pulses each stored
 * area every tick until it expires or its caster dies, despawns, changes arena or stops being the
 * registered entity for its id. Each pulse refills the shared _targets buffer through Collect,
 * then pushes and damages, protects or slows whatever it gathered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Diplomacy;
using BrileTec.Simulation.Skills.Effects;
using BrileTec.Simulation.World;
namespace BrileTec.Simulation.Skills;
public sealed class AreaSkillRuntime
{
    /// <summary>
    /// _areas holds the live areas. _targets is a scratch buffer that every Collect call
    /// overwrites, so it is only valid straight after Collect.
    /// </summary>
    private readonly List<Area> _areas = []; private readonly List<ICombatEntity> _targets = [];
    internal AreaSkillRuntime(SkillEffectContext effects, Func<int> allocateId) { _effects = effects; _allocateId = allocateId; }

    /// <summary>
    /// If no combat entity matches sourceId, the cast ends silently.
    /// </summary>
    public void Start(int sourceId, SkillDefinition skill, ResolvedSkillCastTuning tuning, float x, float z, int tick)
    { var sim = _effects.Simulation;
        if (!sim.TryGetCombatEntity(sourceId, out var caster)) return;
        Start(caster, skill, tuning, x, z, tick); }
    internal void Start(ICombatEntity source, SkillDefinition skill, ResolvedSkillCastTuning tuning, float x, float z, int tick, int sourceCastId = 0)
    {   var sourceId = source.EntityId; if (!TryPosition(source, out var arena, out _, out _)) return;
        // End is at least one tick after the start, so a duration that converts to zero ticks
        // still yields one tick of life.
        var area = new Area(_allocateId(), source, skill.Id, skill.EffectType, tuning, arena, x, z, tick, tick + Math.Max(1, _effects.SecondsToTicks(tuning.DurationSeconds)), ContentVisualTags.ResolveSkillTheme(skill.VisualTheme, skill.DamageType), sourceCastId, skill.DamageType);
        if (skill.EffectType == SkillEffectType.HealingArea) {
            Collect(area, true);
            // The caster is always prepended, even when Collect skipped it. The other targets are
            // ordered by missing health, largest first, with ties broken by id, and MaximumTargets
            // - 1 of them are taken. For example, a MaximumTargets of 3 heals the caster plus the
            // two most injured allies, and a value of 0 or 1 heals only the caster.
            var affected = _targets.Where(t => t != source).OrderByDescending(t => t.Vitals.MaxHealth - t.Vitals.Health).ThenBy(t => t.EntityId).Take(Math.Max(0, skill.MaximumTargets - 1)).Prepend(source);
            foreach (var target in affected)
                _effects.DamageSystem.QueueHealing(target.EntityId, sourceId, tuning.Power + skill.HealingMagicCoefficient * source.CombatStats.MagicPower, tuning.HealingOutputMultiplier, source is PlayerState ? Combat.DamageSourceKind.Player : Combat.DamageSourceKind.Creature, true);
            return;
        }
        // Only one area per caster and effect type can exist, so a recast replaces the older one.
        // The immediate pulse sets LastPulseTick, which stops an Update on the same tick from
        // pulsing again.
        _areas.RemoveAll(a => a.Caster == source && a.Type == area.Type); _areas.Add(area); Pulse(area, tick);
    }
    public void Update(int tick)
    { foreach (var area in _areas.ToArray()) if (tick >= area.End || !area.Caster.IsAlive || ((area.Caster is PlayerState) ? (ICombatEntity?)_effects.Simulation.GetPlayerIfExists(area.Caster.EntityId) : _effects.Simulation.GetAgentIfExists(area.Caster.EntityId)) != area.Caster || !TryPosition(area.Caster, out var a, out _, out _) || a != area.Arena) { _areas.Remove(area); continue; } else Pulse(area, tick); }
    private void Pulse(Area area, int tick)
    {   if (area.LastPulseTick == tick) return; area.LastPulseTick = tick;
        // The `with` expression makes a copy that follows the caster. The stored area keeps its
        // cast position, so only this pulse uses the moved centre.
        if (area.Type == SkillEffectType.RepulsionAura && TryPosition(area.Caster, out _, out var casterX, out var casterZ)) area = area with { X = casterX, Z = casterZ };
        // Protective areas gather friends. Every other type, repulsion included, gathers
        // non-friends.
        bool friendly = area.Type == SkillEffectType.ProtectiveArea; Collect(area, friendly);
        foreach (var target in _targets)
        {   if (area.Type == SkillEffectType.RepulsionAura) PulseRepulsion(area, target, tick);
            else if (friendly) _effects.DamageSystem.GrantAreaProtection(target, area.Caster as PlayerState, tick + 2, area.Tuning.EffectMagnitude);
            else _effects.StatusEffectSystem.ApplyEffect(target.EntityId, area.Caster.EntityId, CombatCore.Status.StatusEffectType.Slow, 2, Math.Clamp(area.Tuning.EffectMagnitude, .6f, 1), tick, default(CombatCore.Status.StatusEffectStackMode), 1, area.SkillId, CombatCore.Damage.DamageScalingMode.Fixed, 1f, -1, 0, DamageSourceKind.Unspecified, null);
        }
    }
    /// <summary>
    /// This method pushes one target away from the area centre and deals periodic damage that grows
    /// as the target gets closer to the centre.
    /// </summary>
    private void PulseRepulsion(Area area, ICombatEntity target, int tick)
    {   if (!TryPosition(target, out var arena, out var x, out var z)) return;
        var direction = new Vector2(x - area.X, z - area.Z); var distance = direction.Length();
        const float edgeBias = 1f;
        // closenessFraction runs from 1 at the centre to 0 at the edge or beyond, so the
        // multiplier runs from 2 down to 1. With a radius of 10 and a distance of 4, the fraction
        // is 0.6 and the multiplier is 1.6. The 0.01 floor avoids dividing by zero.
        var closenessFraction = edgeBias - Math.Clamp(distance / MathF.Max(0.01f, area.Tuning.Radius), 0f, 1f);
        var pressureMultiplier = 1f + closenessFraction;
        // Damage lands every half second, measured from the area's start. Each hit is Power ×
        // multiplier × interval / TicksPerSecond. At 20 ticks per second that is every 10 ticks,
        // at half the per-second amount, so the rate per second equals Power × multiplier.
        var damageOpportunityTicks = Math.Max(1, _effects.TicksPerSecond / 2);
        if (((tick - area.Start) % damageOpportunityTicks) == 0)
            _effects.DamageSystem.QueueDamage(new(target.EntityId, area.Caster.EntityId, area.Tuning.Power * pressureMultiplier * damageOpportunityTicks / _effects.TicksPerSecond, area.DamageType, CombatCore.Damage.DamageScalingMode.Fixed, false, false, false, 0L, 0L, CombatCore.Damage.DamageImpactProfile.Area, area.Tuning.DamageOutputMultiplier, area.SkillId){SourceKind = area.Caster is AIAgentState ? DamageSourceKind.Creature : DamageSourceKind.Player,SourceCastId = area.SourceCastId});
        // A target exactly at the centre is pushed along +X.
        var push = distance > .001f ? direction / distance : Vector2.UnitX;
        float pushResistance = target is AIAgentState pushedCreature ? BrileTec.Shared.Combat.CreatureTraitRules.IncomingKnockback(pushedCreature.Traits.Defence) : 1f;
        // The per-tick step is EffectMagnitude × pressure × resistance / TicksPerSecond, so
        // EffectMagnitude acts as distance per second over a run of per-tick pulses.
        var next = new Vector2(x, z) + push * (area.Tuning.EffectMagnitude * pressureMultiplier * pushResistance / _effects.TicksPerSecond);
        if (_effects.Simulation.MultiArena is { } arenas) (next.X, next.Y) = arenas.ClampToPlayableArea(next.X, next.Y, arena);
        var radius = target is PlayerState pushed ? pushed.Radius : ((AIAgentState)target).Radius;
        float targetJumpHeight = target is PlayerState jumpingPlayer ? jumpingPlayer.JumpHeight : 0f;
        // The move is cut back to just short of the wall hit fraction, with a 0.02 margin, and is
        // never made negative.
        if (_effects.Simulation.ArenaLayout is { } collisionLayout && WallCollisionHelper.TryIntersectAnyWall(collisionLayout, x, z, next.X, next.Y, radius, out var wallFraction, out _, out _, targetJumpHeight))
            next = new Vector2(x, z) + (next - new Vector2(x, z)) * MathF.Max(0f, wallFraction - .02f);
        // Object collision compares ground-sampled heights at the start and end points, lifted by
        // jump height. Players use a fixed height of 3.
        float targetSurfaceY = WorldObjectGround.Sample(_effects.Simulation.MultiArena, arena, x, z) + targetJumpHeight;
        float targetHeight = target is PlayerState ? 3f : ((AIAgentState)target).Height;
        if (_effects.Simulation.ArenaLayout is { } objectLayout && WorldObjectCollision.IsMovementBlocked(objectLayout, arena, new(x, targetSurfaceY, z), new(next.X, WorldObjectGround.Sample(_effects.Simulation.MultiArena, arena, next.X, next.Y) + targetJumpHeight, next.Y), radius, targetHeight, out var hit))
            next = new Vector2(x, z) + (next - new Vector2(x, z)) * MathF.Max(0f, hit.Fraction - 0.02f);
        // PlayerState keeps the ground-plane Z in its Y field. The Vector2's Y component also
        // carries Z.
        if (target is PlayerState p) { p.X = next.X; p.Y = next.Y; } else if (target is AIAgentState a) { a.X = next.X; a.Z = next.Y; }
        // Entities have moved, so the dynamic spatial grids are invalidated.
        _effects.Simulation.InvalidateDynamicSpatialGrids();
    }
    /// <summary>
    /// Collect accepts live, spawned entities in the area's arena that lie within Radius (compared
    /// squared) and are visible from the centre. Their friendliness must match the requested side,
    /// and player support must not be blocked. The list is sorted by EntityId so targets are
    /// processed in a deterministic order.
    /// </summary>
    private void Collect(Area area, bool friendly)
    { _targets.Clear();
        foreach (var target in _effects.Simulation.GetAllPlayers()) collect(target);
        foreach (var target in _effects.Simulation.GetAllAgents()) collect(target);
        _targets.Sort((a, b) => a.EntityId.CompareTo(b.EntityId));
        void collect(ICombatEntity target) { if (!target.IsAlive || target.Vitals.IsDead || !TryPosition(target, out var arena, out var x, out var z) || arena != area.Arena) return; var dx = area.X - x; var dz = area.Z - z; if (dx * dx + dz * dz > area.Tuning.Radius * area.Tuning.Radius || !Visible(area.X, area.Z, x, z) || IsFriendly(_effects.Simulation, area.Caster, target) != friendly || (friendly && area.Caster is PlayerState caster && _effects.Simulation.BlocksAutomaticPlayerSupport(caster, target))) return; _targets.Add(target); }
    }
    /// <summary>
    /// When there is no arena layout, every point counts as visible.
    /// </summary>
    internal bool Visible(float ax, float az, float bx, float bz) => _effects.Simulation.ArenaLayout is not { } layout || VisibilityOcclusionPolicy.IsCenterVisible(layout, _effects.Simulation.MultiArena, ax, az, bx, bz);
    /// <summary>
    /// Players are friendly to each other only when neither can damage the other. A player caster
    /// and an agent target need both directions blocked. An agent caster checks only its own
    /// ability to damage a player. Any other entity type is never friendly.
    /// </summary>
    internal static bool IsFriendly(SimulationContext context, ICombatEntity source, ICombatEntity target)
    { if (source == target) return true; if (source is PlayerState a) return target is PlayerState b ? !DiplomacyResolver.CanPlayerDamage(context, a, b.EntityId, b.Team) && !DiplomacyResolver.CanPlayerDamage(context, b, a.EntityId, a.Team) : target is AIAgentState agent && !DiplomacyResolver.CanPlayerDamageAgent(context, a, agent) && !DiplomacyResolver.CanAgentDamagePlayer(context, agent, a);
        if (source is AIAgentState agentSource){ if (target is PlayerState player) return !DiplomacyResolver.CanAgentDamagePlayer(context, agentSource, player); return target is AIAgentState b && !DiplomacyResolver.AreAgentsOpposed(context, agentSource, b); } return false;
    }
    internal static bool TryPosition(ICombatEntity actor, out int arena, out float x, out float z) { if (actor is PlayerState p && p.IsSpawned) { arena = p.ArenaIndex; x = p.X; z = p.Y; return true; } if (actor is AIAgentState a && a.IsSpawned) { arena = a.ArenaIndex; x = a.X; z = a.Z; return true; } arena = -1; x = z = 0; return false; }
    /// <summary>
    /// Repulsion auras report the caster's current position rather than the stored cast point.
    /// </summary>
    public void AppendSnapshots(List<SkillCastStateEntrySnapshot> snapshots) { foreach (var area in _areas) snapshots.Add(new SkillCastStateEntrySnapshot(area.Id, area.Caster.EntityId, area.Caster.TeamId, area.SkillId, area.Theme, SkillTargetMode.Point, SkillCastVisualState.Casting, SkillCastVisualFlags.Area | (area.Tuning.ExecutionForm == SkillExecutionForm.Basic ? SkillCastVisualFlags.BasicForm : SkillCastVisualFlags.None), area.Type == SkillEffectType.RepulsionAura && TryPosition(area.Caster, out _, out var ax, out _) ? ax : area.X, area.Type == SkillEffectType.RepulsionAura && TryPosition(area.Caster, out _, out _, out var az) ? az : area.Z, 0, 1, area.Tuning.Radius, area.Tuning.Range, area.Start, area.Start, area.End, (byte)area.Tuning.EffectiveRank)); }
    public void Clear() => _areas.Clear();
    /// <summary>
    /// The count is written first, then each area in Id order so the output does not depend on list
    /// order. Theme, effect type and the other tuning values are not written.
    /// </summary>
    internal void WriteState(BinaryWriter writer) { writer.Write(_areas.Count); foreach (var area in _areas.OrderBy(a => a.Id)) { writer.Write(area.Id); writer.Write(area.Caster.EntityId); writer.Write(area.Caster is PlayerState); writer.Write(area.SkillId); writer.Write(area.Arena); writer.Write(area.X); writer.Write(area.Z); writer.Write(area.Start); writer.Write(area.End); writer.Write(area.LastPulseTick); writer.Write((byte)area.Tuning.ExecutionForm); writer.Write(area.Tuning.EffectiveRank); writer.Write(area.SourceCastId);writer.Write((byte)area.DamageType);writer.Write(area.Tuning.Power);writer.Write(area.Tuning.Radius);writer.Write(area.Tuning.EffectMagnitude);} }
    /// <summary>
    /// LastPulseTick starts at -1 so that a pulse on tick 0 is not skipped.
    /// </summary>
    private sealed record Area(int Id, ICombatEntity Caster, int SkillId, SkillEffectType Type, ResolvedSkillCastTuning Tuning, int Arena, float X, float Z, int Start, int End, SkillVisualTheme Theme, int SourceCastId, CombatCore.Damage.DamageType DamageType) { public int LastPulseTick { get; set; } = -1; }
    private readonly SkillEffectContext _effects; private readonly Func<int> _allocateId;
}
