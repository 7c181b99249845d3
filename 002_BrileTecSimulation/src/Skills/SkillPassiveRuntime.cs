/*
 * Runs three passive skill effects for players. Arcane Echo counts damaging Mage casts and, on the
 * third inside a time window, schedules a delayed pure-damage area hit at the last impact point.
 * Shadow Ambush is armed by a successful blink and turns into a one-time damage multiplier on the
 * next damaging Assassin skill. Bulwark Reprisal listens to resolved damage and, while the
 * defender holds the guard stance, strikes back around them under a cooldown. Per-player state is
 * created on first use and dropped on death, and Update must run every tick for pending echoes to
 * fire.
 */
using System.Collections.Generic;
using System.Numerics;
using CombatCore.Damage;
using CombatCore.Status;
using BrileTec.Shared.GameData;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Diplomacy;

namespace BrileTec.Simulation.Skills;

internal sealed class SkillPassiveRuntime
{
    internal const int BulwarkReprisalSkillId = 2020;
    internal const int ArcaneEchoSkillId = 2021;
    internal const int ShadowAmbushSkillId = 2022;
    internal const int GuardStanceSkillId = 2012;
    /// <summary>
    /// Ticks between the third qualifying cast and the moment the echo's damage is queued.
    /// </summary>
    internal const int EchoDelayTicks = 10;

    private readonly SimulationContext _context;
    private readonly GameDataCatalog _data;
    private readonly DamageSystem _damageSystem;
    /// <summary>
    /// Scratch lists that ReadPlayers and ReadAgents refill on each area hit; they are reused
    /// across calls, so their contents are only valid inside ApplyStatFreeAreaDamage.
    /// </summary>
    private readonly List<PlayerState> _players = [];
    private readonly List<AIAgentState> _agents = [];
    private readonly Dictionary<int, PlayerPassiveState> _stateByPlayer = [];
    /// <summary>
    /// Echoes waiting for their ExecuteTick, in no particular order; Update scans the whole list
    /// each tick.
    /// </summary>
    private readonly List<PendingEcho> _pendingEchoes = [];

    internal SkillPassiveRuntime(
        SimulationContext context,
        GameDataCatalog data,
        DamageSystem damageSystem)
    {
        _context = context;
        _data = data;
        _damageSystem = damageSystem;
        // Reprisal has no caller of its own and fires only from this subscription, while the
        // EntityDied handler wipes a dead player's counters and pending echoes.
        _damageSystem.DamageResolved += OnDamageResolved;
        _damageSystem.EntityDied += (entityId, _) => ClearTransientState(entityId);
    }

    internal void Update(int currentTick)
    {
        // Walking backwards lets RemoveAt drop the current entry without shifting entries that
        // have not been visited yet.
        for (var i = _pendingEchoes.Count - 1; i >= 0; i--)
        {
            var echo = _pendingEchoes[i];
            if (currentTick < echo.ExecuteTick) continue;
            // The echo is removed before the caster checks, so if the caster died or changed arena
            // it is discarded rather than retried later.
            _pendingEchoes.RemoveAt(i);

            var caster = _context.GetPlayerIfExists(echo.CasterId);
            if (caster is null || !caster.IsAlive || caster.ArenaIndex != echo.ArenaIndex)
                continue;

            ApplyStatFreeAreaDamage(
                caster,
                new Vector2(echo.X, echo.Z),
                echo.Radius,
                echo.Damage,
                DamageType.Pure,
                echo.SkillId,
                echo.OutputMultiplier);
        }
    }

    internal void RecordDamagingSkill(
        PlayerState player,
        SkillDefinition skill,
        float impactX,
        float impactZ,
        int currentTick)
    {
        // Only active Mage skills with positive base damage count, and only when the player has
        // Arcane Echo from a passive slot or from equipment.
        if (skill.Kind != SkillKind.Active ||
            skill.Discipline != SkillDiscipline.Mage ||
            skill.Damage <= 0f ||
            !TryResolvePassive(player, PassiveEffectType.ArcaneEcho, out var passive, out var rank))
        {
            return;
        }

        var tuning = ResolvePassive(player, passive, rank);
        var state = GetState(player.PlayerId);
        // Seconds times 50 gives the window in ticks: 2.0 seconds gives 100 ticks, and 0.001
        // seconds rounds to 0, which is raised to 1.
        var window = System.Math.Max(1, (int)System.MathF.Round(tuning.DurationSeconds * 50f));
        RemoveExpiredArcaneCasts(state, currentTick, window);
        state.ArcaneCastTicks.Enqueue(currentTick);
        // With a 100-tick window, casts at ticks 0, 40 and 90 reach three and trigger; casts at 0,
        // 40 and 120 do not, because tick 0 is pruned at 120 and only two remain.
        if (state.ArcaneCastTicks.Count < 3)
            return;

        state.ArcaneCastTicks.Clear();
        // The impact point, damage, radius and multiplier are captured now, so later changes in
        // rank or gear do not alter an echo already pending; radius is at least 0.5 and damage at
        // least 1.
        _pendingEchoes.Add(new PendingEcho(
            player.PlayerId,
            player.ArenaIndex,
            passive.Id,
            currentTick + EchoDelayTicks,
            impactX,
            impactZ,
            System.MathF.Max(0.5f, tuning.Radius),
            System.MathF.Max(1f, tuning.Power),
            tuning.DamageOutputMultiplier));
        state.TriggerFlashTick = currentTick;
    }

