/*
 * Execute teleports the caster to the cast's target center. It clears velocity and knockback,
 * rebuilds spatial lookups, applies the skill status, runs the optional blink handler, emits a
 * strike and recalculates stats. TryResolveDestination computes a reachable destination by
 * clamping to the max distance and the playable area, then stopping just short of the first wall
 * and world-object hit. It succeeds only if the result is at least MinimumBlinkDistance away.
 * Execute uses the cast's target point as given and does not call it.
 */
using System.Numerics;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Skills.Effects;

public sealed class BlinkEffect : ISkillEffect
{
    internal const float MinimumBlinkDistance = 1f;
    private const float WallStopInset = 0.02f;

    public void Execute(PlayerState player, SkillDefinition skill, in SkillCastInfo cast, int currentTick, SkillEffectContext ctx)
    {
        var destination = new Vector2(cast.TargetCenterX, cast.TargetCenterZ);
        player.X = destination.X;
        player.Y = destination.Y;
        player.VelocityX = 0f;
        player.VelocityY = 0f;
        player.KnockbackVelX = 0f;
        player.KnockbackVelY = 0f;
        // Setting the end tick to now ends any knockback in progress.
        player.KnockbackEndTick = currentTick;
        // Positions changed directly, so the dynamic grids must be rebuilt or later spatial
        // queries would see the old spot.
        ctx.Simulation.InvalidateDynamicSpatialGrids();

        ctx.ApplySkillStatusEffect(player.PlayerId, player.PlayerId, skill, cast.Tuning, currentTick);
        ctx.SuccessfulBlinkHandler?.Invoke(player, currentTick);
        ctx.DamageSystem.EmitSimulationEvent(
            SimulationEventPayload.AttackStrike(player.PlayerId, cast.LockedTargetId, cast.AnimationPreset));
        ctx.StatsSystem.RecalculatePlayerStats(player, currentTick);
    }

    void ISkillEffect.Execute(PlayerState player, SkillDefinition skill, in SkillCastInfo cast, int currentTick, SkillEffectContext ctx)
        => Execute(player, skill, in cast, currentTick, ctx);

    internal static bool TryResolveDestination(
        SimulationContext simulation,
        PlayerState player,
        Vector2 desired,
        float maxDistance,
        out Vector2 resolved)
    {
        var origin = new Vector2(player.X, player.Y);
        var delta = desired - origin;
        var distance = delta.Length();
        maxDistance = MathF.Max(0f, maxDistance);
        // Scales the move down to maxDistance; for example, origin (0,0), desired (6,8) and max 5
        // give delta × 0.5 = (3,4). The 0.0001 guard avoids dividing by a near-zero distance.
        if (distance > maxDistance && distance > 0.0001f)
        {
            delta *= maxDistance / distance;
            desired = origin + delta;
        }

        var arena = simulation.MultiArena;
        if (arena != null)
        {
            (desired.X, desired.Y) = arena.ClampToPlayableArea(desired.X, desired.Y, player.ArenaIndex);
            delta = desired - origin;
            distance = delta.Length();
        }

        var layout = simulation.ArenaLayout;
        if (layout != null
            && distance > 0.0001f
            && WallCollisionHelper.TryIntersectAnyWall(
                layout,
                origin.X,
                origin.Y,
                desired.X,
                desired.Y,
                player.Radius,
                out var wallFraction,
                out _,
                out _,
                player.JumpHeight))
        {
            // Converts the inset into a fraction of the path; for example, distance 5 gives 0.004,
            // so a wall at 0.6 stops the blink at 0.596, floored at 0.
            var stopFraction = WallStopInset / distance;
            desired = origin + delta * MathF.Max(0f, wallFraction - stopFraction);
        }

        resolved = desired;
        // A second check against world objects runs from the possibly shortened point, with both
        // ends placed at sampled ground height plus jump height.
        if (layout is not null
            && WorldObjectCollision.IsMovementBlocked(
                layout,
                player.ArenaIndex,
                new Vector3(origin.X, WorldObjectGround.Sample(simulation.MultiArena, player.ArenaIndex, origin.X, origin.Y) + player.JumpHeight, origin.Y),
                new Vector3(desired.X, WorldObjectGround.Sample(simulation.MultiArena, player.ArenaIndex, desired.X, desired.Y) + player.JumpHeight, desired.Y),
                player.Radius,
                3f,
                out var objectHit))
        {
            var motion = desired - origin;
            var motionDistance = motion.Length();
            resolved = origin + motion * MathF.Max(0f, objectHit.Fraction - WallStopInset / MathF.Max(0.0001f, motionDistance));
        }

        // Fails when blocking leaves less than 1 unit of travel, such as a wall directly in front
        // of the player.
        return Vector2.Distance(origin, resolved) >= MinimumBlinkDistance;
    }
}
