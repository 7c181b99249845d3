/*
 * Keeps ground areas that skill casts start and applies their effects each tick. Start finds the
 * caster's arena and builds an Area. A FriendlyHealArea heals once on the spot and is never
 * stored. Any other area replaces that caster's older area of the same type and pulses at once.
 * Update pulses each stored area until it ends or its caster becomes invalid. Each pulse refills
 * the shared _targets buffer through Collect, which filters by arena, radius, visibility and
 * friendliness, then grants protection or applies a slow. Stored areas also feed cast-state
 * snapshots and the binary state writer.
 */
using CombatCore.Status;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Diplomacy;
using BrileTec.Simulation.Skills.Effects;
using BrileTec.Simulation.World;
using System.IO;

namespace BrileTec.Simulation.Skills;

/// Runtime for long-lived ground and aura effects.
public sealed class AreaSkillRuntime
{
    /// <summary>
    /// Arena is the caster's arena at cast time, not derived from X/Z; End is exclusive, since
    /// Update drops an area once tick reaches it.
    /// </summary>
    private sealed record Area(
        int Id,
        ICombatEntity Caster,
        int SkillId,
        SkillEffectType Type,
        ResolvedSkillCastTuning Tuning,
        int Arena,
        float X,
        float Z,
        int Start,
        int End,
        SkillVisualTheme Theme);

    private readonly SkillEffectContext _effects;
    /// <summary>
    /// Supplies Area.Id, which becomes the snapshot entry id and the ordering key in WriteState.
    /// </summary>
    private readonly Func<int> _allocateId;
    private readonly List<Area> _areas = new();
    /// <summary>
    /// Scratch buffer that every Collect call overwrites; read it only before the next Collect.
    /// </summary>
    private readonly List<ICombatEntity> _targets = new();

    internal AreaSkillRuntime(SkillEffectContext effects, Func<int> allocateId)
    {
        _effects = effects;
        _allocateId = allocateId;
    }

    public void Start(
        int sourceId,
        SkillDefinition skill,
        ResolvedSkillCastTuning tuning,
        float x,
        float z,
        int tick)
    {
        // An id the simulation cannot resolve makes the cast do nothing.
        if (!_effects.Simulation.TryGetCombatEntity(sourceId, out var source))
        {
            return;
        }

        Start(source, skill, tuning, x, z, tick);
    }

    internal void Start(
        ICombatEntity source,
        SkillDefinition skill,
        ResolvedSkillCastTuning tuning,
        float x,
        float z,
        int tick)
    {
        var sourceId = source.EntityId;
        // An unspawned caster starts no area, even for a heal.
        if (!TryPosition(source, out var arena, out _, out _)) return;
        // Example: tick 100 with a duration converting to 0 ticks gives End 101, so the area
        // pulses once at 100 and Update removes it at 101.
        var area = new Area(
            _allocateId(),
            source,
            skill.Id,
            skill.EffectType,
            tuning,
            arena,
            x,
            z,
            tick,
            tick + Math.Max(1, _effects.SecondsToTicks(tuning.DurationSeconds)),
            ContentVisualTags.ResolveSkillTheme(skill.VisualTheme, skill.DamageType));
        if (skill.EffectType == SkillEffectType.FriendlyHealArea)
        {
            // The caster is removed from the candidates and prepended, so it is always healed,
            // even outside the radius. The remaining slots go to the most-injured allies, with
            // ties broken by lower id. With MaximumTargets 3, the caster plus two allies are
            // healed; with 1 or less, only the caster.
            Collect(area, true);
            foreach (var target in _targets
                .Where(t => !ReferenceEquals(t, source))
                .OrderByDescending(t => t.Vitals.MaxHealth - t.Vitals.Health)
                .ThenBy(t => t.EntityId)
                .Take(Math.Max(0, skill.MaximumTargets - 1))
                .Prepend(source))
            {
                // Example: Power 20, coefficient 0.5 and MagicPower 40 give an amount of 40,
                // before the output multiplier.
                _effects.DamageSystem.QueueHealing(
                    target.EntityId,
                    sourceId,
                    tuning.Power + skill.HealingMagicCoefficient * source.CombatStats.MagicPower,
                    tuning.HealingOutputMultiplier);
            }
            return;
        }
        // Only one stored area per caster and effect type can exist, so recasting replaces the old
        // one.
        _areas.RemoveAll(a => ReferenceEquals(a.Caster, source) && a.Type == area.Type);
        _areas.Add(area);
        // The first pulse lands on the cast tick rather than waiting for Update.
        Pulse(area, tick);
    }

