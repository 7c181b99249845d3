/*
 * Clears all of the player's injuries at the current tick and recalculates stats so the removed
 * injuries stop affecting them; the skill and cast values are not read.
 */
using BrileTec.Shared.GameData;

namespace BrileTec.Simulation.Skills.Effects;

public sealed class RemedyEffect : ISkillEffect
{
    public void Execute(PlayerState player, SkillDefinition skill, in SkillCastInfo cast, int currentTick, SkillEffectContext ctx)
    {
        player.Injuries.Clear(currentTick);
        ctx.StatsSystem.RecalculatePlayerStats(player, currentTick);
    }

    void ISkillEffect.Execute(PlayerState player, SkillDefinition skill, in SkillCastInfo cast, int currentTick, SkillEffectContext ctx)
        => Execute(player, skill, in cast, currentTick, ctx);
}
