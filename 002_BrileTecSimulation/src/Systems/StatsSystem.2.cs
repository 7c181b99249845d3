/*
 * Builds a player's effective stats by adding class base stats, per-level class growth and
 * equipped item stats into one case-insensitive dictionary, then reads named keys out of it with
 * fallbacks. RecalculatePlayerStats writes the result back onto the player as combat stats, move
 * speed, acceleration and friction, rescaled health and resource pools, and attack phase tick
 * counts. ResolveLearningStat runs the same summation but returns a single stat. Item templates
 * come from the injected provider or the shared item database, and the tick rate is clamped to at
 * least 1 for attack-cycle timing.
 */
using System;
using System.Collections.Generic;
using CombatCore.Animation;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Items;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Components;
using BrileTec.Simulation.Progression;
using BrileTec.Simulation.Skills;

namespace BrileTec.Simulation.Systems;

public sealed class StatsSystem
{
    /// <summary>
    /// Shared empty result for level-1 growth or when no class definition is found, so the summing
    /// helpers never receive null.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, float> EmptyStats = new Dictionary<string, float>(0);

    private readonly GameDataCatalog _data;
    private readonly IItemTemplateProvider _itemDb;
    private readonly int _tickRate;

    public StatsSystem(GameDataCatalog data, IItemTemplateProvider? itemDb, int tickRate)
    {
        _data = data ?? throw new ArgumentNullException(nameof(data));
        _itemDb = itemDb ?? ItemTemplateDatabase.Shared;
        // Clamped so the attack cycle division never uses a zero or negative rate.
        _tickRate = Math.Max(1, tickRate);
    }

    public float ResolveLearningStat(PlayerState? player, SkillLearningStat learningStat)
    {
        // Returns 0 for no player, a blank class id or an unknown class, so the Warrior fallback
        // in GetClassBaseStats is never reached from this method.
        if (player is null || string.IsNullOrWhiteSpace(player.Progression.ClassId) || !_data.TryGetClass(player.Progression.ClassId, out var classDefinition))
            return 0f;

        Dictionary<string, float> totals = new(StringComparer.OrdinalIgnoreCase);
        AddStats(totals, GetClassBaseStats(player.Progression.ClassId));
        AddStats(totals, GetClassGrowthStats(player.Progression.ClassId, player.Progression.Level));
        AddEquipmentStats(totals, player.EquipmentState);

        // Maps the enum to the same keys RecalculatePlayerStats reads; any other value throws, and
        // a key with no contributions yields 0.
        string statKey = learningStat switch
        {
            SkillLearningStat.Attack => "Attack",
            SkillLearningStat.Defense => "Defense",
            SkillLearningStat.MagicPower => "MagicPower",
            _ => throw new ArgumentOutOfRangeException(nameof(learningStat)),
        };
        return GetStat(totals, statKey, 0f);
    }

    public void RecalculatePlayerStats(PlayerState? player, int currentTick)
    {
        if (player is null)
            return;

        Dictionary<string, float> totals = new(StringComparer.OrdinalIgnoreCase);
        AddStats(totals, GetClassBaseStats(player.Progression.ClassId));
        AddStats(totals, GetClassGrowthStats(player.Progression.ClassId, player.Progression.Level));
        AddEquipmentStats(totals, player.EquipmentState);

        // The aura bonus needs the aura flag, a positive skill id that resolves, and an
        // area-of-effect skill; it adds to any DamageAmp already summed from class and gear.
        if (player.AuraActive
            && player.ActiveAuraSkillId > 0
            && _data.TryGetSkill(player.ActiveAuraSkillId, out var auraSkill)
            && auraSkill.EffectType == SkillEffectType.AreaOfEffect)
        {
            ResolvedSkillCastTuning auraTuning = ResolvedSkillCastTuning.Resolve(
                auraSkill,
                player.SkillLoadout.GetSkillLevel(auraSkill.Id),
                player.GodModeActive,
                player.Progression.ClassId,
                false);
            // Power times output multiplier, e.g. power 0.1 with multiplier 1.5 adds 0.15
            // DamageAmp; unlike item values, this is not percent-normalized.
            AddStat(totals, "DamageAmp", auraTuning.Power * auraTuning.EffectOutputMultiplier);
        }

        // A missing AttackSpeed means 1, and the floor of 0.2 applies before god mode, so god mode
        // yields at least 0.5.
        float attackSpeed = MathF.Max(0.2f, GetStat(totals, "AttackSpeed", 1f));
        if (player.GodModeActive)
            attackSpeed *= 2.5f;

        // Keys with no contributions fall back to 0, except crit chance (0.05) and crit multiplier
        // (1.5).
        CombatStatsComponent combatStats = new()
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
            Thorns = GetStat(totals, "Thorns", 0f),
        };