    public void Update(int tick)
    {
        // Iterates a copy because expired areas are removed from _areas inside the loop.
        foreach (var area in _areas.ToArray())
        {
            // Looks up the caster's id in the player or agent registry, matching the stored
            // entity's kind.
            var caster = area.Caster is PlayerState ? _effects.Simulation.GetPlayerIfExists(area.Caster.EntityId) as ICombatEntity : _effects.Simulation.GetAgentIfExists(area.Caster.EntityId);
            // The area is dropped if the registry holds a different object or none for that id, or
            // if the caster is dead, despawned or now in another arena.
            if (tick >= area.End || !area.Caster.IsAlive || !ReferenceEquals(caster, area.Caster) || !TryPosition(area.Caster, out var arena, out _, out _) || arena != area.Arena)
            {
                _areas.Remove(area);
                continue;
            }
            Pulse(area, tick);
        }
    }

    private void Pulse(Area area, int tick)
    {
        // Only FriendlyProtectionArea targets friends; any other stored type affects non-friendly
        // entities with a slow.
        var friendly = area.Type == SkillEffectType.FriendlyProtectionArea;
        Collect(area, friendly);
        foreach (var target in _targets)
        {
            if (friendly)
            {
                // Protection lasts until two ticks ahead, so it persists only while later pulses
                // renew it. An agent caster is passed as null.
                _effects.DamageSystem.GrantAreaProtection(
                    target,
                    area.Caster as PlayerState,
                    tick + 2,
                    area.Tuning.EffectMagnitude);
                continue;
            }
            // The magnitude is clamped to [0.6, 1], so 0.3 becomes 0.6 and 1.4 becomes 1;
            // RefreshSharedDuration lets each pulse renew the same slow.
            _effects.StatusEffectSystem.ApplyEffect(
                target.EntityId,
                area.Caster.EntityId,
                StatusEffectType.Slow,
                2,
                Math.Clamp(area.Tuning.EffectMagnitude, 0.6f, 1f),
                tick,
                StatusEffectStackMode.RefreshSharedDuration,
                1,
                area.SkillId);
        }
    }

    private void Collect(Area area, bool friendly)
    {
        _targets.Clear();
        foreach (var player in _effects.Simulation.GetAllPlayers())
        {
            // Dead, unspawned or other-arena players are skipped before any distance math.
            if (!player.IsAlive || player.Vitals.IsDead || !TryPosition(
                player,
                out var arena,
                out var x,
                out var z)
                || arena != area.Arena)
            {
                continue;
            }
            var dx = area.X - x;
            var dz = area.Z - z;
            // Compares squared distances, and the edge counts as inside: radius 5 with dx 3 and dz
            // 4 gives 25, which is not over 25.
            if (dx * dx + dz * dz > area.Tuning.Radius * area.Tuning.Radius
                || !Visible(area.X, area.Z, x, z)
                || IsFriendly(_effects.Simulation, area.Caster, player) != friendly)
            {
                continue;
            }
            _targets.Add(player);
        }
        foreach (var agent in _effects.Simulation.GetAllAgents())
        {
            if (!agent.IsAlive || agent.Vitals.IsDead || !TryPosition(
                agent,
                out var arena,
                out var x,
                out var z)
                || arena != area.Arena)
            {
                continue;
            }
            var dx = area.X - x;
            var dz = area.Z - z;
            if (dx * dx + dz * dz > area.Tuning.Radius * area.Tuning.Radius
                || !Visible(area.X, area.Z, x, z)
                || IsFriendly(_effects.Simulation, area.Caster, agent) != friendly)
            {
                continue;
            }
            _targets.Add(agent);
        }
        // Sorting by id interleaves players and agents so pulse order does not depend on registry
        // order.
        _targets.Sort(static (a, b) => a.EntityId.CompareTo(b.EntityId));
    }

