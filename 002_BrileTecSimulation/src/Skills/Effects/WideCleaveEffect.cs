/*
 * Resolves a melee cleave from the caster's position along the locked cast direction. It emits one
 * strike event and then tests live agents, other players and structure targets in the same arena
 * against a trapezoid. Agents and players must also pass the diplomacy checks, and structures must
 * be admitted by the context. Each target inside the trapezoid gets one queued damage request
 * through QueueHit.
 */
using System;
using System.Numerics;
using BrileTec.Shared.Combat;
using CombatCore.Damage;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Diplomacy;
using BrileTec.Simulation.Skills;

namespace BrileTec.Simulation.Skills.Effects;

/// <summary>
/// 广域斩击效果类。
/// </summary>
public sealed class WideCleaveEffect : ISkillEffect
{
    public void Execute(PlayerState player, SkillDefinition skill,
        in SkillCastInfo cast, int currentTick, SkillEffectContext ctx)
    {
        Vector2 origin = new(player.X, player.Y);
        // The direction comes from the locked cast direction, so the strike ignores where the
        // player is facing at execution time.
        Vector2 dir = MeleeGeometry.NormalizeDirection(new Vector2(cast.LockedDirX, cast.LockedDirY));
        // The first two shape arguments are the cast Range and twice the cast Radius, each floored
        // at 0.5. For example, a Radius of 1.5 gives 3, and 0.1 gives 0.5.
        var shape = new MeleeWeaponShape(
            MathF.Max(0.5f, cast.Range), MathF.Max(0.5f, cast.Radius * 2f), 0f, 0f, 1f, 0f, MeleeShapeKind.Trapezoid);

        // The strike event is emitted before any hit test, so it fires even when nothing is hit.
        ctx.DamageSystem.EmitSimulationEvent(SimulationEventPayload.AttackStrike(
            player.PlayerId, cast.LockedTargetId, cast.AnimationPreset));

        // Agents and players are read into shared context buffers that are refilled on each call.
        ctx.Simulation.ReadAgents(ctx.AgentReadBuffer);
        foreach (AIAgentState agent in ctx.AgentReadBuffer)
        {
            if (!agent.IsAlive || agent.ArenaIndex != player.ArenaIndex) continue;
            if (!DiplomacyResolver.CanPlayerDamageAgent(ctx.Simulation, player, agent)) continue;
            if (!MeleeGeometry.IsTargetInTrapezoid(origin, dir, new Vector2(agent.X, agent.Z), agent.Radius, in shape))
                continue;
            QueueHit(agent.EntityId, player.PlayerId, skill, cast, ctx);
        }

        ctx.Simulation.ReadPlayers(ctx.PlayerReadBuffer);
        foreach (PlayerState victim in ctx.PlayerReadBuffer)
        {
            // The caster is excluded, so the cleave never damages the player who cast it.
            if (!victim.IsAlive || victim.PlayerId == player.PlayerId || victim.ArenaIndex != player.ArenaIndex) continue;
            if (!DiplomacyResolver.CanPlayerDamage(
                ctx.Simulation,
                player,
                victim.PlayerId,
                victim.Team)) continue;
            if (!MeleeGeometry.IsTargetInTrapezoid(origin, dir, new Vector2(victim.X, victim.Y), victim.Radius, in shape))
                continue;
            QueueHit(victim.PlayerId, player.PlayerId, skill, cast, ctx);
        }

        // Shared by reference across the whole tower loop, so TryAdmitStructureHit can carry state
        // from one tower's check to the next.
        bool obstructionConsumed = false;
        foreach (TowerState tower in ctx.ReadStructureTargets(player, currentTick))
        {
            if (!MeleeGeometry.IsTargetInTrapezoid(
                origin,
                dir,
                new Vector2(tower.Position.X, tower.Position.Z),
                tower.Radius,
                in shape)) continue;
            if (!ctx.TryAdmitStructureHit(player, tower, ref obstructionConsumed)) continue;
            // Towers are addressed by their encoded entity id and receive no reflect or life-steal
            // effects.
            QueueHit(SimulationEntityId.EncodeTower(tower.TowerId), player.PlayerId,
                skill, cast, ctx, reactiveCombatEffects: false);
        }
    }

    internal static void QueueHit(
        int targetId, int sourceId, SkillDefinition skill,
        in SkillCastInfo cast, SkillEffectContext ctx,
        bool reactiveCombatEffects = true)
    {
        // Power is floored at 1, and scaling is always Magical whatever the skill's damage type.
        // The reactive flag drives both CanReflect and CanLifeSteal.
        ctx.DamageSystem.QueueDamage(new DamageRequest(
            targetId, sourceId, MathF.Max(1f, cast.Power),
            skill.DamageType, DamageScalingMode.Magical, true,
            CanReflect: reactiveCombatEffects,
            CanLifeSteal: reactiveCombatEffects,
            ImpactProfile: DamageImpactProfile.Cleave,
            SourceOutputMultiplier: cast.Tuning.DamageOutputMultiplier,
            SourceSkillId: skill.Id) { SourceKind = DamageSourceKind.Player });
    }
}
