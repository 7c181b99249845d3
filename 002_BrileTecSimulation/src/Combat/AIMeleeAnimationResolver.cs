using CombatCore.Animation;
using CombatCore.Attacks;
using CombatCore.Damage;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Core;

namespace BrileTec.Simulation.Combat;

/// <summary>
/// 勇者 AI 近戰在 MeleeFocusCore.PickFocus 時改採 WeaponAttackArchetypes.Resolve(weaponType).Preset，
/// 但其他敵人（幽靈、牛、怪物）仍固定送 LightAttack。要在視覺播放端（TickProcessor.AIAnimation.Scheduler.cs）
/// 也讀到「下一次近戰 expected preset」，併入 AIAgentState 快照即可（欄位會自動進 SimulationSnapshot）。
/// </summary>
internal static partial class AIMeleeAnimationResolver
{
    /// <summary>
    /// LightAttack and ColumnIEnhance map to QuickCut, HeavyAttack to WindupEnd, and every other
    /// preset to Slash.
    /// </summary>
    public static DamageImpactProfile ResolveImpactProfile(CombatAnimationPreset preset)
    {
        return preset switch
        {
            CombatAnimationPreset.LightAttack => DamageImpactProfile.QuickCut,
            CombatAnimationPreset.ColumnIEnhance => DamageImpactProfile.QuickCut,
            CombatAnimationPreset.HeavyAttack => DamageImpactProfile.WindupEnd,
            _ => DamageImpactProfile.Slash
        };
    }

    /// <summary>
    /// expected preset = WeaponType 對應的 primary preset，與
    /// <see cref="BrileTec.Simulation.AI.AIAgentState.MeleeFocusController.PickFocus"/> / Combat.cs 中
    /// TheBrave 走 MeleeFocusCore.PickFocus 的決策一致。
    /// enemy/monster/TheBrave 沒挑武器時 (WeaponTemplateId == 0) 仍走 LightAttack。
    /// </summary>
    public static CombatAnimationPreset ResolveAttackPreset(AIAgentState? agent, SimulationContext simulation)
    {
        if (agent == null)
        {
            return CombatAnimationPreset.LightAttack;
        }

        if (TryResolveWeaponType(agent, simulation, out var weaponType))
        {
            if (weaponType == WeaponType.Polearm)
            {
                // Horde 採 Thrust，對應 LightAttackAlt
                return CombatAnimationPreset.LightAttackAlt;
            }

            return WeaponAttackArchetypes.Resolve(weaponType).Preset;
        }

        // A weapon id whose type cannot be resolved, or no weapon at all, gets LightAttack.
        return CombatAnimationPreset.LightAttack;
    }

    /// <summary>
    /// AI 近戰招式對應主攻 style，與 Combat.cs 之 <see cref="MeleeWeaponShapes.DefaultPrimaryStyle(WeaponType)"/> 一致。
    /// </summary>
    public static AttackStyleId ResolveAttackStyle(AIAgentState? agent, SimulationContext simulation)
    {
        // A null agent or an unresolved weapon falls back to Slash.
        if (agent != null && TryResolveWeaponType(agent, simulation, out var weaponType))
        {
            return MeleeWeaponShapes.DefaultPrimaryStyle(weaponType);
        }

        return AttackStyleId.Slash;
    }
}