    internal void RecordSuccessfulBlink(PlayerState player, int currentTick)
    {
        if (!TryResolvePassive(player, PassiveEffectType.ShadowAmbush, out var passive, out var rank))
            return;

        var tuning = ResolvePassive(player, passive, rank);
        var state = GetState(player.PlayerId);
        // A later blink overwrites the window and bonus instead of stacking them.
        state.ShadowArmedUntilTick = currentTick +
                                     System.Math.Max(1, (int)System.MathF.Round(tuning.DurationSeconds * 50f));
        state.ShadowPowerBonus = tuning.EffectMagnitude;
        state.TriggerFlashTick = currentTick;
    }

    /// <summary>
    /// Returns the factor to apply to the skill's damage, 1 when nothing applies; an armed bonus of
    /// 0.5 gives 1.5 and is used up by that one skill.
    /// </summary>
    internal float ConsumeShadowAmbush(
        PlayerState player,
        SkillDefinition skill,
        int currentTick)
    {
        if (skill.Kind != SkillKind.Active ||
            skill.Discipline != SkillDiscipline.Assassin ||
            skill.Damage <= 0f ||
            !TryResolvePassive(player, PassiveEffectType.ShadowAmbush, out var passive, out var rank))
        {
            return 1f;
        }

        var state = GetState(player.PlayerId);
        // An expired arming is reset here, so the stale bonus cannot come back.
        if (currentTick >= state.ShadowArmedUntilTick)
        {
            state.ShadowArmedUntilTick = 0;
            state.ShadowPowerBonus = 0f;
            return 1f;
        }

        // A negative bonus is clamped to zero, so the multiplier never drops below 1.
        var multiplier = 1f + System.MathF.Max(0f, state.ShadowPowerBonus);
        state.ShadowArmedUntilTick = 0;
        state.ShadowPowerBonus = 0f;
        state.TriggerFlashTick = currentTick;
        return multiplier;
    }

    internal Shared.Networking.PassiveSkillSlotSnapshot BuildSlotSnapshot(
        PlayerState player,
        int slot,
        int currentTick)
    {
        // Casting to uint also rejects negative slots with the same comparison.
        if ((uint)slot >= (uint)player.SkillLoadout.PassiveSlots.Length)
            return default;

        var skillId = player.SkillLoadout.PassiveSlots[slot];
        if (skillId <= 0 || !_data.TryGetSkill(skillId, out var passive))
            return default;

        // TryGetValue leaves state null for a player without passive state, and building a
        // snapshot never creates one.
        _stateByPlayer.TryGetValue(player.PlayerId, out var state);
        // Rank comes from the learned level of this slot's skill only, so an equipment-granted
        // copy of the effect is not reflected here.
        var learnedRank = ResolveLearnedRank(player, passive.Id);
        var tuning = ResolvePassive(player, passive, learnedRank);
        var rank = tuning.EffectiveRank;
        var armedCount = 0;
        // Counts casts still inside the window without removing them, because the queue is only
        // pruned when a new cast is recorded.
        if (passive.PassiveEffect == PassiveEffectType.ArcaneEcho && state is not null)
        {
            var window = System.Math.Max(1, (int)System.MathF.Round(tuning.DurationSeconds * 50f));
            foreach (var tick in state.ArcaneCastTicks)
            {
                if (currentTick - tick < window) armedCount++;
            }
        }

        // Both values are ticks remaining, clamped at zero once the deadline has passed.
        var bulwarkCooldown = passive.PassiveEffect == PassiveEffectType.BulwarkReprisal
            ? System.Math.Max(0, (state?.BulwarkReadyTick ?? 0) - currentTick)
            : 0;
        var shadowCooldown = passive.PassiveEffect == PassiveEffectType.ShadowAmbush
            ? System.Math.Max(0, (state?.ShadowArmedUntilTick ?? 0) - currentTick)
            : 0;

        return new Shared.Networking.PassiveSkillSlotSnapshot(
            skillId,
            rank,
            armedCount,
            bulwarkCooldown,
            shadowCooldown,
            System.Math.Max(0, state?.TriggerFlashTick ?? 0));
    }

