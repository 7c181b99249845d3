/*
 * Builds per-actor combat readouts for the current tick. Every spawned player gets resolved stats,
 * per-slot skill cast evaluations, a basic-attack readiness verdict, a melee damage forecast and
 * its visible hostile targets, while spawned agents named in observedActors get a reduced
 * observe-only readout. Capture refills reused player and agent buffers before anything else, and
 * CaptureTargets reads those buffers and a shared candidate buffer, so it only works inside
 * Capture after the refill. Targets are the 256 nearest within 118 units that pass the footprint
 * occlusion test, ordered by squared distance with ties broken by ascending entity id.
 */
using BrileTec.Shared.Diplomacy;
using BrileTec.Shared.UI;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Diplomacy;
using BrileTec.Simulation.Skills;
using BrileTec.Simulation.Systems;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.World;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrileTec.Simulation.Snapshot;

/// <summary>Authoritative actor-scoped combat facts.</summary>
public sealed class CombatReadoutBuilder
{
    /// <summary>
    /// Returned when nothing can be reported; the read-only wrapper keeps the shared instance
    /// unchanged.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, ActorCombatReadout> EmptyReadouts =
        new System.Collections.ObjectModel.ReadOnlyDictionary<int, ActorCombatReadout>(
            new Dictionary<int, ActorCombatReadout>());
    private readonly SimulationContext _context;
    private readonly StatsSystem _stats;
    private readonly SkillSystem _skills;
    private readonly AttackSystem _attacks;
    private readonly int _tickRate;
    private readonly bool _armyMode;
    private readonly List<PlayerState> _players = new();
    private readonly List<AIAgentState> _agents = new();
    /// <summary>
    /// Scratch list reused by every CaptureTargets call; it is cleared on entry and exit and its
    /// values are copied out, so returned lists never alias it.
    /// </summary>
    private readonly List<(float Distance, CombatTargetGeometryReadout Value)> _targetCandidates = new(256);

    public CombatReadoutBuilder(
        SimulationContext context, StatsSystem stats, SkillSystem skills, AttackSystem attacks,
        int tickRate, bool armyMode)
    {
        _context = context;
        _stats = stats;
        _skills = skills;
        _attacks = attacks;
        _tickRate = tickRate;
        _armyMode = armyMode;
    }

