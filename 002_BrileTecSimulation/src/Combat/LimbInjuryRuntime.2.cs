/*
 * Applies the effect of limb injuries to players and agents: any injury caps health at 70% of the
 * maximum and halves healing. Advance expires injuries each tick, or on death records the missing
 * limbs and clears the rest, then re-clamps health. Capture builds a combat snapshot, and
 * missing-limb masks gate which equipment and weapons can be used.
 */
using System;
using System.Collections.Immutable;
using BrileTec.Shared.Combat;
using BrileTec.Shared.Items;
using BrileTec.Shared.UI;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Core;

namespace BrileTec.Simulation.Combat;
public static class LimbInjuryRuntime
{
    public static ActorCombatSnapshot Capture(ICombatEntity entity)
    {
        var injuries=State(entity); var agent=entity as AIAgentState;
        // Any entity that is not an agent is cast to PlayerState. A missing agent defaults to
        // Medium agility, and only the hand bits count as disabled equipment limbs.
        return new(){Traits=agent?.Traits,EffectiveAgility=agent==null?TraitTier.Medium:CreatureTraitRules.EffectiveAgility(agent.Traits,agent.ArchetypeId),Mana=agent?.TraitState.Mana??0,MaximumMana=agent?.TraitState.MaximumMana??0,GuardUntilTick=agent?.TraitState.GuardUntilTick??0,DodgeUntilTick=agent?.TraitState.DodgeUntilTick??0,StrengthStunImmuneUntilTick=agent?.StrengthStunImmuneUntilTick??((PlayerState)entity).StrengthStunImmuneUntilTick,Injuries=injuries.Capture().ToImmutableArray(),RestorationTick=injuries.RestorationTick,RestoredMask=injuries.RestoredMask,DeathMissingMask=injuries.DeathMissingMask,DisabledEquipmentLimbs=injuries.MissingMask&(LimbInjuryRules.Bit(LimbId.LeftHand)|LimbInjuryRules.Bit(LimbId.RightHand))};
    }
    /// <summary>
    /// Other entity types get null and are treated as uninjured.
    /// </summary>
    public static LimbInjuryState? State(ICombatEntity entity)=>entity is PlayerState p?p.Injuries:entity is AIAgentState a?a.Injuries:null;
    /// <summary>
    /// For example, a max health of 200 with any injury gives a limit of 140.
    /// </summary>
    public static float HealthLimit(ICombatEntity entity)=>entity.Vitals.MaxHealth*(State(entity)?.Any==true?.7f:1f);
    public static void ClampHealth(ICombatEntity entity)=>entity.Vitals=new(entity.Vitals.MaxHealth,MathF.Min(entity.Vitals.Health,HealthLimit(entity)));
    /// <summary>
    /// Returns the health actually gained; for example, an injured entity at 100 of 200 healed by
    /// 60 gains 30, reaching 130.
    /// </summary>
    public static float Heal(ICombatEntity entity,float amount)
    {
        if(!entity.IsAlive||entity.Vitals.IsDead||!float.IsFinite(amount)||amount<=0)return 0;
        float before=entity.Vitals.Health,actual=amount*(State(entity)?.Any==true?.5f:1f);
        entity.Vitals=new(entity.Vitals.MaxHealth,MathF.Min(HealthLimit(entity),before+actual));
        return MathF.Max(0,entity.Vitals.Health-before);
    }
    public static void Advance(ICombatEntity entity,int tick)
    {
        var st=State(entity);if(st==null)return;
        // On death, the missing limbs are stored in DeathMissingMask before everything is cleared.
        // The clamp then follows the current injury state.
        if(!entity.IsAlive||entity.Vitals.IsDead){if(st.Any)st.DeathMissingMask|=st.MissingMask;st.Clear(tick);}else st.Expire(tick);
        ClampHealth(entity);
    }
    public static bool CanUseItem(PlayerState player,ItemTemplate item,EquipmentSlot slot)=>ItemStatRules.IsEquipmentActive(item,slot,player.Injuries.MissingMask);
    internal static bool CanAttack(AIAgentState agent)
        =>CuttingRules.CanUseWeapon(agent.Injuries.MissingMask,agent.EquippedWeaponType,agent.Cutting.RequiresBothArms);
}
