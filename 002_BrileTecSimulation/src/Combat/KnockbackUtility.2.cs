/*
 * Pushes entities sideways by writing a knockback velocity and an end tick onto the target. The
 * entity-based methods flatten the push direction to the XZ plane, normalize it, scale it by the
 * profile speed, and set the end tick to currentTick plus the profile duration.
 * ApplyFromSourcePosition and ApplyAIMeleeContactKnockback only derive a direction (target minus
 * source) and then call ApplyToEntity, so its zero-direction and dead-target guards apply to them
 * too. The AI melee path also requires body contact within a shared, mutable slack, and it never
 * overwrites a knockback that is still running.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Core;
using BrileTec.Shared.Physics;

namespace BrileTec.Simulation.Combat;

/// <summary>
/// Central utility for applying knockback physics to players, agents, and generic entities.
/// </summary>
public static class KnockbackUtility
{
    /// <summary>
    /// Squared-length cutoff below which a direction counts as zero, so Normalize never divides by
    /// a near-zero length; 1e-6 squared means any length under 0.001.
    /// </summary>
    private const float MinDirectionLengthSq = 1e-6f;
    /// <summary>
    /// Distance allowed beyond touching radii before AI melee knockback is refused. It is static
    /// and writable, so a change affects every later contact check.
    /// </summary>
    private static float AIMeleeKnockbackContactSlack = 0.04f;

    /// <summary>
    /// Replaces the shared slack for all later calls; the value is not clamped, so a negative value
    /// shrinks the allowed distance below touching.
    /// </summary>
    internal static void SetAiMeleeKnockbackContactSlack(float value)
    {
        AIMeleeKnockbackContactSlack = value;
    }

    /// <summary>
    /// Applies horizontal knockback to any target entity that implements <see cref="IKnockbackable"/> via the context.
    /// </summary>
    public static bool ApplyToEntity(
        [NotNullWhen(true)] SimulationContext? context,
        int targetEntityId,
        Vector3 direction,
        AttackImpulseProfile profile,
        int currentTick)
    {
        if (context == null || !profile.IsValid) return false;

        // The vertical component is dropped before the length test, so a purely vertical push
        // counts as zero and is rejected.
        direction.Y = 0;
        if (direction.LengthSquared() < MinDirectionLengthSq) return false;

        direction = Vector3.Normalize(direction);

        var entity = context.GetEntityById(targetEntityId);
        // A null lookup, a non-knockbackable entity or a dead one all fall through to false.
        if (entity is IKnockbackable knockbackable && entity.IsAlive)
        {
            knockbackable.KnockbackVelX = direction.X * profile.Speed;
            knockbackable.KnockbackVelZ = direction.Z * profile.Speed;
            // Example: tick 100 with DurationTicks 12 gives end tick 112, and the AI contact path
            // treats the knockback as active while the tick is below 112.
            knockbackable.KnockbackEndTick = currentTick + profile.DurationTicks;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Applies knockback based on a source position (e.g., enemy or projectile), pushing the target away.
    /// </summary>
    public static bool ApplyFromSourcePosition(
        [NotNullWhen(true)] SimulationContext? context,
        int targetEntityId,
        Vector3 sourcePosition,
        AttackImpulseProfile profile,
        int currentTick)
    {
        if (context == null || !profile.IsValid) return false;

        var target = context.GetEntityById(targetEntityId);
        if (target is IKnockbackable && target.IsAlive)
        {
            // If the target sits exactly on the source, this direction is zero and ApplyToEntity
            // returns false, so no push happens.
            var direction = new Vector3(
                target.X - sourcePosition.X, 
                0f, 
                target.WorldZ - sourcePosition.Z);

            return ApplyToEntity(context, targetEntityId, direction, profile, currentTick);
        }
        return false;
    }

    /// <summary>
    /// Applies AI melee knockback only after physical body overlap has actually occurred.
    /// Prevents long-range visual hits from shoving players and pose objects off screen.
    /// </summary>
    public static bool ApplyAIMeleeContactKnockback(
        [NotNullWhen(true)] SimulationContext? context,
        [NotNullWhen(true)] AIAgentState? attacker,
        int targetEntityId,
        AttackImpulseProfile profile,
        int currentTick)
    {
        if (context == null || attacker == null || !attacker.IsAlive || !profile.IsValid) return false;

        IPositionedEntity? target = context.GetEntityById(targetEntityId);
        if (target is not IKnockbackable || !target.IsAlive) return false;

        // This distance gate runs before the active-knockback check, so an out-of-range hit is
        // rejected even if the target is already being pushed.
        if (!AllowsAIMeleePhysicalKnockback(attacker, target)) return false;

        // A running knockback is not refreshed. With an end tick of 112, calls at ticks 100 to 111
        // return false and a call at tick 112 applies again.
        if (target is IKnockbackable targetKnockback && currentTick < targetKnockback.KnockbackEndTick)
            return false;

        Vector3 direction = new(
            target.X - attacker.X,
            0f,
            target.WorldZ - attacker.Z);

        return ApplyToEntity(context, targetEntityId, direction, profile, currentTick);
    }

    // Legacy Compatibility Methods
    public static bool ApplyToPlayer(PlayerState? player, Vector2 direction, AttackImpulseProfile profile, int currentTick)
    {
        // The 2D direction is used as-is with no flattening, and its Y component goes to the
        // player's KnockbackVelY.
        if (player == null || !player.IsAlive || !profile.IsValid) return false;
        if (direction.LengthSquared() < MinDirectionLengthSq) return false;

        direction = Vector2.Normalize(direction);
        player.KnockbackVelX = direction.X * profile.Speed;
        player.KnockbackVelY = direction.Y * profile.Speed;
        player.KnockbackEndTick = currentTick + profile.DurationTicks;
        return true;
    }

    public static bool ApplyToAgent(AIAgentState? agent, Vector2 direction, AttackImpulseProfile profile, int currentTick)
    {
        if (agent == null || !agent.IsAlive || !profile.IsValid) return false;
        if (direction.LengthSquared() < MinDirectionLengthSq) return false;

        direction = Vector2.Normalize(direction);
        agent.KnockbackVelX = direction.X * profile.Speed;
        // Here the 2D Y component maps to the agent's Z-axis velocity.
        agent.KnockbackVelZ = direction.Y * profile.Speed;
        agent.KnockbackEndTick = currentTick + profile.DurationTicks;
        return true;
    }

    internal static bool AllowsAIMeleePhysicalKnockback(AIAgentState? attacker, IPositionedEntity? target)
    {
        if (attacker == null || target == null) return false;

        // Players use the contact distance from PhysicsConstants. Other targets sum both radii,
        // with negative radii clamped to zero.
        float contactDistance = target is PlayerState
            ? PhysicsConstants.GetPlayerAgentContactDistance(target.Radius, attacker.Radius)
            : MathF.Max(0f, attacker.Radius) + MathF.Max(0f, target.Radius);
        // Example: radii 0.4 and 0.5 with slack 0.04 give 0.94. A delta of (0.9, 0.2) squares to
        // 0.85, which is within 0.8836, so knockback is allowed.
        float maxContactDistance = contactDistance + AIMeleeKnockbackContactSlack;

        float deltaX = target.X - attacker.X;
        float deltaZ = target.WorldZ - attacker.Z;
        return deltaX * deltaX + deltaZ * deltaZ <= maxContactDistance * maxContactDistance;
    }
}
