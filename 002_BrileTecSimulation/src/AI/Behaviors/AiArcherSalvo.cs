using System;
using System.Collections.Generic;
using System.Numerics;
using CombatCore.Geometry;
using BrileTec.Shared.Combat;
using BrileTec.Shared.Simulation;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Core;

namespace BrileTec.Simulation.AI.Behaviors;

/// <summary>
/// A limited three-arrow archer volley: armed on a jittered deterministic cadence
/// when the target is far enough away, with the arrows fanned sideways around the
/// lead direction.
/// </summary>
internal sealed class AiArcherSalvo
{
    public const int ArrowCount = 3;
    public const float MinRangeFraction = 0.70f;
    public const float DamageScale = 0.55f;
    public const float RestScale = 1.75f;
    public const int CooldownTicks = 300;
    public const float CooldownJitter = 0.15f;
    internal const float FanHalfAngleRadians = 0.1f;
    /// <summary>
    /// Both arrows turn by the same angle; arrows 1 and 2 mirror each other around the lead.
    /// </summary>
    private const float FanCos = 0.9950042f;   // per-arrow turn: cos(FanHalfAngle)
    private const float FanSin = 0.09983342f;  // ... and its sine
    private const uint RngSalt = 0x5A1F0001u;

    /// <summary>Agents whose next shot is the salvo lead.</summary>
    private readonly HashSet<int> _armed = new();

    /// <summary>Agents whose last fired shot was a salvo lead.</summary>
    private readonly HashSet<int> _lastShotWasSalvo = new();

    /// <summary>Stream ordinal per agent, so the cadence's jitter never repeats.</summary>
    private readonly Dictionary<int, int> _ordinal = new();
    private readonly Dictionary<int, int> _readyTick = new();

    /// <summary>
    /// Arms the next shot as a salvo lead when the target is in volley range and
    /// the deterministic cadence allows it.
    /// </summary>
    public bool Arm(
        AIAgentState agent,
        AIBehaviorContext context,
        float distance,
        float rangedRange,
        int currentTick)
    {
        int id = agent.EntityId;
        // Example: range 20 arms between 14 and 30 units, beyond the nominal range itself.
        bool inRange = distance >= rangedRange * MinRangeFraction &&
                       distance <= rangedRange * 1.5f;
        // The volley cadence is a tick comparison, not a float accumulator. Its
        // jitter comes from a stream scoped to (tick, arena, id, ordinal), so it
        // depends on identity and tick, not call order.
        bool cadence_ready = !_readyTick.TryGetValue(id, out int readyTick) || currentTick >= readyTick;
        if (!context.EnableArcherSalvo || !inRange || !cadence_ready)
        {
            // Failing any condition disarms, so a stale arm never carries into an out-of-range
            // shot.
            _armed.Remove(id);
            return false;
        }
        // The ordinal advances on every successful arm, so two arms in the same tick still draw
        // different jitter.
        int ordinal = _ordinal.TryGetValue(id, out int o) ? o : 0;
        _ordinal[id] = ordinal + 1;
        var rng = context.Simulation.AuthoritativeRng.CreateScopedStream(
            RngSalt, currentTick, agent.ArenaIndex, id, ordinal);
        // Scale lies in 0.85..1.15, giving a cooldown of about 255..345 ticks; it is never below 1
        // tick.
        float scale = 1f + CooldownJitter * (2f * rng.NextFloat() - 1f);
        _readyTick[id] = currentTick + Math.Max(1, (int)MathF.Round(CooldownTicks * scale));
        _armed.Add(id);
        return true;
    }

    /// <summary>
    /// Clears the armed flag and records whether the shot being fired is a salvo
    /// lead. Returns whether the shot was armed.
    /// </summary>
    public bool ConsumeArmed(int agentId)
    {
        bool was_armed = _armed.Remove(agentId);
        // Recorded on every consumption, so LastShotWasSalvo always describes the most recent
        // shot.
        if (was_armed) _lastShotWasSalvo.Add(agentId);
        else _lastShotWasSalvo.Remove(agentId);
        return was_armed;
    }

    /// <summary>Whether this agent's last fired shot was a salvo lead.</summary>
    public bool LastShotWasSalvo(int agentId) => _lastShotWasSalvo.Contains(agentId);

    /// <summary>
    /// Lead direction rotated by the fan angle: 0 centre, 1 and 2 to either side.
    /// </summary>
    public static Vector2 FanDirection(Vector2 centre, int index) => index switch
    {
        1 => new Vector2(
            centre.X * FanCos - centre.Y * FanSin,
            centre.X * FanSin + centre.Y * FanCos),
        2 => new Vector2(
            centre.X * FanCos + centre.Y * FanSin,
            -centre.X * FanSin + centre.Y * FanCos),
        _ => centre,
    };

