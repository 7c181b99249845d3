/*
 * Starts an area effect centred on the caster's current position, passing the skill, cast tuning
 * and tick to ctx.Areas.
 */
using BrileTec.Shared.GameData;

namespace BrileTec.Simulation.Skills.Effects;

public sealed class AreaSupportEffect : ISkillEffect
{
    public void Execute(PlayerState player, SkillDefinition skill, in SkillCastInfo cast, int currentTick, SkillEffectContext ctx)
    {
        ctx.Areas.Start(player, skill, cast.Tuning, player.X, player.Y, currentTick);
    }
}
