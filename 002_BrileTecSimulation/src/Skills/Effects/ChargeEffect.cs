using System;
using System.Numerics;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.Combat;

namespace BrileTec.Simulation.Skills.Effects;

/// <summary>
/// Rushes the caster along the locked direction, up to the cast range, and strikes the first
/// hostile in the path. The move is limited like a blink and the hit is queued like a cleave's.
/// </summary>
public sealed class ChargeEffect : ISkillEffect
{
    public void Execute(PlayerState player, SkillDefinition skill, in SkillCastInfo cast, int currentTick, SkillEffectContext ctx)
    {
        Vector2 origin = new(player.X, player.Y);
        Vector2 dir = MeleeGeometry.NormalizeDirection(new Vector2(cast.LockedDirX, cast.LockedDirY));
        var hit = ctx.FindLineTarget(player, dir, MathF.Max(1f, cast.Range), SkillSystem.LaserWidth);
        // The rush stops just short of the first hostile, the path width standing in for its
        // body; with none in the path it runs the full range.
        var travel = hit.EntityId != 0
            ? MathF.Max(0f, hit.ProjectedDistance - player.Radius - SkillSystem.LaserWidth)
            : hit.ProjectedDistance;
        var desired = origin + dir * travel;
        BlinkEffect.TryResolveDestination(ctx.Simulation, player, desired, travel, out var destination);
        player.X = destination.X;
        player.Y = destination.Y;
        player.VelocityX = 0f;
        player.VelocityY = 0f;
        ctx.Simulation.InvalidateDynamicSpatialGrids();

        ctx.DamageSystem.EmitSimulationEvent(
            SimulationEventPayload.AttackStrike(player.PlayerId, hit.EntityId, cast.AnimationPreset));
        // A wall or the arena edge that cuts the rush short also keeps it off the target.
        if (hit.EntityId != 0 && Vector2.DistanceSquared(destination, desired) < 0.01f)
            WideCleaveEffect.QueueHit(hit.EntityId, player.PlayerId, skill, cast, ctx,
                reactiveCombatEffects: !SimulationEntityId.TryDecodeTower(hit.EntityId, out _));
    }
}