    internal void ClearTransientState(int playerId)
    {
        _stateByPlayer.Remove(playerId);
        _pendingEchoes.RemoveAll(echo => echo.CasterId == playerId);
    }

    internal void Clear()
    {
        _stateByPlayer.Clear();
        _pendingEchoes.Clear();
    }

    /// <summary>
    /// Zero, lethal and Bulwark-sourced damage are ignored; the last check stops a reprisal hit
    /// from triggering another reprisal.
    /// </summary>
    private void OnDamageResolved(ResolvedDamageEvent resolved)
    {
        var request = resolved.Request;
        if (resolved.FinalDamage <= 0f ||
            resolved.WasLethal ||
            IsPassiveDamageSource(request.SourceSkillId, PassiveEffectType.BulwarkReprisal))
        {
            return;
        }

        var defender = _context.GetPlayerIfExists(request.TargetId);
        // The guard stance effect must come from the skill with id GuardStanceSkillId; a guard
        // stance from another source does not trigger the reprisal.
        if (defender is null || !defender.IsAlive ||
            !TryResolvePassive(defender, PassiveEffectType.BulwarkReprisal, out var passive, out var rank) ||
            defender.StatusEffects.GetEffectOfType(StatusEffectType.GuardStance) is not { SourceSkillId: GuardStanceSkillId })
        {
            return;
        }

        var state = GetState(defender.PlayerId);
        var tick = _context.CurrentTick;
        // BulwarkReadyTick starts at 0 for new state, so the first qualifying hit always triggers.
        if (tick < state.BulwarkReadyTick) return;

        var tuning = ResolvePassive(defender, passive, rank);
        // The cooldown is set before damage is queued; a 1.5-second cooldown gives 75 ticks and
        // zero gives 1.
        state.BulwarkReadyTick = tick +
            System.Math.Max(1, (int)System.MathF.Round(tuning.CooldownSeconds * 50f));
        state.TriggerFlashTick = tick;
        ApplyStatFreeAreaDamage(
            defender,
            new Vector2(defender.X, defender.Y),
            System.MathF.Max(0.5f, tuning.Radius),
            System.MathF.Max(1f, tuning.Power),
            DamageType.Physical,
            passive.Id,
            tuning.DamageOutputMultiplier);
    }

    private void ApplyStatFreeAreaDamage(
        PlayerState source,
        Vector2 center,
        float radius,
        float damage,
        DamageType damageType,
        int sourceSkillId,
        float outputMultiplier)
    {
        // Distances are compared squared, so a radius of 3 includes targets whose squared distance
        // is 9 or less.
        var radiusSquared = radius * radius;
        _context.ReadAgents(_agents);
        foreach (var agent in _agents)
        {
            if (!agent.IsAlive || agent.ArenaIndex != source.ArenaIndex ||
                !DiplomacyResolver.CanPlayerDamageAgent(_context, source, agent) ||
                Vector2.DistanceSquared(center, new Vector2(agent.X, agent.Z)) > radiusSquared)
            {
                continue;
            }

            // Damage is queued with the DamageSystem rather than applied here, so it resolves
            // later through the normal pipeline.
            QueuePassiveDamage(agent.EntityId);
        }

        _context.ReadPlayers(_players);
        foreach (var target in _players)
        {
            // The source player is never hit by their own passive area damage.
            if (!target.IsAlive || target.PlayerId == source.PlayerId ||
                target.ArenaIndex != source.ArenaIndex ||
                !DiplomacyResolver.CanPlayerDamage(
                    _context,
                    source,
                    target.PlayerId,
                    target.Team) ||
                Vector2.DistanceSquared(center, new Vector2(target.X, target.Y)) > radiusSquared)
            {
                continue;
            }

            QueuePassiveDamage(target.PlayerId);
        }

        void QueuePassiveDamage(int targetId)
        {
            // DamageScalingMode.None keeps the caster's stats out of the amount; only the
            // multiplier resolved for the passive is passed along.
            _damageSystem.QueueDamage(new DamageRequest(
                targetId,
                source.PlayerId,
                damage,
                damageType,
                DamageScalingMode.None,
                false,
                false,
                false,
                0L,
                0L,
                ImpactProfile: DamageImpactProfile.AreaOfEffect,
                SourceOutputMultiplier: outputMultiplier,
                SourceSkillId: sourceSkillId)
            {
                SourceKind = DamageSourceKind.Player
            });
        }
    }

