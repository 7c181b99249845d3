/*
 * Starts a support area for the caster at the caster's current position, using the skill and the
 * tuning captured in the cast.
 */
using System.Numerics;
using BrileTec.Shared.GameData;
using BrileTec.Simulation.Building;

namespace BrileTec.Simulation.Skills.Effects;

public sealed class AreaSupportEffect : ISkillEffect
{
    public void Execute(PlayerState player, SkillDefinition skill, in SkillCastInfo cast, int currentTick, SkillEffectContext ctx)
    {
        ctx.Areas.Start(player.EntityId, skill, cast.Tuning, player.X, player.Y, currentTick);
    }
}
