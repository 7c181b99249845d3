/*
 * Raises undead through the summon system for the caster, then emits an attack strike event toward
 * the locked target with the cast's animation preset.
 */
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Core;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;

namespace BrileTec.Simulation.Skills.Effects;

internal sealed class SummonUndeadEffect : ISkillEffect
{
    private readonly SummonSystem _summonSystem;

    internal SummonUndeadEffect(SummonSystem summonSystem)
    {
        _summonSystem = summonSystem;
    }

    public void Execute(PlayerState player, SkillDefinition skill, in SkillCastInfo cast, int currentTick, SkillEffectContext ctx)
    {
        // The strike event is sent once Raise returns, whatever the summon system did.
        _summonSystem.Raise(player, skill, cast, currentTick);
        ctx.DamageSystem.EmitSimulationEvent(SimulationEventPayload.AttackStrike(
            player.PlayerId,
            cast.LockedTargetId,
            cast.AnimationPreset,
            0f,
            false,
            false));
    }
}