        player.CombatStats = combatStats;

        float baseMoveSpeed = PlayerMovementTuning.ResolveBaseMoveSpeed();
        float moveSpeedBonus = GetStat(totals, "MoveSpeed", 0f);
        // The MoveSpeed stat is an additive bonus to the base speed, floored at 1 before
        // status-effect scaling.
        float rawMoveSpeed = MathF.Max(1f, baseMoveSpeed + moveSpeedBonus);

        float speedMult = player.StatusEffects.GetSpeedMultiplier();
        float customMoveSpeed = MathF.Max(0.1f, rawMoveSpeed * speedMult);

        if (player.GodModeActive)
            customMoveSpeed *= 3.0f;

        // Acceleration and friction scale by the same ratio as speed: base 5 and final 7.5 give a
        // scale of 1.5 for both; the denominator is floored at 0.1.
        float moveScale = customMoveSpeed / MathF.Max(0.1f, baseMoveSpeed);
        player.MoveSpeed = customMoveSpeed;
        player.Acceleration = PlayerMovementTuning.ResolveBaseAcceleration() * moveScale;
        player.Friction = PlayerMovementTuning.ResolveBaseFriction() * moveScale;

        // Health keeps its fraction of the maximum: 60 of 100 with a new max of 150 becomes 90; a
        // previous max of 0 means the player starts full.
        float maxHealth = MathF.Max(1f, GetStat(totals, "MaxHealth", 100f));
        float previousMaxHealth = player.Vitals.MaxHealth;
        float healthRatio = previousMaxHealth > 0f ? (player.Vitals.Health / previousMaxHealth) : 1f;
        player.Vitals = new VitalsComponent(maxHealth, Math.Clamp(healthRatio * maxHealth, 0f, maxHealth));

        ResourcePoolComponent resources = player.Resources;
        // A missing MaxMana or MaxEnergy key falls back to the current maximum, leaving that pool
        // size unchanged.
        float maxMana = MathF.Max(0f, GetStat(totals, "MaxMana", resources.MaxMana));
        float maxEnergy = MathF.Max(0f, GetStat(totals, "MaxEnergy", resources.MaxEnergy));

        float previousMaxMana = resources.MaxMana;
        float previousMaxEnergy = resources.MaxEnergy;
        resources.MaxMana = maxMana;
        resources.MaxEnergy = maxEnergy;
        // A pool with no previous maximum that is also empty is filled to its new maximum;
        // otherwise the current value is clamped into range.
        if (previousMaxMana <= 0f && resources.Mana <= 0f) resources.Mana = maxMana;
        else resources.Mana = Math.Clamp(resources.Mana, 0f, maxMana);

        if (previousMaxEnergy <= 0f && resources.Energy <= 0f) resources.Energy = maxEnergy;
        else resources.Energy = Math.Clamp(resources.Energy, 0f, maxEnergy);

        // Stamina is only clamped, never refilled, and is left alone when it or its maximum is
        // zero.
        if (resources.Stamina > 0f && resources.MaxStamina > 0f)
            resources.Stamina = Math.Clamp(resources.Stamina, 0f, resources.MaxStamina);

        player.Resources = resources;

