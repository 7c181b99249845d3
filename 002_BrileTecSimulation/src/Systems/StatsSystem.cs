/*
 * Builds a player's stats by adding class base stats, class growth scaled by levels gained, and
 * equipment stats into one case-insensitive total, then reads named keys from it with defaults.
 * ResolvePlayerStats only computes and returns a ResolvedPlayerStats value. RecalculatePlayerStats
 * then writes that value onto the player, rescaling health by its old ratio and clamping
 * resources. ResolveLearningStat repeats the same sum without aura or god-mode changes.
 * ResolveStatusTierBonus scans equipment on its own for tier keys. Attack cycle lengths come from
 * attack speed and the tick rate fixed at construction.
 */
using CombatCore.Animation;
using System.Collections.Generic;
using System;
using BrileTec.Shared.Items;
using BrileTec.Shared.UI;
using BrileTec.Shared.GameData;
using BrileTec.Simulation.Components;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Skills;

namespace BrileTec.Simulation.Systems;

public sealed class StatsSystem
{
    /// <summary>
    /// Shared read-only result for missing class data or for no growth at level 1, so callers only
    /// read it and never add to it.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, float> EmptyStats = new Dictionary<string, float>(0);

    private readonly GameDataCatalog _data;
    private readonly IItemTemplateProvider _itemDb;
    private readonly int _tickRate;

    public StatsSystem(GameDataCatalog data, IItemTemplateProvider itemDb, int tickRate)
    {
        _data = data ?? throw new ArgumentNullException(nameof(data));
        // A null provider falls back to the shared item database rather than throwing.
        _itemDb = itemDb ?? ItemTemplateDatabase.Shared;
        // Floored at 1, so a zero or negative rate still gives a positive base for the attack
        // cycle division.
        _tickRate = System.Math.Max(1, tickRate);
    }

    public float ResolveLearningStat(PlayerState player, SkillLearningStat learningStat)
    {
        // Unlike ResolvePlayerStats, a blank or unknown class gives 0 here instead of falling back
        // to Warrior stats.
        if (player is null
            || string.IsNullOrWhiteSpace(player.Progression.ClassId)
            || !_data.TryGetClass(player.Progression.ClassId, out var classDefinition))
        {
            return 0f;
        }

        var totals = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        AddStats(totals, GetClassBaseStats(player.Progression.ClassId));
        AddStats(totals, GetClassGrowthStats(player.Progression.ClassId, player.Progression.Level));
        AddEquipmentStats(totals, player);

        // The totals are built before this mapping, so an unmapped enum value throws only after
        // that work is done.
        var statKey = learningStat switch
        {
            SkillLearningStat.Attack => "Attack",
            SkillLearningStat.Defense => "Defense",
            SkillLearningStat.MagicPower => "MagicPower",
            _ => throw new ArgumentOutOfRangeException(nameof(learningStat))
        };

        return GetStat(totals, statKey, 0f);
    }

