using BrileTec.Shared.GameData;
using CombatCore.Skills;

namespace BrileTec.Simulation.Skills.Effects;

/// <summary>
/// Clears the player's injuries immediately.
/// </summary>
public sealed class RemedyEffect : ISkillEffect
{
    public void Execute(PlayerState player, SkillDefinition skill, in SkillCastInfo cast, int currentTick, SkillEffectContext ctx)
    {
        // Injuries are cleared and stats recalculated without them.
        player.Injuries.Clear(currentTick);
        // Stats have to be recalculated after clearing, or the effects of the injuries would stay
        // applied.
        ctx.StatsSystem.RecalculatePlayerStats(player, currentTick);
    }
}
