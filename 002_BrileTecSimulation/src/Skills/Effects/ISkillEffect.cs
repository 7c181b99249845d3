/*
 * Executes one skill effect for a player, taking the cast info by readonly reference.
 */
using BrileTec.Shared.GameData;

namespace BrileTec.Simulation.Skills.Effects
{
    public interface ISkillEffect
    {
        void Execute(PlayerState player, SkillDefinition skill, in SkillCastInfo cast, int currentTick, SkillEffectContext ctx);
    }
}