    public void Clear(int agentId)
    {
        _armed.Remove(agentId);
        _lastShotWasSalvo.Remove(agentId);
        _readyTick.Remove(agentId);
        _ordinal.Remove(agentId);
    }
}

/// <summary>
/// Plans the high-arc flight of a salvo arrow and configures a projectile to
/// follow it.
/// </summary>
internal static class ArcherBallistics
{
    public static bool TryPlan(
        AIAgentState agent,
        AIBehaviorContext context,
        Vector3 aim,
        int fanIndex,
        out BallisticTrajectory flight,
        out float seconds,
        int releaseTick = -1) =>
        TryPlan(agent, context.Simulation, aim, fanIndex, out flight, out seconds, releaseTick);

    internal static bool TryPlan(
        AIAgentState agent,
        SimulationContext context,
        Vector3 aim,
        int fanIndex,
        out BallisticTrajectory flight,
        out float seconds,
        int releaseTick = -1)
    {
        var heading = new Vector2(aim.X - agent.X, aim.Z - agent.Z);
        float distance = heading.Length();
        // A target under the agent falls back to +Y so normalising never divides by zero.
        heading = distance > 0.001f ? heading / distance : Vector2.UnitY;
        int release = releaseTick;
        // A negative release tick means the bow's attack phase decides when the arrow leaves.
        if (release < 0)
        {
            AttackStateComponent phase = agent.AttackPhase;
            release = BowReleaseResolver.ReleaseTick(in phase);
        }
        float launchHeight = ProjectileLaunchMath.ResolveHumanoidLaunchHeight(
            agent.EntityId, agent.ArchetypeId, 0f, false);
        var agent_release = BowReleaseResolver.ResolveSalvoLaunch(
            context, agent, heading, launchHeight, release);
        // Range is remeasured from the actual release point, which can differ from the agent's
        // position.
        distance = Vector2.Distance(
            new Vector2(agent_release.Center.X, agent_release.Center.Z),
            new Vector2(aim.X, aim.Z));
        var lead = AiArcherSalvo.FanDirection(
            Vector2.Normalize(new Vector2(
                agent_release.Direction.X,
                agent_release.Direction.Z)),
            fanIndex);
        // Every fanned arrow keeps the same range, so side arrows land on an arc around the
        // release point.
        var target = new Vector3(
            agent_release.Center.X + lead.X * distance,
            0f,
            agent_release.Center.Z + lead.Y * distance);
        // Aimed slightly above the ground so the descent ends at impact height.
        target.Y = BallisticFlight.Ground(context, target.X, target.Z) + 0.25f;
        var origin = agent_release.Center;
        return BallisticTrajectory.TryCreate(
                   origin, target,
                   11f,
                   18f, 4f,
                   out flight, out seconds) &&
               flight.InitialVelocity.Y > 0f &&
               flight.VelocityAt(seconds).Y < 0f;
    }

    public static bool HasClearArc(
        AIAgentState agent,
        AIBehaviorContext context,
        Vector3 aim) =>
        TryPlan(agent, context, aim, 0, out var flight, out float seconds) &&
        BallisticFlight.IsClear(context.Simulation, flight, seconds, 0.14f);

    public static bool Configure(
        ProjectileState projectile,
        AIAgentState agent,
        AIBehaviorContext context,
        Vector3 aim,
        int fanIndex,
        int tick)
    {
        if (!TryPlan(agent, context, aim, fanIndex, out var flight, out float seconds, tick))
        {
            return false;
        }
        // Stored relative to ground height under the origin, unlike the absolute flight origin.
        projectile.Position = flight.Origin -
            new Vector3(0f, BallisticFlight.Ground(context.Simulation, flight.Origin.X, flight.Origin.Z), 0f);
        projectile.Velocity = flight.InitialVelocity;
        projectile.Gravity = flight.Gravity;
        projectile.CruiseHeightY = null;
        projectile.MuzzleSettleEndTick = 0;
        // Lifetime slightly exceeds the planned flight time.
        projectile.MaxLifetimeTicks = SimulationTiming.SecondsToTicks(seconds + 0.6f);
        var sampled_impact = flight.PositionAt(seconds);
        projectile.PredictedImpact = new Vector2(sampled_impact.X, sampled_impact.Z);
        projectile.PredictedImpactTick = tick + SimulationTiming.SecondsToTicks(seconds);
        return true;
    }
}
