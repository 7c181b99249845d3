/*
 * Copies one gameplay tuning definition into static tuning holders and system setters covering
 * movement, jumping, skills, damage, diplomacy, spawning, AI, market and settlement. The catalog
 * overload applies that tuning first, then the arena theme and settlement area catalogs. The
 * targets are static, so the values hold for the whole process until the next apply.
 */
namespace BrileTec.Simulation.GameData;

using BrileTec.Shared.GameData;
using BrileTec.Shared.Physics;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Diplomacy;
using BrileTec.Simulation.Economy;
using BrileTec.Simulation.Settlement;
using BrileTec.Simulation.Skills;
using BrileTec.Simulation.Spawning;
using BrileTec.Simulation.Systems;
using BrileTec.Simulation.World;

public static class GameplayTuningApplier
{
    public static void Apply(GameDataCatalog? catalog)
    {
        // A null catalog does nothing, so the tuning applied earlier stays in effect.
        if (catalog is null)
            return;

        Apply(catalog.GameplayTuning);
        ArenaThemeCatalog.Apply(catalog);
        SettlementAreaCatalog.Apply(catalog);
    }

    public static void Apply(GameplayTuningDefinition? t)
    {
        // A null definition is skipped the same way, so no holder is reset to a default.
        if (t is null)
            return;

        // Movement, run and crouch values are plain assignments, so whatever the definition holds
        // is stored unchanged.
        PlayerMovementTuning.BaseMoveSpeed = t.PlayerBaseMoveSpeed;
        PlayerRunTuning.RunSpeedMultiplier = t.PlayerRunSpeedMultiplier;
        PlayerCrouchTuning.SpeedMultiplier = t.PlayerCrouchSpeedMultiplier;
        PlayerCrouchTuning.DamageBonus = t.PlayerCrouchDamageBonus;

        // Jump, plunge and dive timings and heights are copied field by field; each target has a
        // matching source field.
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

        // These values go through setter methods on their owning types instead of direct
        // assignment.
        DamageSystem.SetArmorHalfReductionConstant(t.ArmorHalfReductionConstant);
        DamageSystem.SetPlungeSpeedDamageBonusMax(t.PlungeSpeedDamageBonusMax);
        KnockbackUtility.SetAiMeleeKnockbackContactSlack(t.AiMeleeKnockbackContactSlack);
        DiplomacyTuning.SetProvocationWindowTicks(t.ProvocationWindowTicks);

        // Each of these systems receives the whole definition and reads the fields it needs.
        WaveSystem.ApplyTuning(t);
        CompanionSpawnSystem.ApplyTuning(t);
        IdleCleanupSystem.ApplyTuning(t);
        ProgressionGateSystem.ApplyTuning(t);
        FreeRoamerSystem.ApplyTuning(t);

        // The boss and overlord body scales are passed together in one call.
        AgentArchetypes.SetBossBodyScales(t.BossBodyScale, t.OverlordBodyScale);
        MarketSystem.ApplyTuning(t);
        // Settlement tuning and the founding cost are set by two separate calls that read the same
        // definition.
        SettlementSystem.ApplyTuning(t);
        SettlementSystem.ApplyFoundingCost(t);
    }
}
