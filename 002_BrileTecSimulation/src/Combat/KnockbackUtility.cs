/*
 * Turns an attack impulse profile into a knockback velocity and an end tick on a target: an entity
 * looked up by id, a player, or an AI agent. The entity entry points drop the vertical part of the
 * push, normalize it, and write per-axis velocity plus currentTick + DurationTicks.
 * ApplyFromSourcePosition and ApplyAIMeleeContactKnockback work out the direction from positions
 * and then hand off to ApplyToEntity. AI targets have their speed scaled by their Defence trait,
 * and AI melee attackers by their Strength trait. AI melee knockback also needs a contact-distance
 * check that uses a static slack, and SetAiMeleeKnockbackContactSlack changes that slack for every
 * caller.
 */
using System;

namespace BrileTec.Simulation.Combat;

using BrileTec.Simulation.Core;

public static class KnockbackUtility
{
    /// <summary>
    /// A direction whose squared length is below this floor counts as zero. Normalizing such a
    /// vector gives NaN or a meaningless unit vector, so callers reject it and return false.
    /// </summary>
    private const float MinDirectionLengthSq = 0.000001F;

    /// <summary>
    /// Overwrites the shared slack read by AllowsAIMeleePhysicalKnockback. The field is static, so
    /// the new value affects every later contact check.
    /// </summary>
    internal static void SetAiMeleeKnockbackContactSlack(float value) =>
        AIMeleeKnockbackContactSlack = value;

    public static bool ApplyToEntity(SimulationContext context, int targetEntityId, System.Numerics.Vector3 direction, AttackImpulseProfile profile, int currentTick)
    {
        if (context == null || !profile.IsValid)
        {
            return false;
        }

        // The vertical part is cleared before the length check, so a purely vertical direction
        // such as (0, 5, 0) is rejected instead of normalized.
        direction.Y = 0F;
        if (direction.LengthSquared() < MinDirectionLengthSq)
        {
            return false;
        }

        direction = System.Numerics.Vector3.Normalize(direction);

        var entity = context.GetEntityById(targetEntityId);
        // Only live entities that implement IKnockbackable get pushed. Dead or non-knockbackable
        // targets return false and nothing changes.
        if (entity is IKnockbackable knockbackable && entity.IsAlive)
        {
            System.Numerics.Vector3 impulse = direction * profile.Speed;
            // AI agents scale the incoming speed by their Defence trait, and everything else takes
            // the full impulse. Example: direction (3, 0, 4) normalizes to (0.6, 0, 0.8), so Speed
            // 5 with multiplier 1 gives velocity (3, 4).
            float incomingMultiplier = entity is BrileTec.Simulation.AI.AIAgentState ai
                ? Shared.Combat.CreatureTraitRules.IncomingKnockback(ai.Traits.Defence)
                : 1F;
            knockbackable.KnockbackVelX = impulse.X * incomingMultiplier;
            knockbackable.KnockbackVelZ = impulse.Z * incomingMultiplier;
            knockbackable.KnockbackEndTick = currentTick + profile.DurationTicks;
            return true;
        }

        return false;
    }

    public static bool ApplyFromSourcePosition(SimulationContext context, int targetEntityId, System.Numerics.Vector3 sourcePosition, AttackImpulseProfile profile, int currentTick)
    {
        if (context == null || !profile.IsValid)
        {
            return false;
        }

        var entity = context.GetEntityById(targetEntityId);
        if (entity is IKnockbackable && entity.IsAlive)
        {
            // The direction points from the source to the target, so the target is pushed away. If
            // the two share a horizontal position, ApplyToEntity rejects the zero vector.
            System.Numerics.Vector3 dir = new(entity.X - sourcePosition.X, 0F, entity.WorldZ - sourcePosition.Z);
            return ApplyToEntity(context, targetEntityId, dir, profile, currentTick);
        }

        return false;
    }