    private ResolvedSkillCastTuning ResolvePassive(
        PlayerState player,
        SkillDefinition passive,
        int rank)
    {
        // Rank is raised to at least 1 before tuning is resolved.
        return ResolvedSkillCastTuning.Resolve(
            passive,
            System.Math.Max(1, rank),
            player.GodModeActive,
            player.Progression.ClassId);
    }

    private bool TryResolvePassive(
        PlayerState player,
        PassiveEffectType effect,
        out SkillDefinition passive,
        out int rank)
    {
        SkillDefinition? bestPassive = null;
        var bestRank = 0;

        // Keeps the highest rank, and on a tie the lowest skill id, so the choice does not depend
        // on slot order: a slotted skill at rank 2 beats an equipped one at rank 1.
        void Consider(SkillDefinition candidate, int candidateRank)
        {
            candidateRank = System.Math.Max(1, candidateRank);
            if (candidateRank > bestRank ||
                (candidateRank == bestRank && (bestPassive is null || candidate.Id < bestPassive.Id)))
            {
                bestPassive = candidate;
                bestRank = candidateRank;
            }
        }

        foreach (var id in player.SkillLoadout.PassiveSlots)
        {
            if (id <= 0 || !_data.TryGetSkill(id, out var candidate))
                continue;
            if (candidate.Kind == SkillKind.Passive && candidate.PassiveEffect == effect)
                Consider(candidate, ResolveLearnedRank(player, candidate.Id));
        }

        // Equipment-granted passives always count as rank 1.
        var equipment = player.EquipmentState.Slots;
        if (equipment is not null)
        {
            foreach (var item in equipment)
            {
                if (item.IsEmpty || !_context.ItemTemplates.TryGet(item.TemplateId, out var template))
                    continue;
                if (template.PassiveSkillId is { } id &&
                    _data.TryGetSkill(id, out var candidate) &&
                    candidate.Kind == SkillKind.Passive &&
                    candidate.PassiveEffect == effect)
                {
                    Consider(candidate, 1);
                }
            }
        }

        // When false is returned, passive holds null despite its type, and callers must test the
        // result first.
        passive = bestPassive!;
        rank = bestRank;
        return bestPassive is not null;
    }

    private static int ResolveLearnedRank(PlayerState player, int skillId)
    {
        // A skill with no learned state, or with a level below 1, counts as rank 1.
        return player.SkillLoadout.SkillStates.TryGetValue(skillId, out var state)
            ? System.Math.Max(1, state.Level)
            : 1;
    }

    private bool IsPassiveDamageSource(int skillId, PassiveEffectType effect)
    {
        return skillId > 0 && _data.TryGetSkill(skillId, out var skill) &&
               skill.Kind == SkillKind.Passive && skill.PassiveEffect == effect;
    }

    private PlayerPassiveState GetState(int playerId)
    {
        if (!_stateByPlayer.TryGetValue(playerId, out var state))
        {
            state = new PlayerPassiveState();
            _stateByPlayer[playerId] = state;
        }
        return state;
    }

    /// <summary>
    /// Ticks are enqueued in rising order, so expired casts are always at the front and popping
    /// stops at the first one still inside the window.
    /// </summary>
    private static void RemoveExpiredArcaneCasts(
        PlayerPassiveState state,
        int currentTick,
        int windowTicks)
    {
        while (state.ArcaneCastTicks.TryPeek(out var oldestTick) &&
               currentTick - oldestTick >= windowTicks)
        {
            state.ArcaneCastTicks.Dequeue();
        }
    }

    private sealed class PlayerPassiveState
    {
        public int BulwarkReadyTick;
        public int ShadowArmedUntilTick;
        public float ShadowPowerBonus;
        public int TriggerFlashTick;
        /// <summary>
        /// Capacity 3 matches the trigger count, since the queue is cleared as soon as it holds
        /// three casts.
        /// </summary>
        public Queue<int> ArcaneCastTicks { get; } = new(3);
    }

    private readonly record struct PendingEcho(
        int CasterId,
        int ArenaIndex,
        int SkillId,
        int ExecuteTick,
        float X,
        float Z,
        float Radius,
        float Damage,
        float OutputMultiplier);
}
