/*
 * A plain mutable bag of gameplay tuning numbers and switches, one settable property each, all
 * with defaults except two. It has no methods or validation, so ranges, the order between paired
 * values and any unit conversion are left to the code that reads it.
 */
using System.Text.Json.Serialization;

namespace BrileTec.Shared.GameData;

public sealed class GameplayTuningDefinition
{
    /// <summary>
    /// The default is not null, so an instance created without an id still carries a usable key.
    /// </summary>
    public string Id { get; set; } = "default";

    // wave composition
    public float[] WaveCountTiers { get; set; } = [1.0f, 1.4f, 1.85f, 2.25f, 2.65f, 3.05f, 3.45f, 3.85f];
    /// <summary>
    /// Both tier arrays default to eight entries that start at 1.0 and rise; nothing here ties
    /// their lengths together.
    /// </summary>
    public float[] WaveHealthTiers { get; set; } = [1.0f, 1.2f, 1.45f, 1.65f, 1.85f, 2.05f, 2.25f, 2.45f];

    // AI field defaults (cohort, creature ledger, roamers, free-roamer roster)
    public bool CreatureMaterialAutoCredit { get; set; }
    /// <summary>
    /// These two have no initializer, so they start as false and 0 unless a source sets them.
    /// </summary>
    public float FreeRoamerMidBandAggressionChance { get; set; }

    // player locomotion
    public float PlayerBaseMoveSpeed { get; set; } = 7.477875f;
    /// <summary>
    /// Run and crouch speeds are stored as multipliers next to the base speed, not as absolute
    /// speeds.
    /// </summary>
    public float PlayerRunSpeedMultiplier { get; set; } = 1.4144f;
    public float PlayerCrouchSpeedMultiplier { get; set; } = 0.5f;
    public float PlayerCrouchDamageBonus { get; set; } = 0.10f;
    public float PlayerAirborneMeleeMaxHitHeight { get; set; } = 1.6f;
    /// <summary>
    /// Names ending in Ticks are ints, while those ending in Seconds or Minutes are floats or ints
    /// in other units; this class converts none of them.
    /// </summary>
    public int PlayerJumpAirTimeTicks { get; set; } = 42;
    public float PlayerJumpApexHeight { get; set; } = 2.9f;

    // plunge
    public int PlayerJumpPlungeDropTicks { get; set; } = 16;
    public float PlayerJumpPlungeDropLinearShare { get; set; } = 0.58f;
    public int PlayerJumpPlungeApexHoldTicks { get; set; } = 5;
    public int PlayerJumpPlungeStrikeTicks { get; set; } = 4;
    /// <summary>
    /// With the defaults, the four plunge tick counts total 16 + 5 + 4 + 26 = 51 ticks.
    /// </summary>
    public int PlayerJumpPlungeRecoveryTicks { get; set; } = 26;
    public float PlayerJumpPlungeAirControlFactor { get; set; } = 0.85f;
    public float PlayerJumpPlungeSpeedHeightPenalty { get; set; } = 0.10f;
    /// <summary>
    /// The three speed penalties default to 0.10, 0.20 and 0.30, each a fraction below 1.
    /// </summary>
    public float PlayerJumpPlungeSpeedDropTicksPenalty { get; set; } = 0.20f;
    public float PlayerJumpPlungeSpeedTotalDurationPenalty { get; set; } = 0.30f;
    public float PlayerJumpPlungeSpeedRefExcess { get; set; } = 1.0f;
    public float PlayerJumpPlungeSteerArriveRadius { get; set; } = 1.25f;
    public float PlayerJumpPlungeSteerDeadband { get; set; } = 0.15f;

    // dive
    public int PlayerJumpDiveAscentTicks { get; set; } = 7;
    public int PlayerJumpDiveApexHoldTicks { get; set; } = 2;
    /// <summary>
    /// With the defaults, the three dive tick counts total 7 + 2 + 10 = 19 ticks, well under the 42
    /// of PlayerJumpAirTimeTicks.
    /// </summary>
    public int PlayerJumpDiveDropTicks { get; set; } = 10;
    public float PlayerJumpDiveHeight { get; set; } = 2.2f;
    public float PlayerJumpDiveAirControlMultiplier { get; set; } = 2.1f;

