/*
 * Stores a seismic charge on the player, replacing any earlier one, with the skill id, level,
 * expiry tick, power, radius and damage multiplier. It then emits an attack-strike event and deals
 * no damage itself.
 */
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;

namespace BrileTec.Simulation.Skills.Effects;

public sealed class NextPlungeEmpowerEffect : ISkillEffect
{
    public void Execute(PlayerState player, SkillDefinition skill, in SkillCastInfo cast, int currentTick, SkillEffectContext ctx)
    {
        // The expiry tick is at least one tick after the cast, so a duration of 0 gives
        // currentTick + 1. Negative power, radius and multiplier are clamped to 0, and a
        // non-finite multiplier falls back to 1.
        var durationTicks = ctx.SecondsToTicks(cast.Tuning.DurationSeconds);
        player.SeismicCharge = new SeismicChargeState(
            skill.Id,
            cast.Level,
            currentTick + Math.Max(1, durationTicks),
            MathF.Max(0f, cast.Power),
            MathF.Max(0f, cast.Radius),
            float.IsFinite(cast.Tuning.DamageOutputMultiplier)
                ? MathF.Max(0f, cast.Tuning.DamageOutputMultiplier)
                : 1f);

        ctx.DamageSystem.EmitSimulationEvent(
            SimulationEventPayload.AttackStrike(player.PlayerId, cast.LockedTargetId, cast.AnimationPreset));
    }

    void ISkillEffect.Execute(PlayerState player, SkillDefinition skill, in SkillCastInfo cast, int currentTick, SkillEffectContext ctx)
        => Execute(player, skill, in cast, currentTick, ctx);
}
