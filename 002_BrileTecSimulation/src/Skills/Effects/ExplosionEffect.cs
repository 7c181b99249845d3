/*
 * A basic-form cast whose basic behavior is ThrownDevice is handed to the device thrower, and
 * nothing else runs. Otherwise the code emits a PortalWave strike and applies area damage around
 * the cast's target center on the ground plane.
 */
using BrileTec.Shared.Combat;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;
using System.Numerics;

namespace BrileTec.Simulation.Skills.Effects;

public sealed class ExplosionEffect : ISkillEffect
{
    public void Execute(PlayerState player, SkillDefinition skill, in SkillCastInfo cast, int currentTick, SkillEffectContext ctx)
    {
        if (cast.Tuning.ExecutionForm == SkillExecutionForm.Basic
            && skill.BasicForm?.Behavior == SkillBasicBehavior.ThrownDevice)
        {
            ctx.Devices.Throw(player, skill, in cast, currentTick);
            return;
        }

        // Height is fixed at 0, the radius is floored at 0.5 and power is floored at 1, so a
        // zero-radius cast still hits a 0.5 area.
        var center = new Vector3(cast.TargetCenterX, 0f, cast.TargetCenterZ);
        var areaRadius = MathF.Max(0.5f, cast.Radius);
        var effectPower = MathF.Max(1, cast.Power);

        ctx.DamageSystem.EmitSimulationEvent(
            SimulationEventPayload.AttackStrike(player.PlayerId, cast.LockedTargetId, CombatCore.Animation.CombatAnimationPreset.PortalWave));

        ctx.ApplyAreaDamage(player, center, areaRadius, effectPower, skill, cast.Tuning, currentTick);
    }

    void ISkillEffect.Execute(PlayerState player, SkillDefinition skill, in SkillCastInfo cast, int currentTick, SkillEffectContext ctx)
        => Execute(player, skill, in cast, currentTick, ctx);
}