    public float DashImpulseSpeed { get; set; } = 18f;
    public float StaffSkillCooldownSpeedMultiplier { get; set; } = 3f;

    // combat balance
    public float ArmorHalfReductionConstant { get; set; } = 100f;
    public float PlungeSpeedDamageBonusMax { get; set; } = 0.5f;
    public float AiMeleeKnockbackContactSlack { get; set; } = 0.04f;

    // enemy trigger / provocation
    public int ProvocationWindowTicks { get; set; } = 400;

    // scheduled waves (per-wave counts; fallback base+per-wave)
    public int Wave1EnemyCount { get; set; } = 9;
    /// <summary>
    /// The ten explicit counts cover waves 1 to 10 and do not rise steadily; wave 4 drops to 11
    /// after wave 3's 15.
    /// </summary>
    public int Wave2EnemyCount { get; set; } = 12;
    public int Wave3EnemyCount { get; set; } = 15;
    public int Wave4EnemyCount { get; set; } = 11;
    public int Wave5EnemyCount { get; set; } = 16;
    public int Wave6EnemyCount { get; set; } = 14;
    public int Wave7EnemyCount { get; set; } = 17;
    public int Wave8EnemyCount { get; set; } = 11;
    public int Wave9EnemyCount { get; set; } = 22;
    public int Wave10EnemyCount { get; set; } = 12;
    /// <summary>
    /// The fallback pair are floats while the explicit counts are ints, so any count built from
    /// them starts as a float.
    /// </summary>
    public float EnemyCountFallbackBase { get; set; } = 8f;
    public float EnemyCountFallbackPerWave { get; set; } = 2f;

    /// <summary>
    /// The Boss and Overlord sets match field for field; their health, damage and range defaults
    /// exceed 1, and their speed and cooldown defaults are below 1.
    /// </summary>
    public float BossHealthMultiplier { get; set; } = 4f;
    public float BossDamageMultiplier { get; set; } = 2.2f;
    public float BossSpeedMultiplier { get; set; } = 0.92f;
    public float BossAttackRangeMultiplier { get; set; } = 1.22f;
    public float BossCooldownMultiplier { get; set; } = 0.84f;

    public float OverlordHealthMultiplier { get; set; } = 3.5f;
    public float OverlordDamageMultiplier { get; set; } = 2.35f;
    public float OverlordSpeedMultiplier { get; set; } = 0.85f;
    public float OverlordAttackRangeMultiplier { get; set; } = 1.25f;
    public float OverlordCooldownMultiplier { get; set; } = 0.9f;

    // wave-clear gold
    public int WaveGoldBase { get; set; } = 40;
    public int WaveGoldPerWave { get; set; } = 25;
    public float WaveGoldParBaseSeconds { get; set; } = 25f;
    public float WaveGoldParPerWaveSeconds { get; set; } = 8f;
    public float WaveGoldMaxSpeedBonus { get; set; } = 1.5f;
    public float WaveGoldDeathPenalty { get; set; } = 0.12f;
    public float WaveGoldMinPerformance { get; set; } = 0.5f;

    // roamers + pacing
    public float RoamerMinSpawnRadius { get; set; } = 40;
    /// <summary>
    /// Both radii are floats set from int literals. The minimum of 40 sits below the maximum of 100
    /// by default, and nothing here keeps that order if a source swaps them.
    /// </summary>
    public float RoamerMaxSpawnRadius { get; set; } = 100;
    public int RoamerSpawnPositionAttempts { get; set; } = 8;
    public int FleetInitialSpawnDelayTicks { get; set; } = 500;
    public int FleetSpawnStaggerTicks { get; set; } = 750;
    public float BossBodyScale { get; set; } = 1.3f;
    public float OverlordBodyScale { get; set; } = 1.34f;
    public int IdleCleanupSeconds { get; set; } = 600;
    public float IdleCleanupPlayerProximityMeters { get; set; } = 40f;
    public float OrdinaryHumanoidGoldCarrierRate { get; set; } = 0.22f;
    public float OrdinaryLootContainerRate { get; set; } = 0.50f;
    public int NpcShopRestockTicks { get; set; } = 15000;
    public int ClassChangeCost { get; set; } = 250;