    public IReadOnlyDictionary<int, ActorCombatReadout> Capture(
        IReadOnlyCollection<int>? observedActors)
    {
        _context.ReadPlayers(_players);
        _context.ReadAgents(_agents);
        // With no players the call returns early unless army mode is on and observedActors is
        // non-empty, the only case in which agent readouts can still be produced.
        if (_players.Count == 0 && (!_armyMode || observedActors is not { Count: > 0 })) return EmptyReadouts;
        var readouts = new Dictionary<int, ActorCombatReadout>();
        foreach (var player in _players)
        {
            if (!player.IsSpawned)
                continue;
            var stats = _stats.ResolvePlayerStats(player);
            // Targets come back nearest first, which the forecast below relies on when it falls
            // back to targets[0].
            var targets = CaptureTargets(player, null, out var targetsTruncated);
            var actions = new SkillActionReadout[player.SkillLoadout.Slots.Length];
            var skillEffects = new List<CombatSkillEffectReadout>();
            // One action per loadout slot in slot order; a skill effect entry is added only when
            // game data knows the evaluated skill id, so skillEffects can be shorter than actions.
            for (int slot = 0; slot < actions.Length; slot++)
            {
                var raw = _skills.EvaluateCast(player, slot, _context.CurrentTick);
                if (_context.GameData.TryGetSkill(raw.SkillId, out var definition))
                    skillEffects.Add(new CombatSkillEffectReadout(slot, raw.SkillId, definition.EffectType));
                // Copies the evaluated action with its text reason translated to a reason code,
                // leaving its other fields as EvaluateCast produced them.
                actions[slot] = raw with
                {
                    ReasonCode = CombatReadoutReasons.FromLegacy(raw.Reason)
                };
            }
            // Checks run in priority order and the first match wins: a dead player who is also
            // stunned reports "Player not ready.". Null means no blocking state was found.
            string? attackReason = !player.IsAlive
                ? "Player not ready."
                : player.StatusEffects.IsAttackBlocked() ? "Stunned."
                : player.SupershockCharge.IsBasicAttackBlocked(_context.CurrentTick)
                    ? "Channel blocks basic attacks."
                : _context.CurrentTick < player.WeaponSwapReadyTick ? "Weapon swap in progress."
                : ActorLocomotionPolicy.BlocksAttack(player) ? "Slow to a walk before attacking."
                : !player.AttackPhase.CanAttack ? "Attack in progress." : null;
            // Airborne players with no blocking reason get Unknown instead of Ready, and the
            // reason text is then set to explain it.
            var attackReadiness = attackReason is not null
                ? ActionReadiness.BlockedByState
                : player.IsAirborne ? ActionReadiness.Unknown
                : ActionReadiness.Ready;
            if (attackReadiness == ActionReadiness.Unknown)
                attackReason = "Airborne attack routing requires live input.";
            var forecast = new ConditionalDamageReadout(null, null, null,
                "No eligible visible target.");
            // The forecast aims at the locked target while it is still a visible hostile target,
            // otherwise at the nearest; a dead player or empty target list keeps the default
            // reason.
            if (player.IsAlive && targets.Count > 0)
            {
                int forecastTarget = targets.Any(t => t.EntityId == player.AttackPhase.LockedTargetId)
                    ? player.AttackPhase.LockedTargetId : targets[0].EntityId;
                // When melee evaluation fails, the chosen target id is still reported with null
                // damage values.
                forecast = _attacks.TryEvaluateNormalMeleeDamage(
                       player, forecastTarget, out var nonLethal, out var lethal)
                    ? new ConditionalDamageReadout(forecastTarget, nonLethal.Damage,
                        lethal.Damage, "Primary melee hit; no modifier; current stance; contact assumed.")
                    : new ConditionalDamageReadout(forecastTarget, null, null,
                        "Ranged or staff damage requires a committed shot or cast.");
            }
            // The second phase readout starts phase 0 at the current tick with the stat-resolved
            // windup, strike and recovery durations, alongside the player's live phase.
            readouts.Add(player.PlayerId, new ActorCombatReadout(player.PlayerId, _context.CurrentTick,
                _tickRate, _context.CombatContentHash, _context.CombatRuleRevision,
                stats.MoveSpeed, Phase(player.AttackPhase),
                new CombatPhaseReadout(0, _context.CurrentTick,
                    stats.WindupTicks, stats.StrikeTicks, stats.RecoveryTicks),
                attackReadiness, attackReason, actions, TargetSummaries(targets), targetsTruncated,
                forecast, player.Resources.Energy, player.Resources.MaxEnergy,
                _context.CombatSceneEpoch, targets.ToDictionary(t => t.EntityId), skillEffects)
            {
                IsRunning = player.RunGaitActive,
                HasMovementInput = player.InputX != 0.0f || player.InputY != 0.0f
            });
        }
        // Agents are reported only when listed in observedActors; a null set skips them all.
        if (observedActors is not null)
        {
            foreach (var agent in _agents)
            {
                if (!agent.IsSpawned || !observedActors.Contains(agent.EntityId))
                    continue;
                var targets = CaptureTargets(null, agent, out var targetsTruncated);
                // Agent readouts pass the live phase for both phase fields, carry no skills,
                // energy or skill effects, and are never Ready: BlockedByState when locomotion
                // blocks attacks, otherwise Unknown.
                readouts.Add(agent.EntityId, new ActorCombatReadout(
                    agent.EntityId, _context.CurrentTick, _tickRate, _context.CombatContentHash,
                    _context.CombatRuleRevision, agent.Agent.MoveSpeed, Phase(agent.AttackPhase),
                    Phase(agent.AttackPhase), ActorLocomotionPolicy.BlocksAttack(agent)
                        ? ActionReadiness.BlockedByState : ActionReadiness.Unknown,
                    ActorLocomotionPolicy.BlocksAttack(agent) ? "Slow to a walk before attacking."
                        : "Observe-only actor.", Array.Empty<SkillActionReadout>(), TargetSummaries(targets), targetsTruncated,
                    new ConditionalDamageReadout(null, null, null, "Native-agent damage forecast unavailable."),
                    null, null, _context.CombatSceneEpoch,
                    targets.ToDictionary(t => t.EntityId), null) { IsRunning = agent.IsRunning });
            }
        }
        return new System.Collections.ObjectModel.ReadOnlyDictionary<int, ActorCombatReadout>(readouts);
    }

