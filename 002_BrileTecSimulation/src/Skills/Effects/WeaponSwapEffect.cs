/*
 * Switches a player's active weapon as a committed skill, sets the stance and a swap cooldown,
 * then applies the skill's status effect to the caster.
 */
using CombatCore.Attacks;
using BrileTec.Shared.GameData;
using BrileTec.Shared.UI;
using BrileTec.Simulation.Skills;

namespace BrileTec.Simulation.Skills.Effects;

public sealed class WeaponSwapEffect : ISkillEffect
{
    /// <summary>
    /// Converted to ticks through the context's rate.
    /// </summary>
    private const float WeaponSwapDelaySeconds = 0.5f;

    public void Execute(
        PlayerState player,
        SkillDefinition skill,
        in SkillCastInfo cast,
        int currentTick,
        SkillEffectContext ctx)
    {
        // If there is no equipment system or the switch is refused, nothing else happens: the
        // stance, the cooldown and the status effect are all left unchanged.
        if (ctx.EquipmentSystem is null ||
            !ctx.EquipmentSystem.TrySwitchWeaponForCommittedSkill(
                player,
                cast.TargetWeaponSlot,
                currentTick,
                out _))
        {
            return;
        }

        // Any target slot other than Offhand is treated as MainHand.
        player.WeaponStance = cast.TargetWeaponSlot == EquipmentSlot.Offhand
            ? WeaponStance.OffHand
            : WeaponStance.MainHand;
        player.WeaponSwapReadyTick = currentTick + ctx.SecondsToTicks(WeaponSwapDelaySeconds);
        ctx.ApplySkillStatusEffect(
            player.PlayerId,
            player.PlayerId,
            skill,
            cast.Tuning,
            currentTick);
    }
}
