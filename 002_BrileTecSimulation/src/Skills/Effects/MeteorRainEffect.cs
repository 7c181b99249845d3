/*
 * Starts a meteor rain through the MeteorRainSystem supplied at construction, then emits the
 * attack-strike event; all later work is left to that system.
 */
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;

namespace BrileTec.Simulation.Skills.Effects;

internal sealed class MeteorRainEffect : ISkillEffect
{
    /// <summary>
    /// Shared system instance that receives every Begin call made by this effect.
    /// </summary>
    private readonly MeteorRainSystem _rainSystem;

    internal MeteorRainEffect(MeteorRainSystem rainSystem)
    {
        _rainSystem = rainSystem;
    }

    public void Execute(PlayerState player, SkillDefinition skill, in SkillCastInfo cast, int currentTick, SkillEffectContext ctx)
    {
        _rainSystem.Begin(player, skill, in cast, currentTick);
        ctx.DamageSystem.EmitSimulationEvent(
            SimulationEventPayload.AttackStrike(player.PlayerId, cast.LockedTargetId, cast.AnimationPreset));
    }

    void ISkillEffect.Execute(PlayerState player, SkillDefinition skill, in SkillCastInfo cast, int currentTick, SkillEffectContext ctx)
        => Execute(player, skill, in cast, currentTick, ctx);
}
