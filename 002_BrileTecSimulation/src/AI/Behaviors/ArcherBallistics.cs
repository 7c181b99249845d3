/*
 * Plans the parabolic flight of an AI archer's arrow. TryPlan finds the horizontal direction to
 * the aim point, takes the salvo launch for the release tick, turns that launch direction by the
 * fan index, and aims at a point the same distance from the launch centre, just above the ground.
 * HasClearArc tests only the centre arrow (fan index 0) for obstructions along that arc, and
 * Configure copies the planned flight onto a projectile.
 */
using System;
using Stride.Core.Mathematics;
using CombatCore.Geometry;
using BrileTec.Shared.Combat;
using BrileTec.Shared.Simulation;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Core;
using SimVec3 = System.Numerics.Vector3;

namespace BrileTec.Simulation.AI.Behaviors;

internal static class ArcherBallistics
{
    public static bool TryPlan(
        AIAgentState agent, AIBehaviorContext context, SimVec3 aim, int fanIndex,
        out BallisticTrajectory flight, out float seconds, int releaseTick = -1) =>
        TryPlan(agent, context.Simulation, aim, fanIndex, out flight, out seconds, releaseTick);

    internal static bool TryPlan(
        AIAgentState agent, SimulationContext context, SimVec3 aim, int fanIndex,
        out BallisticTrajectory flight, out float seconds, int releaseTick = -1)
    {
        var toAim = new System.Numerics.Vector2(aim.X - agent.X, aim.Z - agent.Z);
        var distance = toAim.Length();
        // When the aim point is within 1e-3 of the agent horizontally, the direction falls back to
        // +Z rather than dividing by a near-zero length.
        toAim = distance > 1e-3f ? toAim / distance : System.Numerics.Vector2.UnitY;
        // A negative releaseTick, the default -1, means the tick is derived from the agent's
        // current attack phase.
        var tick = releaseTick >= 0 ? releaseTick
            : BowReleaseResolver.ReleaseTick(agent.AttackPhase);
        var rigHeight = ProjectileLaunchMath.ResolveHumanoidLaunchHeight(
            agent.EntityId, agent.ArchetypeId, 0f, false, true);
        var launch = BowReleaseResolver.ResolveSalvoLaunch(context, agent, toAim, rigHeight, tick);
        // The range is measured again from the launch centre, not the agent, so every fanned arrow
        // lands that same distance from where it leaves.
        distance = System.Numerics.Vector2.Distance(
            new System.Numerics.Vector2(launch.Center.X, launch.Center.Z),
            new System.Numerics.Vector2(aim.X, aim.Z));

        var launchDirection = AiArcherSalvo.FanDirection(System.Numerics.Vector2.Normalize(
            new System.Numerics.Vector2(launch.Direction.X, launch.Direction.Z)), fanIndex);
        // Each fan index keeps the same horizontal range and only rotates the direction; the
        // height is filled in from the terrain below.
        var target = new SimVec3(
            launch.Center.X + launchDirection.X * distance, 0f,
            launch.Center.Z + launchDirection.Y * distance);
        target.Y = BallisticFlight.Ground(context, target.X, target.Z) + 0.25f;

        var source = launch.Center;
        // A plan is accepted only if the arrow rises at launch and is falling when it arrives, so
        // flat or downward-only shots fail.
        return BallisticTrajectory.TryCreate(source, target, 11f, 18f, 4f, out flight, out seconds)
            && flight.InitialVelocity.Y > 0f
            && flight.VelocityAt(seconds).Y < 0f;
    }

    public static bool HasClearArc(AIAgentState agent, AIBehaviorContext context, SimVec3 aim) =>
        TryPlan(agent, context, aim, 0, out var flight, out var seconds)
        && BallisticFlight.IsClear(context.Simulation, flight, seconds, 0.14f);

    /// <summary>Fills a projectile with the same parabola that the landing prediction uses.</summary>
    public static bool Configure(
        ProjectileState projectile, AIAgentState agent, AIBehaviorContext context,
        SimVec3 aim, int fanIndex, int tick)
    {
        if (!TryPlan(agent, context, aim, fanIndex, out var flight, out var seconds, tick)) return false;
        // Subtracting the ground height under the origin stores the projectile's Y as height above
        // the terrain at the launch point.
        projectile.Position = flight.Origin - new SimVec3(
            0f, BallisticFlight.Ground(context.Simulation, flight.Origin.X, flight.Origin.Z), 0f);
        projectile.Velocity = flight.InitialVelocity;
        projectile.Gravity = flight.Gravity;
        projectile.CruiseHeightY = null;
        projectile.MuzzleSettleEndTick = 0;
        // The lifetime runs 0.6 s past the planned flight time, so the projectile is not removed
        // before it reaches its impact.
        projectile.MaxLifetimeTicks =
            SimulationTiming.SecondsToTicks(seconds + 0.6f);
        var impact = flight.PositionAt(seconds);
        projectile.PredictedImpact = new System.Numerics.Vector2(impact.X, impact.Z);
        // The impact tick is the release tick plus the flight time in ticks.
        projectile.PredictedImpactTick = tick + SimulationTiming.SecondsToTicks(seconds);
        return true;
    }
}
