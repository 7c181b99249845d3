using BrileTec.Shared.GameData;

namespace BrileTec.Simulation.Skills.Effects;

/// <summary>
/// Represents a single atomic skill effect (damage, heal, status apply, movement).
/// Implementations are stateless singletons; skill-specific data comes from SkillDefinition.
/// </summary>
public interface ISkillEffect
{
    /// <summary>
    /// Runs the effect for one cast on the given tick.
    /// </summary>
    void Execute(PlayerState player, SkillDefinition skill, in SkillCastInfo cast, int currentTick, SkillEffectContext ctx);
}
