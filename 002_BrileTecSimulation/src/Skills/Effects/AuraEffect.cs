/*
 * Handles aura skills. A non-toggle skill applies its status to the caster once. A toggle skill
 * flips its per-skill toggled state, sets or clears the player's active aura, and applies or
 * removes the aura status. Both paths end by emitting an attack-strike event and recalculating
 * stats, so the stats reflect the status change.
 */
using CombatCore.Skills;
using CombatCore.Status;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;

namespace BrileTec.Simulation.Skills.Effects;

public sealed class AuraEffect : ISkillEffect
{
    public void Execute(PlayerState player, SkillDefinition skill, in SkillCastInfo cast, int currentTick, SkillEffectContext ctx)
    {
        if (!skill.IsToggle)
        {
            ctx.ApplySkillStatusEffect(player.PlayerId, player.PlayerId, skill, cast.Tuning, currentTick);
            ctx.DamageSystem.EmitSimulationEvent(
                SimulationEventPayload.AttackStrike(player.PlayerId, cast.LockedTargetId, cast.AnimationPreset));
            ctx.StatsSystem.RecalculatePlayerStats(player, currentTick);
            return;
        }

        var skillState = player.SkillLoadout.GetOrCreateState(skill.Id);
        // True when the skill is not yet toggled, meaning this cast turns the aura on.
        var wasActive = !skillState.IsToggled;
        if (wasActive)
        {
            player.AuraActive = true;
            player.ActiveAuraSkillId = skill.Id;
            skillState.IsToggled = true;
            ctx.ApplyAuraStatusEffect(player, skill, cast.Tuning, currentTick);
        }
        else
        {
            player.AuraActive = false;
            player.ActiveAuraSkillId = 0;
            skillState.IsToggled = false;
            // Removes only the effect that the player sourced on themselves, and only if the skill
            // defines a status.
            if (skill.StatusEffect != StatusEffectType.None)
            {
                ctx.StatusEffectSystem.RemoveEffect(player.PlayerId, skill.StatusEffect, player.PlayerId, currentTick);
            }
        }
        // Stores the flipped toggle state back in the loadout for the next cast.
        player.SkillLoadout.SetState(skill.Id, skillState);

        ctx.DamageSystem.EmitSimulationEvent(
            SimulationEventPayload.AttackStrike(player.PlayerId, cast.LockedTargetId, cast.AnimationPreset));
        ctx.StatsSystem.RecalculatePlayerStats(player, currentTick);
    }

    void ISkillEffect.Execute(PlayerState player, SkillDefinition skill, in SkillCastInfo cast, int currentTick, SkillEffectContext ctx)
        => Execute(player, skill, in cast, currentTick, ctx);
}