    internal bool Visible(float ax, float az, float bx, float bz)
    {
        var layout = _effects.Simulation.ArenaLayout;
        // Without an arena layout, every point counts as visible.
        return layout is null || VisibilityOcclusionPolicy.IsCenterVisible(
            layout,
            _effects.Simulation.MultiArena,
            ax,
            az,
            bx,
            bz);
    }

    internal static bool IsFriendly(
        SimulationContext context,
        ICombatEntity source,
        ICombatEntity target)
    {
        // An entity is always friendly to itself.
        if (ReferenceEquals(source, target)) return true;
        return source switch
        {
            PlayerState caster when target is PlayerState player =>
                !DiplomacyResolver.CanPlayerDamage(context, caster, player.EntityId, player.Team, false, true)
                && !DiplomacyResolver.CanPlayerDamage(context, player, caster.EntityId, caster.Team, false, true),
            PlayerState caster when target is AIAgentState agent =>
                !DiplomacyResolver.CanPlayerDamageAgent(context, caster, agent, false, true)
                && !DiplomacyResolver.CanAgentDamagePlayer(context, agent, caster),
            AIAgentState agent when target is PlayerState player =>
                !DiplomacyResolver.CanAgentDamagePlayer(context, agent, player),
            AIAgentState caster when target is AIAgentState agent =>
                !DiplomacyResolver.AreAgentsOpposed(context, caster, agent),
            _ => false
        };
    }

    internal static bool TryPosition(
        ICombatEntity actor,
        out int arena,
        out float x,
        out float z)
    {
        // Players report their second ground coordinate as Y, agents as Z; both map to z here.
        if (actor is PlayerState player && player.IsSpawned)
        {
            arena = player.ArenaIndex;
            x = player.X;
            z = player.Y;
            return true;
        }
        if (actor is AIAgentState agent && agent.IsSpawned)
        {
            arena = agent.ArenaIndex;
            x = agent.X;
            z = agent.Z;
            return true;
        }
        // On failure, the outputs are arena -1 and coordinates 0.
        arena = -1;
        x = z = 0;
        return false;
    }

    /// <summary>Adds a ground-reticle cast state entry for each active area.</summary>
    public void AppendSnapshots(List<SkillCastStateEntrySnapshot> snapshots)
    {
        foreach (var area in _areas)
        {
            // Start fills both start-time fields, and the radius and range come from the area's
            // tuning.
            snapshots.Add(new SkillCastStateEntrySnapshot(
                area.Id,
                area.Caster.EntityId,
                area.Caster.TeamId,
                area.SkillId,
                area.Theme,
                SkillTargetMode.GroundPoint,
                SkillCastVisualState.Preparation,
                SkillCastVisualFlags.ServerAuthoritative
                    | SkillCastVisualFlags.GroundReticle,
                area.X,
                area.Z,
                0,
                1,
                area.Tuning.Radius,
                area.Tuning.Range,
                area.Start,
                area.Start,
                area.End,
                (byte)area.Tuning.EffectiveRank));
        }
    }

    /// <summary>
    /// Drops all stored areas; status and protection already granted are left as they are.
    /// </summary>
    public void Clear() => _areas.Clear();

    internal void WriteState(BinaryWriter writer)
    {
        // Writes the count, then entries ordered by Id, so the output does not depend on the list
        // order that replacements change.
        writer.Write(_areas.Count);
        foreach (var area in _areas.OrderBy(a => a.Id))
        {
            writer.Write(area.Id);
            writer.Write(area.Caster.EntityId);
            // Tells which registry the caster id belongs to.
            writer.Write(area.Caster is PlayerState);
            writer.Write(area.SkillId);
            writer.Write(area.Arena);
            writer.Write(area.X);
            writer.Write(area.Z);
            writer.Write(area.Start);
            writer.Write(area.End);
            writer.Write(area.Tuning.EffectiveRank);
        }
    }
}