    /// <summary>
    /// 장착 장비가 부여한 상태 강화 티어 보너스를 합산한다(최대 2). 슬롯이 없으면 0.
    /// </summary>
    public int ResolveStatusTierBonus(PlayerState player, StatusFamily family)
    {
        // Only Poison and Burn map to a key; any other family gets null and a bonus of 0.
        var statKey = family switch
        {
            StatusFamily.Poison => "PoisonTier",
            StatusFamily.Burn => "BurnTier",
            _ => (string?)null
        };

        if (statKey is null || player.EquipmentState.Slots is null)
        {
            return 0;
        }

        var bonus = 0;
        foreach (var slot in player.EquipmentState.Slots)
        {
            if (slot.IsEmpty || !_itemDb.TryGet(slot.TemplateId, out var template))
            {
                continue;
            }

            foreach (var entry in template.Stats)
            {
                if (!string.Equals(entry.Key, statKey, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Each entry is clamped to 0..2 and the running total is capped at 2. For example,
                // entries of 1 and 3 give 1, then min(2, 1 + 2) = 2. Unlike AddEquipmentStats,
                // this skips the limb-injury check and normalization.
                bonus = System.Math.Min(2, bonus + System.Math.Clamp(entry.Value, 0, 2));
            }
        }

        return bonus;
    }

    public void RecalculatePlayerStats(PlayerState player, int currentTick)
    {
        if (player is null)
        {
            return;
        }

        // Resolution reads the player without changing it, and all writes happen in
        // ApplyResolvedStats.
        var resolved = ResolvePlayerStats(player);
        ApplyResolvedStats(player, resolved);
    }

    public ResolvedPlayerStats ResolvePlayerStats(PlayerState player)
    {
        ArgumentNullException.ThrowIfNull(player);

        // The comparer is case-insensitive, so "attack" from one source and "Attack" from another
        // add into the same total.
        var totals = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        AddStats(totals, GetClassBaseStats(player.Progression.ClassId));
        AddStats(totals, GetClassGrowthStats(player.Progression.ClassId, player.Progression.Level));
        AddEquipmentStats(totals, player);

        // An aura adds Power × EffectOutputMultiplier to DamageAmp only when the active id
        // resolves to an Aura-type skill. Its tuning is resolved with staff cooldown off and no
        // status tier bonus.
        if (player.AuraActive && player.ActiveAuraSkillId > 0
            && _data.TryGetSkill(player.ActiveAuraSkillId, out var activeAuraSkill)
            && activeAuraSkill.EffectType == SkillEffectType.Aura)
        {
            var auraTuning = ResolvedSkillCastTuning.Resolve(
                activeAuraSkill,
                DeviceChargePolicy.EffectiveRank(player, player.SkillLoadout.GetSkillLevel(activeAuraSkill.Id)),
                player.GodModeActive,
                player.Progression.ClassId,
                staffCooldownActive: false,
                statusTierBonus: 0);
            AddStat(totals, "DamageAmp", auraTuning.Power * auraTuning.EffectOutputMultiplier);
        }

        // The floor of 0.2 applies before god mode. A missing key gives 1, or 2.5 under god mode.
        var attackSpeed = MathF.Max(0.2f, GetStat(totals, "AttackSpeed", 1f));
        if (player.GodModeActive)
        {
            attackSpeed *= 2.5f;
        }

        // Missing keys default to 0, except crit chance at 0.05 and crit multiplier at 1.5.
        var combatStats = new CombatStatsComponent
        {
            Attack = GetStat(totals, "Attack", 0f),
            Defense = GetStat(totals, "Defense", 0f),
            MagicPower = GetStat(totals, "MagicPower", 0f),
            MagicResistance = GetStat(totals, "MagicResistance", 0f),
            FireResistance = GetStat(totals, "FireResist", 0f),
            IceResistance = GetStat(totals, "IceResist", 0f),
            LightningResistance = GetStat(totals, "LightningResist", 0f),
            PoisonResistance = GetStat(totals, "PoisonResist", 0f),
            HolyResistance = GetStat(totals, "HolyResist", 0f),
            ShadowResistance = GetStat(totals, "ShadowResist", 0f),
            CriticalChance = GetStat(totals, "CritChance", 0.05f),
            CriticalMultiplier = GetStat(totals, "CritMultiplier", 1.5f),
            AttackSpeed = attackSpeed,
            LifeStealPercent = GetStat(totals, "LifeSteal", 0f),
            ArmorPenetration = GetStat(totals, "ArmorPen", 0f),
            SpellPenetration = GetStat(totals, "SpellPen", 0f),
            DamageAmplification = GetStat(totals, "DamageAmp", 0f),
            DamageReduction = GetStat(totals, "DamageReduction", 0f),
            Thorns = GetStat(totals, "Thorns", 0f)
        };

        var baseMoveSpeed = PlayerMovementTuning.ResolveBaseMoveSpeed();
        var moveSpeedDelta = GetStat(totals, "MoveSpeed", 0f);
        // Base speed plus the equipment or class delta, never below 1. God mode triples it, so its
        // 0.1 floor is already met.
        var moveSpeed = MathF.Max(1f, baseMoveSpeed + moveSpeedDelta);
        if (player.GodModeActive)
        {
            moveSpeed = MathF.Max(0.1f, moveSpeed * 3f);
        }
        // Acceleration and friction scale with the same ratio, so a faster player speeds up and
        // stops in proportion. For example, base 5 and delta 1 give 6, a ratio of 1.2.
        var moveSpeedRatio = moveSpeed / MathF.Max(0.1f, baseMoveSpeed);
        var acceleration = PlayerMovementTuning.ResolveBaseAcceleration() * moveSpeedRatio;
        var friction = PlayerMovementTuning.ResolveBaseFriction() * moveSpeedRatio;

        // Health defaults to 100 with a floor of 1. Mana and energy default to the player's
        // current maxima, so without a stat key they stay unchanged.
        var maxHealth = MathF.Max(1f, GetStat(totals, "MaxHealth", 100f));
        var maxMana = MathF.Max(0f, GetStat(totals, "MaxMana", player.Resources.MaxMana));
        var maxEnergy = MathF.Max(0f, GetStat(totals, "MaxEnergy", player.Resources.MaxEnergy));
        // Uses the speed after the floor and god-mode boost, and the unarmed check decides whether
        // extra cycle scaling applies.
        ResolvePlayerAttackCycleTicks(
            combatStats.AttackSpeed,
            PlayerMeleeLoadout.IsUnarmed(player, _itemDb),
            _tickRate,
            out var windupTicks,
            out var strikeTicks,
            out var recoveryTicks);

        return new ResolvedPlayerStats(
            combatStats,
            moveSpeed,
            acceleration,
            friction,
            maxHealth,
            maxMana,
            maxEnergy,
            windupTicks,
            strikeTicks,
            recoveryTicks);
    }

    private static void ApplyResolvedStats(PlayerState player, in ResolvedPlayerStats resolved)
    {
        player.CombatStats = resolved.CombatStats;
        player.MoveSpeed = resolved.MoveSpeed;
        player.Acceleration = resolved.Acceleration;
        player.Friction = resolved.Friction;

        var previousHealth = player.Vitals.Health;
        var resolvedMaxHealth = resolved.MaxHealth;
        // Keeps the health fraction across a max change. For example, 50/100 with a new max of 120
        // becomes 60. A previous max of 0 counts as full health.
        var previousHealthRatio = player.Vitals.MaxHealth > 0f
            ? player.Vitals.Health / player.Vitals.MaxHealth
            : 1f;
        player.Vitals = new VitalsComponent(
            resolvedMaxHealth,
            System.Math.Clamp(previousHealthRatio * resolvedMaxHealth, 0f, resolvedMaxHealth));

        // Limb injuries may lower health further after the ratio rescale.
        BrileTec.Simulation.Combat.LimbInjuryRuntime.ClampHealth(player);
        // When the equipment mask differs from the missing-limb mask, health that the rescale
        // raised is put back to its previous value.
        if (player.Injuries.AppliedEquipmentMask != player.Injuries.MissingMask && player.Vitals.Health > previousHealth)
        {
            player.Vitals = new VitalsComponent(resolvedMaxHealth, previousHealth);
        }

        var previousMana = player.Resources.Mana;
        var previousEnergy = player.Resources.Energy;
        // Resources are read into a local, changed here, and assigned back to the player below.
        var resources = player.Resources;
        var resolvedMaxMana = resolved.MaxMana;
        var resolvedMaxEnergy = resolved.MaxEnergy;
        var previousMaxMana = resources.MaxMana;
        var previousMaxEnergy = resources.MaxEnergy;
        resources.MaxMana = resolvedMaxMana;
        resources.MaxEnergy = resolvedMaxEnergy;

        // A pool that had no maximum and was empty is filled to the new maximum, as on a first
        // calculation. Otherwise the current amount is only clamped.
        if (previousMaxMana <= 0f && previousMana <= 0f)
        {
            resources.Mana = resolvedMaxMana;
        }
        else
        {
            resources.Mana = System.Math.Clamp(resources.Mana, 0f, resolvedMaxMana);
        }

        if (previousMaxEnergy <= 0f && previousEnergy <= 0f)
        {
            resources.Energy = resolvedMaxEnergy;
        }
        else
        {
            resources.Energy = System.Math.Clamp(resources.Energy, 0f, resolvedMaxEnergy);
        }

        // Stamina is not recalculated here. It is only clamped when both the value and its maximum
        // are positive.
        if (resources.Stamina > 0f && resources.MaxStamina > 0f)
        {
            resources.Stamina = System.Math.Clamp(resources.Stamina, 0f, resources.MaxStamina);
        }

        player.Resources = resources;

        // 공격 단계 틱은 대기·후딜 중에만 갱신해 진행 중인 사이클의 전이 시점을 바꾸지 않는다.
        if (player.AttackPhase.CurrentPhase == AttackPhase.Steady
            || player.AttackPhase.CurrentPhase == AttackPhase.Recovery)
        {
            // Changes a local copy of the attack state, then assigns it back to the player.
            var attack = player.AttackPhase;
            attack.WindupTicks = resolved.WindupTicks;
            attack.StrikeTicks = resolved.StrikeTicks;
            attack.RecoveryTicks = resolved.RecoveryTicks;
            player.AttackPhase = attack;
        }
    }

    public static void ResolvePlayerAttackCycleTicks(
        float attackSpeed,
        bool isUnarmed,
        int tickRate,
        out int windupTicks,
        out int strikeTicks,
        out int recoveryTicks)
    {
        // The cycle is round(tickRate / attackSpeed), with at least 3 ticks. For example, a rate
        // of 20 at speed 1 gives 20, and at speed 2.5 gives 8.
        var cycleTicks = System.Math.Max(3, (int)MathF.Round(System.Math.Max(1, tickRate) / MathF.Max(0.2f, attackSpeed)));
        // Windup starts at a weight of 0.35 and strike at 0.15 before the bias is applied;
        // ComputePhaseTicks splits the cycle using these weights.
        var (windupWeight, strikeWeight) = CombatTempoTuning.ApplyAttackWindupBias(0.35f, 0.15f);
        var playerCycleTicks = CombatTempoTuning.ScalePlayerAttackCycleTicks(cycleTicks);
        // 맨손은 별도 사이클 배율을 적용한다.
        if (isUnarmed)
        {
            playerCycleTicks = CombatTempoTuning.ScaleUnarmedAttackCycleTicks(playerCycleTicks);
        }
        AttackStateComponent.ComputePhaseTicks(
            playerCycleTicks,
            windupWeight,
            strikeWeight,
            out windupTicks,
            out strikeTicks,
            out recoveryTicks);

        // 타격 구간은 전체 사이클의 1/10(최소 1틱)로 제한하고 남는 틱은 후딜로 넘긴다.
        var maxStrikeTicks = System.Math.Max(1, (windupTicks + strikeTicks + recoveryTicks) / 10);
        // For example, a 20-tick total allows 2 strike ticks. A strike of 3 moves 1 tick to
        // recovery, and the cycle length stays the same.
        var excessStrikeTicks = System.Math.Max(0, strikeTicks - maxStrikeTicks);
        strikeTicks = strikeTicks - excessStrikeTicks;
        recoveryTicks += excessStrikeTicks;
    }

    private IReadOnlyDictionary<string, float> GetClassBaseStats(string classId)
    {
        // An unknown class falls back to Warrior, and then to no stats if Warrior is missing too.
        if (_data.TryGetClass(classId, out var classDefinition))
        {
            return classDefinition.BaseStats;
        }

        if (_data.TryGetClass("Warrior", out var warriorDefinition))
        {
            return warriorDefinition.BaseStats;
        }

        return EmptyStats;
    }

    private IReadOnlyDictionary<string, float> GetClassGrowthStats(string classId, int level)
    {
        // Level 1 or below gains no growth.
        if (level <= 1)
        {
            return EmptyStats;
        }

        if (!_data.TryGetClass(classId, out var classDefinition)
            && !_data.TryGetClass("Warrior", out classDefinition))
        {
            return EmptyStats;
        }

        var scaled = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        var levelsGained = System.Math.Max(0, level - 1);
        foreach (var pair in classDefinition.GrowthStats)
        {
            // Growth per level times levels gained. For example, growth 2 at level 5 gives 8.
            scaled[pair.Key] = pair.Value * levelsGained;
        }

        return scaled;
    }

    private void AddEquipmentStats(Dictionary<string, float> totals, PlayerState player)
    {
        var equipment = player.EquipmentState;
        if (equipment.Slots is null)
        {
            return;
        }

        for (var slotIndex = 0; slotIndex < equipment.Slots.Length; slotIndex++)
        {
            var itemInstance = equipment.Slots[slotIndex];
            if (itemInstance.IsEmpty || !_itemDb.TryGet(itemInstance.TemplateId, out var itemTemplate))
            {
                continue;
            }

            // Relies on the slot array order matching the EquipmentSlot values.
            var slot = (EquipmentSlot)slotIndex;
            // Items that a limb injury makes unusable add no stats.
            if (!LimbInjuryRuntime.CanUseItem(player, itemTemplate, slot))
            {
                continue;
            }

            foreach (var statPair in itemTemplate.Stats)
            {
                // Item stat values are normalized per key before summing, while class stats are
                // added as stored.
                var value = NormalizeStatValue(statPair.Key, statPair.Value);
                AddStat(totals, statPair.Key, value);
            }
        }
    }

    private static void AddStats(Dictionary<string, float> totals, IReadOnlyDictionary<string, float> stats)
    {
        foreach (var pair in stats)
        {
            AddStat(totals, pair.Key, pair.Value);
        }
    }

    private static void AddStat(Dictionary<string, float> totals, string key, float value)
    {
        // Entries with blank keys are dropped.
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        // A missing key leaves current at 0, so the first add just stores the value.
        totals.TryGetValue(key, out var current);
        totals[key] = current + value;
    }

    private static float GetStat(Dictionary<string, float> totals, string key, float fallback)
    {
        return totals.TryGetValue(key, out var value) ? value : fallback;
    }

    private static float NormalizeStatValue(string key, float value)
    {
        return ItemStatRules.Normalize(key, value);
    }
}