        // Phase durations are rewritten only between attacks, so a swing already in windup or
        // strike keeps its timing.
        if (player.AttackPhase.CurrentPhase == AttackPhase.Idle || player.AttackPhase.CurrentPhase == AttackPhase.Recovery)
        {
            ResolvePlayerAttackCycleTicks(
                combatStats.AttackSpeed,
                PlayerMeleeLoadout.IsUnarmed(player, _itemDb),
                _tickRate,
                out int wT,
                out int sT,
                out int rT);
            AttackStateComponent aPhase = player.AttackPhase;
            aPhase.WindupTicks = wT;
            aPhase.StrikeTicks = sT;
            aPhase.RecoveryTicks = rT;
            player.AttackPhase = aPhase;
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
        // Cycle length is the tick rate divided by attack speed, rounded, with a minimum of 3: 20
        // ticks per second at speed 1.25 gives 16; the 0.2 speed floor caps it at five seconds of
        // ticks.
        int math = Math.Max(3, (int)MathF.Round(Math.Max(1, tickRate) / MathF.Max(0.2f, attackSpeed)));
        const float defaultRecoveryFraction = 0.35f;
        const float defaultWindupFraction = 0.15f;
        (float recoveryFraction, float windupFraction) = CombatTempoTuning.ApplyAttackWindupBias(defaultRecoveryFraction, defaultWindupFraction);
        int scaled = CombatTempoTuning.ScalePlayerAttackCycleTicks(math);
        // Unarmed attacks get a further scaling step on top of the general player scaling.
        if (isUnarmed)
            scaled = CombatTempoTuning.ScaleUnarmedAttackCycleTicks(scaled);

        AttackStateComponent.ComputePhaseTicks(scaled, recoveryFraction, windupFraction, out windupTicks, out strikeTicks, out recoveryTicks);
    }
    private IReadOnlyDictionary<string, float> GetClassBaseStats(string? classId)
    {
        if (_data.TryGetClass(classId, out var classDefinition))
            return classDefinition.BaseStats;

        // A null or unknown class id falls back to Warrior base stats, then to an empty set if
        // Warrior is also missing.
        return _data.TryGetClass("Warrior", out var warrior)
            ? warrior.BaseStats
            : EmptyStats;
    }

    private IReadOnlyDictionary<string, float> GetClassGrowthStats(string? classId, int level)
    {
        // Growth starts only above level 1.
        if (level <= 1)
            return EmptyStats;

        if (!_data.TryGetClass(classId, out var classDefinition)
            && !_data.TryGetClass("Warrior", out classDefinition))
        {
            return EmptyStats;
        }

        Dictionary<string, float> scaled = new(StringComparer.OrdinalIgnoreCase);
        // Growth is linear in levels past the first: 2 per level at level 5 adds 8.
        int levelOffset = Math.Max(0, level - 1);
        foreach (var pair in classDefinition.GrowthStats)
            scaled[pair.Key] = pair.Value * levelOffset;

        return scaled;
    }

    private void AddEquipmentStats(Dictionary<string, float> totals, EquipmentComponent equipment)
    {
        if (equipment.Slots is null)
            return;

        for (int i = 0; i < equipment.Slots.Length; i++)
        {
            ItemInstance instance = equipment.Slots[i];
            // Empty slots and templates the item provider does not know are skipped.
            if (instance.IsEmpty || !_itemDb.TryGet(instance.TemplateId, out ItemTemplate? template))
                continue;

            foreach (var pair in template.Stats)
            {
                float statValue = NormalizeStatValue(pair.Key, pair.Value);
                AddStat(totals, pair.Key, statValue);
            }
        }
    }

    private static void AddStats(Dictionary<string, float> totals, IReadOnlyDictionary<string, float> stats)
    {
        foreach (var pair in stats)
            AddStat(totals, pair.Key, pair.Value);
    }

    private static void AddStat(Dictionary<string, float> totals, string key, float value)
    {
        // Blank keys are ignored so they never create entries.
        if (string.IsNullOrWhiteSpace(key))
            return;

        // An absent key leaves existing at 0, so the first add simply stores the value.
        totals.TryGetValue(key, out float existing);
        totals[key] = existing + value;
    }

    private static float GetStat(Dictionary<string, float> totals, string key, float fallback)
    {
        return totals.TryGetValue(key, out float value) ? value : fallback;
    }

    private static float NormalizeStatValue(string key, float value)
    {
        if (string.Equals(key, "CritChance", StringComparison.OrdinalIgnoreCase)
            || string.Equals(key, "CritMultiplier", StringComparison.OrdinalIgnoreCase)
            || string.Equals(key, "DamageAmp", StringComparison.OrdinalIgnoreCase)
            || string.Equals(key, "DamageReduction", StringComparison.OrdinalIgnoreCase)
            || string.Equals(key, "LifeSteal", StringComparison.OrdinalIgnoreCase)
            || string.Equals(key, "ArmorPen", StringComparison.OrdinalIgnoreCase)
            || string.Equals(key, "SpellPen", StringComparison.OrdinalIgnoreCase)
            || string.Equals(key, "Thorns", StringComparison.OrdinalIgnoreCase))
        {
            // Equipment values above 1 in magnitude for these percent-like keys are read as whole
            // percents: CritChance 5 becomes 0.05, while 0.05 stays as is. Class and aura values
            // never pass through this method.
            if (MathF.Abs(value) > 1f)
                return value / 100f;
        }

        return value;
    }
}