    private List<CombatTargetGeometryReadout> CaptureTargets(
        PlayerState? player, AIAgentState? agent, out bool truncated)
    {
        // Player Y and agent Z are the same ground-plane axis here.
        float originX = player?.X ?? agent!.X, originZ = player?.Y ?? agent!.Z;
        int arenaIndex = player?.ArenaIndex ?? agent!.ArenaIndex;
        var candidates = _targetCandidates;
        candidates.Clear();
        bool omitted = false;
        // PERF: Keep only the 256 closest hostile targets in a reused buffer;
        // equal distances are ordered by ascending entity ID.
        foreach (var other in _players)
        {
            if (!other.IsSpawned || !other.IsAlive || other.ArenaIndex != arenaIndex)
                continue;
            // A player actor excludes itself and asks CanPlayerDamage with both flags false; an
            // agent actor uses the agent-versus-player rule.
            bool hostile = player is not null
                ? other.PlayerId != player.PlayerId && DiplomacyResolver.CanPlayerDamage(
                    _context, player, other.PlayerId, other.Team, false, false)
                : DiplomacyResolver.CanAgentDamagePlayer(_context, agent!, other);
            if (!hostile) continue;
            int id = other.PlayerId; float targetX = other.X, targetZ = other.Y;
            float health = other.Vitals.Health, maxHealth = other.Vitals.MaxHealth;
            bool attacking = other.AttackPhase.CurrentPhase is AttackPhase.Windup or AttackPhase.Strike;
            Add(id, targetX, targetZ, health, maxHealth, attacking);
        }
        foreach (var other in _agents)
        {
            if (!other.IsSpawned || !other.IsAlive || other.ArenaIndex != arenaIndex)
                continue;
            // Against agent targets, an agent actor's hostility also depends on army mode; a
            // player actor uses CanPlayerDamageAgent with both flags false.
            bool hostile = player is not null
                ? DiplomacyResolver.CanPlayerDamageAgent(_context, player, other, false, false)
                : DiplomacyResolver.IsAgentHostileToAgent(_context, agent!, other, _armyMode);
            if (!hostile) continue;
            int id = other.EntityId; float targetX = other.X, targetZ = other.Z;
            float health = other.Vitals.Health, maxHealth = other.Vitals.MaxHealth;
            bool attacking = other.AttackPhase.CurrentPhase is AttackPhase.Windup or AttackPhase.Strike;
            Add(id, targetX, targetZ, health, maxHealth, attacking);
        }
        // omitted was set whenever a candidate reached a full buffer, even when that candidate
        // itself was dropped.
        truncated = omitted;
        // Copies values out in sorted order and clears the buffer so the next call starts empty.
        var result = new List<CombatTargetGeometryReadout>(candidates.Count);
        foreach (var candidate in candidates) result.Add(candidate.Value);
        candidates.Clear();
        return result;

        void Add(
            int id, float targetX, float targetZ, float health, float maxHealth, bool attacking)
        {
            float dx = targetX - originX, dz = targetZ - originZ;
            float squared = dx * dx + dz * dz;
            // TUNING: 118 world units, squared.
            if (!float.IsFinite(squared) || squared > 13924f || _context.ArenaLayout is null ||
                !VisibilityOcclusionPolicy.IsFootprintVisible(
                        _context.ArenaLayout, _context.MultiArena, originX, originZ, targetX, targetZ, 0.55f))
                return;
            // With the buffer full and its farthest entry at squared distance 900, a candidate at
            // 400 displaces that entry, while one at 1000 stays at index 256 and is discarded.
            int index = candidates.Count;
            while (index > 0 && (candidates[index - 1].Distance > squared ||
                (candidates[index - 1].Distance == squared && candidates[index - 1].Value.EntityId > id)))
                index--;
            if (candidates.Count == 256)
            {
                omitted = true;
                if (index == 256) return;
                candidates.RemoveAt(255);
            }
            // Stores the unsquared distance and health over max health, so 30 of 120 gives 0.25; a
            // non-positive max gives 0 instead of dividing.
            candidates.Insert(index, (squared, new CombatTargetGeometryReadout(id,
                MathF.Sqrt(squared), maxHealth > 0 ? health / maxHealth : 0.0f,
                targetX, targetZ, attacking)));
        }
    }

    /// <summary>
    /// Keeps order, id, distance and health ratio, dropping position and the attacking flag.
    /// </summary>
    private static CombatTargetReadout[] TargetSummaries(
        List<CombatTargetGeometryReadout> targets)
    {
        return targets.Select(t => new CombatTargetReadout(
            t.EntityId, t.Distance, t.HealthRatio)).ToArray();
    }

    /// <summary>
    /// Converts the live attack component into a readout, casting the phase enum to byte.
    /// </summary>
    private static CombatPhaseReadout Phase(AttackStateComponent phase)
        => new((byte)phase.CurrentPhase, phase.PhaseStartTick, phase.WindupTicks,
            phase.StrikeTicks, phase.RecoveryTicks);
}
