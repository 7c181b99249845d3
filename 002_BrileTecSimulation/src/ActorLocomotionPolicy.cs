/*
 * Decides run versus walk gait and whether speed blocks an attack, for players and AI agents. The
 * decision compares planar velocity with a walk speed that has been tempo-scaled and capped.
 * BrakeForAttack clears the running state, and for agents it also sheds velocity. StatusSpeedClamp
 * bounds status-effect speed multipliers.
 */
using BrileTec.Simulation.AI;

namespace BrileTec.Simulation;

public static class ActorLocomotionPolicy
{
    public const float DefaultRunEntryRatio = 1.20f;
    public const float RunExitHysteresis = 0.08f;
    public const float AttackSpeedTolerance = 1.025f;

    public static bool ResolveRunGait(bool requested, bool wasRunning, float speed, float walkSpeed, float entryRatio = DefaultRunEntryRatio)
    {
        if (!requested || !float.IsFinite(speed) || !float.IsFinite(walkSpeed) || walkSpeed <= 0f)
            return false;

        // Hysteresis example: with walkSpeed 4 and the default ratio, a walker must exceed 4.8 to
        // start running, but a runner keeps running above 4.48; the 1.05 floor keeps the threshold
        // above walk speed when the ratio is small.
        var threshold = MathF.Max(1.05f, entryRatio - (wasRunning ? RunExitHysteresis : 0f));
        return speed > walkSpeed * threshold;
    }

    public static float WalkSpeed(PlayerState player) =>
        CombatCore.Animation.CombatTempoTuning.ScaleMovementSpeed(player.MoveSpeed * StatusSpeedClamp.Player(player.StatusEffects.GetSpeedMultiplier()), applyAttackSlow: false);

    public static float WalkSpeed(AIAgentState agent)
    {
        // Cap the authored walk at the AI speed envelope.
        return MathF.Min(RawWalkSpeed(agent), BrileTec.Simulation.AI.AiSpeedEnvelope.WalkCap());
    }

    /// <summary>
    /// Uncapped agent walk speed; WalkSpeed applies the envelope cap on top of it.
    /// </summary>
    public static float RawWalkSpeed(AIAgentState agent) =>
        CombatCore.Animation.CombatTempoTuning.ScaleMovementSpeed(agent.Agent.MoveSpeed, applyAttackSlow: false) * 0.6375f;

    /// <summary>
    /// Players are always blocked while running or still ramping; while a rearm or brake is
    /// pending, they are blocked only when moving more than 2.5% above walk speed.
    /// </summary>
    public static bool BlocksAttack(PlayerState player) =>
        player.IsRunning ||
        player.RunRampFactor > 0.01f ||
        ((player.RunRearmRequired || player.RunAttackBraking) &&
         PlanarSpeed(player.VelocityX, player.VelocityY) > WalkSpeed(player) * AttackSpeedTolerance);

    public static bool BlocksAttack(AIAgentState agent) =>
        agent.IsRunning || PlanarSpeed(agent.VelocityX, agent.VelocityZ) > WalkSpeed(agent) * AttackSpeedTolerance;

    public static void BrakeForAttack(PlayerState player)
    {
        // Only flags change here; the player's velocity is left untouched.
        player.RunRearmRequired = player.RunRequested;
        player.RunAttackBraking = true;
        player.IsRunning = false;
        player.RunGaitActive = false;
    }

    public static bool BrakeForAttack(AIAgentState agent)
    {
        // Evaluated before IsRunning is cleared, so an agent that was running counts as blocked on
        // this call.
        var blocked = BlocksAttack(agent);
        agent.IsRunning = false;
        agent.RunRequested = false;
        if (!blocked)
            return true;

        var currentSpeed = PlanarSpeed(agent.VelocityX, agent.VelocityZ);
        var walk = WalkSpeed(agent);
        // Each call sheds 20% of walk speed (at least 0.2) but never drops below walk; for
        // example, walk 4 and speed 10 give target 9.2 and scale 0.92, and zero speed gives scale
        // 0.
        var targetSpeed = MathF.Max(walk, currentSpeed - MathF.Max(walk, 1f) * 0.2f);
        var scale = currentSpeed > 0f ? MathF.Min(1f, targetSpeed / currentSpeed) : 0f;
        agent.VelocityX *= scale;
        agent.VelocityZ *= scale;
        return false;
    }

    public static float PlanarSpeed(float x, float z) => MathF.Sqrt(x * x + z * z);
}

internal static class StatusSpeedClamp
{
    public const float PlayerMaxMultiplier = 1.40f;
    public const float AgentMaxMultiplier = 1.20f;

    public static float Player(float statusMultiplier) => Clamp(statusMultiplier, PlayerMaxMultiplier);

    public static float Agent(float statusMultiplier) => Clamp(statusMultiplier, AgentMaxMultiplier);

    private static float Clamp(float statusMultiplier, float ceiling)
    {
        // NaN or infinity falls back to a neutral 1; otherwise negatives become 0 and values above
        // the ceiling are capped.
        if (!float.IsFinite(statusMultiplier))
            return 1f;

        return MathF.Min(MathF.Max(0f, statusMultiplier), ceiling);
    }
}