    public static bool ApplyAIMeleeContactKnockback(SimulationContext context, BrileTec.Simulation.AI.AIAgentState attacker, int targetEntityId, AttackImpulseProfile profile, int currentTick)
    {
        if (context == null || attacker == null || !attacker.IsAlive || !profile.IsValid)
        {
            return false;
        }

        var entity = context.GetEntityById(targetEntityId);
        if (entity is not IKnockbackable || !entity.IsAlive)
        {
            return false;
        }

        if (!AllowsAIMeleePhysicalKnockback(attacker, entity))
        {
            return false;
        }

        // Stops stacking: while an earlier knockback is still running (currentTick before its end
        // tick), a new contact hit does not refresh it.
        if (entity is IKnockbackable knockbackable && currentTick < knockbackable.KnockbackEndTick)
        {
            return false;
        }

        System.Numerics.Vector3 dir = new(entity.X - attacker.X, 0F, entity.WorldZ - attacker.Z);
        // Speed is scaled here by the attacker's Strength. If the target is an AI agent,
        // ApplyToEntity scales it again by the target's Defence, so the two multipliers compound.
        profile = new AttackImpulseProfile(
            profile.Speed * Shared.Combat.CreatureTraitRules.OutgoingKnockback(attacker.Traits.Strength),
            profile.DurationTicks);
        return ApplyToEntity(context, targetEntityId, dir, profile, currentTick);
    }

    /// <summary>
    /// Takes a 2D direction that is already horizontal. Its Y component goes to the player's
    /// KnockbackVelY, and no trait scaling is applied.
    /// </summary>
    public static bool ApplyToPlayer(PlayerState player, System.Numerics.Vector2 direction, AttackImpulseProfile profile, int currentTick)
    {
        if (player == null || !player.IsAlive || !profile.IsValid)
        {
            return false;
        }

        if (direction.LengthSquared() < MinDirectionLengthSq)
        {
            return false;
        }

        direction = System.Numerics.Vector2.Normalize(direction);

        player.KnockbackVelX = direction.X * profile.Speed;
        player.KnockbackVelY = direction.Y * profile.Speed;
        player.KnockbackEndTick = currentTick + profile.DurationTicks;
        return true;
    }

    /// <summary>
    /// The 2D direction's Y component is written to KnockbackVelZ, and speed is scaled by the
    /// agent's Defence trait.
    /// </summary>
    public static bool ApplyToAgent(BrileTec.Simulation.AI.AIAgentState agent, System.Numerics.Vector2 direction, AttackImpulseProfile profile, int currentTick)
    {
        if (agent == null || !agent.IsAlive || !profile.IsValid)
        {
            return false;
        }

        if (direction.LengthSquared() < MinDirectionLengthSq)
        {
            return false;
        }

        direction = System.Numerics.Vector2.Normalize(direction);

        var incoming = Shared.Combat.CreatureTraitRules.IncomingKnockback(agent.Traits.Defence);
        agent.KnockbackVelX = direction.X * profile.Speed * incoming;
        agent.KnockbackVelZ = direction.Y * profile.Speed * incoming;
        agent.KnockbackEndTick = currentTick + profile.DurationTicks;
        return true;
    }

    internal static bool AllowsAIMeleePhysicalKnockback(
        BrileTec.Simulation.AI.AIAgentState attacker,
        Simulation.Core.IPositionedEntity target)
    {
        if (attacker == null || target == null)
        {
            return false;
        }

        // For players, contact distance comes from the shared physics rule. For other targets it
        // is the sum of the radii, with negatives clamped to zero. Example: radii 0.4 and 0.5 plus
        // slack 0.04 allow a centre distance of up to 0.94.
        var physicalContactDistance =
            target is PlayerState
                ? Shared.Physics.PhysicsConstants.GetPlayerAgentContactDistance(target.Radius, attacker.Radius)
                : Math.Max(0F, attacker.Radius) + Math.Max(0F, target.Radius);
        var maximumMeleeContactDistance = physicalContactDistance + AIMeleeKnockbackContactSlack;
        var deltaX = target.X - attacker.X;
        var deltaZ = target.WorldZ - attacker.Z;
        // Compares squared distances to avoid a square root. The test is inclusive, so a target
        // exactly at the limit counts as in contact.
        return deltaX * deltaX + deltaZ * deltaZ <= maximumMeleeContactDistance * maximumMeleeContactDistance;
    }

    private static float AIMeleeKnockbackContactSlack = 0.04F;
}
