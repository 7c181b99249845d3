/*
 * Pushes a data catalog's gameplay tuning into process-wide static settings and system tuning
 * hooks. Those settings feed movement, jumping, skills, damage, knockback, diplomacy, waves,
 * spawning, economy and settlements. The catalog overload applies the tuning definition first,
 * then the arena themes and settlement plot areas from the same catalog. The values live in static
 * state, so each call overwrites the last one for the whole process, and a null input leaves
 * earlier values in place.
 */
using BrileTec.Shared.GameData;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Diplomacy;
using BrileTec.Simulation.Skills;
using BrileTec.Simulation.Spawning;
using BrileTec.Simulation.Systems;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.GameData;

/// <summary>
/// Copies gameplay tuning data into static simulation types (movement, combat, waves, etc.).
/// </summary>
public static class GameplayTuningApplier
{
    public static void Apply(GameDataCatalog? catalog)
    {
        // A null catalog is a no-op and resets nothing, so whatever tuning was applied before
        // stays in effect.
        if (catalog == null)
            return;

        // If the catalog has no tuning definition, this call returns at once, but the arena themes
        // and settlement areas below are still applied.
        Apply(catalog.GameplayTuning);
        // Arena themes and settlement plot areas are applied from the same catalog.
        ArenaThemeCatalog.Apply(catalog);
        Settlement.SettlementAreaCatalog.Apply(catalog);
    }

    public static void Apply(GameplayTuningDefinition? t)
    {
        // A null definition is a no-op, so callers can't use null to restore defaults.
        if (t == null)
            return;

        // Fields are copied one to one with no range checks, so any clamping has to happen inside
        // the target setters or later where the values are read.
        PlayerMovementTuning.BaseMoveSpeed = t.PlayerBaseMoveSpeed;
        PlayerRunTuning.RunSpeedMultiplier = t.PlayerRunSpeedMultiplier;
        PlayerCrouchTuning.SpeedMultiplier = t.PlayerCrouchSpeedMultiplier;
        PlayerCrouchTuning.DamageBonus = t.PlayerCrouchDamageBonus;
        PlayerJumpTuning.AirborneMeleeMaxHitHeight = t.PlayerAirborneMeleeMaxHitHeight;
        PlayerJumpTuning.AirTimeTicks = t.PlayerJumpAirTimeTicks;
        PlayerJumpTuning.ApexHeight = t.PlayerJumpApexHeight;
        PlayerJumpTuning.PlungeDropTicks = t.PlayerJumpPlungeDropTicks;
        PlayerJumpTuning.PlungeDropLinearShare = t.PlayerJumpPlungeDropLinearShare;
        PlayerJumpTuning.PlungeApexHoldTicks = t.PlayerJumpPlungeApexHoldTicks;
        PlayerJumpTuning.PlungeStrikeTicks = t.PlayerJumpPlungeStrikeTicks;
        PlayerJumpTuning.PlungeRecoveryTicks = t.PlayerJumpPlungeRecoveryTicks;
        PlayerJumpTuning.PlungeAirControlFactor = t.PlayerJumpPlungeAirControlFactor;
        PlayerJumpTuning.PlungeSpeedHeightPenalty = t.PlayerJumpPlungeSpeedHeightPenalty;
        PlayerJumpTuning.PlungeSpeedDropTicksPenalty = t.PlayerJumpPlungeSpeedDropTicksPenalty;
        PlayerJumpTuning.PlungeSpeedTotalDurationPenalty = t.PlayerJumpPlungeSpeedTotalDurationPenalty;
        PlayerJumpTuning.PlungeSpeedRefExcess = t.PlayerJumpPlungeSpeedRefExcess;
        PlayerJumpTuning.PlungeSteerArriveRadius = t.PlayerJumpPlungeSteerArriveRadius;
        PlayerJumpTuning.PlungeSteerDeadband = t.PlayerJumpPlungeSteerDeadband;
        PlayerJumpTuning.DiveAscentTicks = t.PlayerJumpDiveAscentTicks;
        PlayerJumpTuning.DiveApexHoldTicks = t.PlayerJumpDiveApexHoldTicks;
        PlayerJumpTuning.DiveDropTicks = t.PlayerJumpDiveDropTicks;
        PlayerJumpTuning.DiveHeight = t.PlayerJumpDiveHeight;
        PlayerJumpTuning.DiveAirControlMultiplier = t.PlayerJumpDiveAirControlMultiplier;
        SkillTuning.DashImpulseSpeed = t.DashImpulseSpeed;
        SkillTuning.StaffCooldownSpeedMultiplier = t.StaffSkillCooldownSpeedMultiplier;
        DamageSystem.SetArmorHalfReductionConstant(t.ArmorHalfReductionConstant);
        DamageSystem.SetPlungeSpeedDamageBonusMax(t.PlungeSpeedDamageBonusMax);
        KnockbackUtility.SetAiMeleeKnockbackContactSlack(t.AiMeleeKnockbackContactSlack);
        DiplomacyTuning.SetProvocationWindowTicks(t.ProvocationWindowTicks);
        // These systems read whatever fields they need straight from the whole definition rather
        // than taking single values.
        WaveSystem.ApplyTuning(t);
        CompanionSpawnSystem.ApplyTuning(t);
        IdleCleanupSystem.ApplyTuning(t);
        ProgressionGateSystem.ApplyTuning(t);
        FreeRoamerSystem.ApplyTuning(t);
        Shared.Physics.AgentArchetypes.SetBossBodyScales(t.BossBodyScale, t.OverlordBodyScale);
        Economy.MarketSystem.ApplyTuning(t);
        Settlement.SettlementSystem.ApplyTuning(t);
        // Settlement tuning and founding cost are applied by two separate calls, and both must
        // stay here for settlement changes in the definition to take effect.
        Settlement.SettlementSystem.ApplyFoundingCost(t);
    }
}