    // gates
    public bool ProgressionGatesEnabled { get; set; } = true;
    public float GateOpenDurationSeconds { get; set; } = 720f;
    public float GateWarningRadius { get; set; } = 14f;
    public float GateRespawnMinPlayerDistance { get; set; } = 30f;
    public float GateEngageRadius { get; set; } = 16f;
    public float GateCaptainRegenPercentPerSecond { get; set; } = 0.8f;
    public float GateCrownWardenRegenPercentPerSecond { get; set; } = 1f;
    public float GateRecoveryHealPercentPerSecond { get; set; } = 20f;
    /// <summary>
    /// Group health factors exist only for 2, 3 and 4 players; no field covers one player or more
    /// than four.
    /// </summary>
    public float GateGroupHp2p { get; set; } = 1.4f;
    public float GateGroupHp3p { get; set; } = 1.85f;
    public float GateGroupHp4p { get; set; } = 2.25f;

    // free roamers + market + settlements
    public bool FreeRoamersEnabled { get; set; } = true;
    public int FreeRoamerGraceSeconds { get; set; } = 90;
    public int FreeRoamerStaggerSeconds { get; set; } = 25;
    public int FreeRoamerRespawnSeconds { get; set; } = 240;
    public float FreeRoamerMigrationMinutes { get; set; } = 4f;
    /// <summary>
    /// This is separate from FreeRoamerMidBandAggressionChance, which has no initializer and so
    /// defaults to 0.
    /// </summary>
    public float FreeRoamerAggressionChance { get; set; } = 0.05f;
    public float FreeRoamerProvokeRadius { get; set; } = 5f;
    public int FreeRoamerProvokeSeconds { get; set; } = 20;
    public int FreeRoamerMoodMinSeconds { get; set; } = 10;
    /// <summary>
    /// The mood bounds default to 10 and 30 seconds; nothing here enforces that the minimum stays
    /// below the maximum.
    /// </summary>
    public int FreeRoamerMoodMaxSeconds { get; set; } = 30;
    public float FreeRoamerCuriousStandoff { get; set; } = 12f;
    public float FreeRoamerPlayerKeepDistance { get; set; } = 10f;
    public int MarketListingFeeGold { get; set; } = 5;
    public int MarketSalesTaxBps { get; set; } = 500;
    /// <summary>
    /// 3,600,000 is far above the other tick defaults but well inside int range.
    /// </summary>
    public int MarketListingDurationTicks { get; set; } = 3600000;
    public int MarketMaxActiveListingsPerSeller { get; set; } = 10;
    /// <summary>
    /// The per-seller cap of 10 is below the global cap of 200; the two are not checked against
    /// each other.
    /// </summary>
    public int MarketMaxActiveListingsGlobal { get; set; } = 200;
    public int SettlementUpkeepPeriodTicks { get; set; } = 180000;
    public int SettlementUpkeepBaseCostGold { get; set; } = 60;
    public int SettlementUpkeepCostPerStructureGold { get; set; } = 3;
    public int SettlementFoundingCostGold { get; set; } = 250;
    public int AggressionMemoryTicks { get; set; } = 45000;
    public int SettlementDefenseBountyGold { get; set; } = 25;
    /// <summary>
    /// This is a fraction, 0.25 by default, unlike the gold amounts above it, which are whole ints.
    /// </summary>
    public float SettlementStructureSalvageFraction { get; set; } = 0.25f;
}
