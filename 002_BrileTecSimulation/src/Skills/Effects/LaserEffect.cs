/*
 * Applies an instant hit to the locked target with no projectile, after emitting an EnergyBolt
 * strike event. When a target is present, damage is queued with the projectile impact profile. A
 * non-tower target also receives the skill's debuff. With no valid target, only the event is
 * emitted.
 */
using CombatCore.Damage;
using CombatCore.Animation;
using BrileTec.Simulation.Combat;
using BrileTec.Shared.Networking;
using CombatCore.Status;
using System;
using System.Numerics;
using BrileTec.Shared.GameData;

namespace BrileTec.Simulation.Skills.Effects;

public sealed class LaserEffect : ISkillEffect
{
    public void Execute(PlayerState player, SkillDefinition skill, in SkillCastInfo cast, int currentTick, SkillEffectContext ctx)
    {
        var effectPower = MathF.Max(1, cast.Power);
        var lockedTargetId = cast.LockedTargetId;

        ctx.DamageSystem.EmitSimulationEvent(
            SimulationEventPayload.AttackStrike(player.PlayerId, lockedTargetId, CombatAnimationPreset.EnergyBolt));

        // A candidate is any positive id or any id that decodes as a tower, so the tower check
        // matters only for ids of zero or below.
        var hasExplicitLockedCandidate = lockedTargetId > 0
            || SimulationEntityId.TryDecodeTower(lockedTargetId, out _);
        if (hasExplicitLockedCandidate)
        {
            var isLockedTowerTarget = SimulationEntityId.TryDecodeTower(lockedTargetId, out _);
            // Scaling follows the same basic-versus-other rule as arrows, and the last two boolean
            // flags are cleared when the target is a tower.
            ctx.DamageSystem.QueueDamage(new DamageRequest(
                lockedTargetId,
                player.PlayerId,
                effectPower,
                skill.DamageType,
                cast.Tuning.ExecutionForm == SkillExecutionForm.Basic
                    ? DamageScalingMode.OutputOnly
                    : DamageScalingMode.BaseDamageAndOutput,
                true,
                !isLockedTowerTarget,
                !isLockedTowerTarget,
                ImpactProfile: DamageImpactProfile.Projectile,
                SourceOutputMultiplier: cast.Tuning.DamageOutputMultiplier,
                SourceSkillId: skill.Id)
            {
                SourceKind = DamageSourceKind.Player
            });

            // Towers never receive statuses, and for other targets only debuffs are applied.
            if (!isLockedTowerTarget
                && skill.StatusEffect != StatusEffectType.None
                && skill.StatusEffect.IsDebuff())
            {
                ctx.ApplySkillStatusEffect(lockedTargetId, player.PlayerId, skill, cast.Tuning, currentTick);
            }
        }
    }

    void ISkillEffect.Execute(PlayerState player, SkillDefinition skill, in SkillCastInfo cast, int currentTick, SkillEffectContext ctx)
        => Execute(player, skill, in cast, currentTick, ctx);
}
