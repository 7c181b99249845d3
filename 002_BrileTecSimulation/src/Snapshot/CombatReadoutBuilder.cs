/*
 * Builds per-tick combat readouts keyed by actor id. Each spawned player gets resolved stats,
 * per-slot skill checks, a blocking reason, visible targets and a melee damage forecast; agents in
 * the observed set get an observe-only readout. Capture refreshes the reused player and agent
 * lists from the context, then calls CaptureTargets for each actor. CaptureTargets filters
 * candidates by arena, diplomacy, range and visibility and returns them nearest first. The lists
 * and target buffer are instance fields, so one builder must not run Capture concurrently.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CombatCore.Status;
using BrileTec.Shared.GameData;
using BrileTec.Shared.UI;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Diplomacy;
using BrileTec.Simulation.Skills;
using BrileTec.Simulation.Systems;
using BrileTec.Simulation.World;
namespace BrileTec.Simulation.Snapshot;
public sealed class CombatReadoutBuilder
{
    /// <summary>
    /// Shared read-only result returned on the early exit, so no dictionary is allocated when there
    /// is nothing to report.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, ActorCombatReadout> EmptyReadouts = new ReadOnlyDictionary<int, ActorCombatReadout>(new Dictionary<int, ActorCombatReadout>());
    private readonly SimulationContext _context;
    private readonly StatsSystem _stats;
    private readonly SkillSystem _skills;
    private readonly AttackSystem _attacks;
    private readonly int _tickRate;
    private readonly bool _armyMode;
    private readonly List<PlayerState> _players = new();
    private readonly List<AIAgentState> _agents = new();
    /// <summary>
    /// Scratch buffer kept sorted by squared distance, then by entity id, and capped at 256
    /// entries; it is cleared before and after each use.
    /// </summary>
    private readonly List<(float DistanceSquared, CombatTargetGeometryReadout Target)> _targetCandidates = new(256);

    public CombatReadoutBuilder(SimulationContext context, StatsSystem stats, SkillSystem skills, AttackSystem attacks, int tickRate, bool armyMode) { _context = context; _stats = stats; _skills = skills; _attacks = attacks; _tickRate = tickRate; _armyMode = armyMode; }

    public IReadOnlyDictionary<int, ActorCombatReadout> Capture(IReadOnlyCollection<int> observedActors)
    {
        _context.ReadPlayers(_players); _context.ReadAgents(_agents);
        // Exits early when there are no players, unless army mode is on and at least one agent is
        // observed, since observed agents still produce readouts then.
        if ((_players.Count == 0 && (!_armyMode || observedActors is null || observedActors.Count <= 0))) return EmptyReadouts;
        var result = new Dictionary<int, ActorCombatReadout>();
        foreach (var player in _players) if (player.IsSpawned)
        {
            var resolved = _stats.ResolvePlayerStats(player);
            var targets = CaptureTargets(player, null, out var targetsTruncated);
            var skills = new SkillActionReadout[player.SkillLoadout.Slots.Length];
            var skillEffects = new List<CombatSkillEffectReadout>();
            // Every slot gets an evaluation, but an effect entry is added only when game data
            // knows the evaluated skill id, so skillEffects can be shorter than skills.
            for (var slot = 0; slot < skills.Length; slot++) { var evaluated = _skills.EvaluateCast(player, slot, _context.CurrentTick); if (_context.GameData.TryGetSkill(evaluated.SkillId, out var skill)) skillEffects.Add(new CombatSkillEffectReadout(slot, evaluated.SkillId, skill.EffectType) { Tags = SkillTags(skill) }); skills[slot] = evaluated with { ReasonCode = CombatReadoutReasons.FromLegacy(evaluated.Reason) }; }
            // The first matching condition wins, so a dead player always reports not ready, and a
            // stunned one reports stunned even while a swap or attack is pending.
            var blocked = !player.IsAlive ? "Player not ready." : player.StatusEffects.IsAttackBlocked() ? "Stunned." : player.SupershockCharge.IsBasicAttackBlocked(_context.CurrentTick) ? "Channel blocks basic attacks." : _context.CurrentTick < player.WeaponSwapReadyTick ? "Weapon swap in progress." : ActorLocomotionPolicy.BlocksAttack(player) ? "Slow to a walk before attacking." : !player.AttackPhase.CanAttack ? "Attack in progress." : null;
            var readiness = blocked is not null ? ActionReadiness.Blocked : player.IsAirborne ? ActionReadiness.Blocked : ActionReadiness.Ready;
            // Being airborne also blocks readiness; its message is written only when no earlier
            // reason was found, so it never hides one.
            if (blocked is null && player.IsAirborne) blocked = "Airborne attack routing requires live input.";
            var forecast = new ConditionalDamageReadout(null, null, null, "No eligible visible target.");
            if (player.IsAlive && targets.Count > 0)
            {
                // Keeps the locked target while it is still a visible candidate; otherwise it uses
                // targets[0], the nearest, with the lower id winning a tie.
                var target = targets.Any(t => t.EntityId == player.AttackPhase.LockedTargetId) ? player.AttackPhase.LockedTargetId : targets[0].EntityId;
                forecast = _attacks.TryEvaluateNormalMeleeDamage(player, target, out var normal, out var buffed)
                    ? new ConditionalDamageReadout(target, normal.Damage, buffed.Damage, "Primary melee hit; no modifier; current stance; contact assumed.")
                    : new ConditionalDamageReadout(target, null, null, "Ranged or staff damage requires a committed shot or cast.");
            }
            // Dictionary.Add throws on a repeated key, so player ids must not collide with
            // observed agent ids. The second phase argument is a projected Steady phase starting
            // now with the resolved timings, unlike the first, which is the live attack state.
            result.Add(player.PlayerId, new ActorCombatReadout(player.PlayerId, _context.CurrentTick, _tickRate, _context.CombatContentHash, _context.CombatRuleRevision, resolved.MoveSpeed, Phase(player.AttackPhase), new CombatPhaseReadout((byte)AttackPhase.Steady, _context.CurrentTick, resolved.WindupTicks, resolved.StrikeTicks, resolved.RecoveryTicks), readiness, blocked, skills, targets.Select(t => new CombatTargetReadout(t.EntityId, t.Distance, t.HealthRatio)).ToArray(), targetsTruncated, forecast, player.Resources.Energy, player.Resources.MaxEnergy, _context.CombatSceneEpoch, targets.ToDictionary(t => t.EntityId), skillEffects) { IsRunning = player.RunGaitActive, HasMovementInput = player.InputX != 0f || player.InputY != 0f });
        }
        // Agents are reported only when spawned and listed in observedActors; they get no skills
        // or energy and are always marked Blocked.
        if (observedActors is not null) foreach (var agent in _agents) if (agent.IsSpawned && observedActors.Contains(agent.EntityId))
        {
            var targets = CaptureTargets(null, agent, out var agentTargetsTruncated);
            result.Add(agent.EntityId, new ActorCombatReadout(agent.EntityId, _context.CurrentTick, _tickRate, _context.CombatContentHash, _context.CombatRuleRevision, agent.Agent.MoveSpeed, Phase(agent.AttackPhase), Phase(agent.AttackPhase), ActionReadiness.Blocked, ActorLocomotionPolicy.BlocksAttack(agent) ? "Slow to a walk before attacking." : "Observe-only actor.", Array.Empty<SkillActionReadout>(), TargetSummaries(targets), agentTargetsTruncated, new ConditionalDamageReadout(null, null, null, "Native-agent damage forecast unavailable."), null, null, _context.CombatSceneEpoch, targets.ToDictionary(t => t.EntityId), null) { IsRunning = agent.IsRunning });
        }
        return new ReadOnlyDictionary<int, ActorCombatReadout>(result);
    }

    /// <summary>
    /// Uses player when it is non-null and otherwise requires agent; players supply X and Y as the
    /// planar pair, agents X and Z.
    /// </summary>
    private List<CombatTargetGeometryReadout> CaptureTargets(PlayerState player, AIAgentState agent, out bool truncated)
    {
        // Range is compared squared: 118 * 118 = 13924, so dx 100, dz 60 (13600) passes and dx
        // 100, dz 70 (14900) does not.
        var x = player?.X ?? agent.X; var z = player?.Y ?? agent.Z; var arena = player?.ArenaIndex ?? agent.ArenaIndex; const float maxRangeSq = 118f * 118f; const int maxTargets = 256;
        _targetCandidates.Clear(); var omitted = false;
        void Add(int id, float targetX, float targetZ, float health, float maxHealth, bool attacking, bool stunned)
        {
            var dx = targetX - x; var dz = targetZ - z; var distSq = dx * dx + dz * dz;
            // Drops non-finite distances, out-of-range targets and occluded footprints, and drops
            // everything when no arena layout is set.
            if (!float.IsFinite(distSq) || distSq > maxRangeSq || _context.ArenaLayout is null || !VisibilityOcclusionPolicy.IsFootprintVisible(_context.ArenaLayout, _context.MultiArena, x, z, targetX, targetZ, 0.55f)) return;
            // Walks back to keep ascending distance with ascending id on ties; e.g. [4 (id 1), 9
            // (id 5), 9 (id 7)] plus a 9 with id 3 inserts at index 1.
            var insertAt = _targetCandidates.Count;
            while (insertAt > 0 && (_targetCandidates[insertAt - 1].DistanceSquared > distSq || (_targetCandidates[insertAt - 1].DistanceSquared == distSq && _targetCandidates[insertAt - 1].Target.EntityId > id))) insertAt--;
            // At the cap the result is flagged truncated; a candidate that would land last is
            // discarded, otherwise the farthest entry is evicted to make room.
            if (_targetCandidates.Count == maxTargets) { omitted = true; if (insertAt == maxTargets) return; _targetCandidates.RemoveAt(maxTargets - 1); }
            // Health ratio falls back to 0 when max health is not positive; e.g. 30 of 120 gives
            // 0.25.
            _targetCandidates.Insert(insertAt, (distSq, new CombatTargetGeometryReadout(id, MathF.Sqrt(distSq), maxHealth > 0f ? health / maxHealth : 0f, targetX, targetZ, attacking)));
        }
        // Player observers skip themselves and require CanPlayerDamage. A target counts as
        // attacking in Preparing or Strike.
        foreach (var other in _players) if (other.IsSpawned && other.IsAlive && other.ArenaIndex == arena && (player is not null ? other.PlayerId != player.PlayerId && DiplomacyResolver.CanPlayerDamage(_context, player, other.PlayerId, other.Team) : DiplomacyResolver.CanAgentDamagePlayer(_context, agent, other))) Add(other.PlayerId, other.X, other.Y, other.Vitals.Health, other.Vitals.MaxHealth, other.AttackPhase.CurrentPhase is AttackPhase.Preparing or AttackPhase.Strike, other.StatusEffects.HasEffect(StatusEffectType.Stun));
        foreach (var other in _agents) if (other.IsSpawned && other.IsAlive && other.ArenaIndex == arena && (player is not null ? DiplomacyResolver.CanPlayerDamageAgent(_context, player, other) : DiplomacyResolver.IsAgentHostileToAgent(_context, agent, other, _armyMode))) Add(other.EntityId, other.X, other.Z, other.Vitals.Health, other.Vitals.MaxHealth, other.AttackPhase.CurrentPhase is AttackPhase.Preparing or AttackPhase.Strike, other.StatusEffects.HasEffect(StatusEffectType.Stun));
        truncated = omitted;
        var targets = new List<CombatTargetGeometryReadout>(_targetCandidates.Count);
        foreach (var target in _targetCandidates) targets.Add(target.Target);
        // Copies out and clears the shared buffer so the returned list does not change on later
        // calls.
        _targetCandidates.Clear();
        return targets;
    }
    private static CombatTargetReadout[] TargetSummaries(List<CombatTargetGeometryReadout> targets) =>
        targets.Select(t => new CombatTargetReadout(t.EntityId, t.Distance, t.HealthRatio)).ToArray();

    /// <summary>
    /// Tags are independent, so a stun skill with positive radius and damage yields both stun and
    /// area_damage.
    /// </summary>
    private static string[] SkillTags(SkillDefinition skill)
    {
        var tags = new List<string>();
        if (skill.StatusEffect == StatusEffectType.Stun) tags.Add("stun");
        if (skill.Radius > 0f && skill.Damage > 0f) tags.Add("area_damage");
        if (skill.EffectType == SkillEffectType.HealingArea) tags.Add("heal");
        if (skill.EffectType is SkillEffectType.Blink) tags.Add("escape");
        return tags.ToArray();
    }

    private static CombatPhaseReadout Phase(AttackStateComponent phase) =>
        new((byte)phase.CurrentPhase, phase.PhaseStartTick, phase.WindupTicks, phase.StrikeTicks, phase.RecoveryTicks);
}
