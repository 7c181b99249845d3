/*
 * Turns a cast into a dash: the caster is pushed along the locked cast direction, then the skill's
 * status is applied to the caster.
 */
using System.Numerics;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Core;
using BrileTec.Shared.GameData;

namespace BrileTec.Simulation.Skills.Effects;

public sealed class SpeedEffect : ISkillEffect
{
    public void Execute(
        PlayerState player,
        SkillDefinition skill,
        in SkillCastInfo cast,
        int currentTick,
        SkillEffectContext ctx)
    {
        var dashImpulse = new AttackImpulseProfile(SkillTuning.DashImpulseSpeed, 10);
        KnockbackUtility.ApplyToPlayer(player, new Vector2(cast.LockedDirX, cast.LockedDirY), dashImpulse, currentTick);
        ctx.ApplySkillStatusEffect(player.PlayerId, player.PlayerId, skill, cast.Tuning, currentTick);
        // Stats are recomputed after the status is applied, so they reflect it.
        ctx.StatsSystem.RecalculatePlayerStats(player, currentTick);
    }
}
