/*
 * Pulls every live agent in the caster's arena that the caster may damage and that stands within
 * the cast radius onto the caster. Each such agent gets the skill's status effect and a control
 * override that makes it attack the caster until an expiry tick. One attack-strike event is
 * emitted per cast, whether or not any agent was caught.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using CombatCore.Damage;
using CombatCore.Status;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Diplomacy;
using BrileTec.Simulation.Systems;

namespace BrileTec.Simulation.Skills.Effects;

public sealed class TauntEffect : ISkillEffect
{
        public void Execute(PlayerState player, SkillDefinition skill, in SkillCastInfo cast, int currentTick, SkillEffectContext ctx)
        {
            // A radius under 1 is raised to 1, so a cast radius of 0 still reaches agents within
            // one unit.
            var radius = MathF.Max(1f, cast.Radius);
            var radiusSquared = radius * radius;
            // The override lasts at least one tick even when the resolved status duration is 0 or
            // negative.
            var overrideExpiresTicks = currentTick + Math.Max(1, ctx.ResolveStatusDurationTicks(skill, cast.Tuning));

            ctx.Simulation.ReadAgents(ctx.AgentReadBuffer);
            foreach (var agent in ctx.AgentReadBuffer)
            {
                if (!agent.IsAlive || agent.ArenaIndex != player.ArenaIndex ||
                    !DiplomacyResolver.CanPlayerDamageAgent(ctx.Simulation, player, agent))
                {
                    continue;
                }
                var dx = agent.X - player.X;
                var dz = agent.Z - player.Y;
                // Squared distances are compared, so no square root is taken; with radius 3, an
                // agent at offsets (2, 2) gives 8, which is inside 9.
                if (dx * dx + dz * dz > radiusSquared)
                    continue;

                ctx.ApplySkillStatusEffect(agent.EntityId, player.PlayerId, skill, cast.Tuning, currentTick);
                // The override replaces any earlier one on the agent and names the caster's player
                // id as the target.
                agent.ControlOverride = new AgentControlOverride(
                    "taunt",
                    AgentControlMode.AttackTarget,
                    0f,
                    0f,
                    player.PlayerId,
                    overrideExpiresTicks);
                ctx.ApplySkillStatusEffect(agent.EntityId, player.PlayerId, skill, cast.Tuning, currentTick);
            }

            ctx.DamageSystem.EmitSimulationEvent(SimulationEventPayload.AttackStrike(
                player.PlayerId,
                cast.LockedTargetId,
                cast.AnimationPreset));
        }
    void ISkillEffect.Execute(PlayerState player, SkillDefinition skill, in SkillCastInfo cast, int currentTick, SkillEffectContext ctx) => Execute(player, skill, in cast, currentTick, ctx);
}
