/*
 * Supplies the bow-specific pieces of creature combat: a range floor, an XZ-plane range test,
 * choice of a bow mode by distance, a mode-scaled rest cooldown, a two-stage arrow-path check and
 * the arrow launch itself. Every method is static and stateless and reads the agent and behavior
 * context. Behaviors use the checks to decide when to start a wind-up. `TryFireArrowOnStrike` then
 * runs when the strike phase ends. It returns false when no arrow is fired, so the caller can fall
 * back to melee damage. The launch offset of 1.1 and the radius of 0.14 appear both in the path
 * check and in the launch, so the check tests the same swept shape the arrow will fly.
 */
using System;
using System.Numerics;
using CombatCore.Animation;
using CombatCore.Attacks;
using BrileTec.Shared.Events;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.AI.Behaviors;

/// <summary>
/// Ranged attack helpers for bow-armed creatures: range gates, attack style selection and
/// arrow launch on the strike phase.
/// </summary>
internal static class CreatureRangedAttack
{
    /// <summary>
    /// Base arrow speed. The launch multiplies it by the mode's SpeedScale and a fixed 1.3, so a
    /// mode with scale 1 gives 22 × 1.3 = 28.6.
    /// </summary>
    private const float CreatureArrowSpeed = 22f;

    /// <summary>
    /// Base arrow lifetime in ticks. It is scaled by the mode's LifetimeScale before
    /// `ResolveArrowFlightTicks` turns it into the arrow's maximum lifetime.
    /// </summary>
    private const int CreatureArrowLifetimeTicks = 90;
    /// <summary>
    /// Floor on the standoff range. An agent with AttackRange 4 uses 6, and one with AttackRange 8
    /// keeps 8.
    /// </summary>
    public const float MinimumRangedRange = 6f;
    public const float StandoffFraction = 0.8f;
    public const float MinRangeFraction = 0.4f;

    public static bool IsRangedWeapon(WeaponType weapon) => weapon == WeaponType.Bow;

    /// <summary>Effective standoff range for a bow-armed creature.</summary>
    public static float ResolveRangedRange(AIAgentState agent) =>
        Math.Max(agent.Agent.AttackRange, MinimumRangedRange);

    /// <summary>
    /// Facing-agnostic range gate on the XZ plane: true when the target lies within
    /// <paramref name="range"/> plus its <paramref name="targetRadius"/>. Callers handle facing.
    /// </summary>
    public static bool IsTargetWithinRange(AIAgentState agent, Vector3 targetPos, float targetRadius, float range)
    {
        // Only X and Z are compared, so a difference in height never affects the result.
        var dx = targetPos.X - agent.Position.X;
        var dz = targetPos.Z - agent.Position.Z;
        // The target's radius widens the range. Both sides are compared squared to avoid a square
        // root: range 6 and radius 0.5 give 6.5² = 42.25, and an offset of (3, 5) gives 34, which
        // is inside.
        var combatRange = range + targetRadius;
        return dx * dx + dz * dz <= combatRange * combatRange;
    }

    public static AttackStyleId ResolveAttackStyle(AIAgentState agent, AIBehaviorContext context, Vector3 targetPosition)
    {
        // Melee-armed creatures, and bow users when standoff is disabled, take the melee animation
        // style.
        if (!context.EnableRangedStandoff || !IsRangedWeapon(agent.EquippedWeaponType))
        {
            return AIMeleeAnimationResolver.ResolveAttackStyle(agent, context.Simulation);
        }

        var dx = targetPosition.X - agent.Position.X;
        var dz = targetPosition.Z - agent.Position.Z;
        // This is the true XZ distance, because the catalog picks a bow mode from the distance
        // relative to the effective ranged range.
        var dist = MathF.Sqrt(dx * dx + dz * dz);
        return AiBowModeCatalog.Select(dist, ResolveRangedRange(agent)).Style;
    }

    public static int ResolveRestTicks(AIAgentState agent)
    {
        // The agent's base cooldown is scaled by the active bow mode's CooldownScale.
        var cd = agent.Agent.AttackCooldownTicks;
        // A zero or negative base cooldown means no rest, and the scaling is skipped.
        if (cd <= 0)
        {
            return 0;
        }

        var scale = AiBowModeCatalog.Get(agent.AttackPhase.ActiveStyle).CooldownScale;
        // The result is at least one tick once any cooldown exists. For example, 30 × 0.5 gives
        // 15, while 1 × 0.3 rounds to 0 and is lifted to 1. MathF.Round rounds halves to even, so
        // 2.5 becomes 2.
        return Math.Max(1, (int)MathF.Round(cd * scale));
    }

    /// <summary>
    /// True when the wall index reports line of sight to the target and no projectile obstacle
    /// lies between the arrow's launch point and the target.
    /// </summary>
    public static bool HasClearArrowPath(AIAgentState agent, AIBehaviorContext context, Vector3 targetPosition)
    {
        var layout = context.Simulation.ArenaLayout;
        // Without an arena layout there is nothing to block the shot, so the path counts as clear.
        if (layout == null)
        {
            return true;
        }

        // First stage: the wall index's line-of-sight test on the XZ plane, with both optional
        // arguments passed as null.
        if (layout.WallIndex != null
            && !layout.WallIndex.HasLineOfSight(agent.Position.X, agent.Position.Z, targetPosition.X, targetPosition.Z, null, null))
        {
            return false;
        }

        var dir = new Vector2(targetPosition.X - agent.Position.X, targetPosition.Z - agent.Position.Z);
        // A target directly on top of the agent gives no usable direction, so +Z is used instead
        // of normalizing a zero vector.
        dir = dir.LengthSquared() > 0.000001f ? Vector2.Normalize(dir) : new Vector2(0, 1);
        // The sweep starts where the arrow would spawn, 1.1 units out along the aim, so obstacles
        // between the agent and that point are not tested.
        var origin = ProjectileLaunchMath.ComputeSpawnPosition(agent.Position.X, agent.Position.Z, dir, 1.1f);
        // The aim point takes the origin's height so the obstacle sweep runs level, as the arrow
        // flies with no vertical component.
        var aimed = new Vector3(targetPosition.X, origin.Y, targetPosition.Z);
        return !WallCollisionHelper.TryIntersectProjectileObstacle(layout, origin, aimed, 0.14f, out _);
    }

    public static bool TryFireArrowOnStrike(AIAgentState agent, AIBehaviorContext context, Vector3 targetPosition, int currentTick)
    {
        // Returns false for non-bow weapons or when no projectile system exists. The melee caller
        // then resolves the hit itself.
        if (!IsRangedWeapon(agent.EquippedWeaponType) || context.ProjectileSystem == null)
        {
            return false;
        }

        var phase = agent.AttackPhase;
        var profile = AiBowModeCatalog.Get(phase.ActiveStyle);
        // Aims along the direction locked when the attack began, not at the target's current spot.
        var fire = new Vector2(phase.AttackDirection.X, phase.AttackDirection.Z);
        if (fire.LengthSquared() < 0.000001f)
        {
            // A locked direction of zero falls back to the current direction to the target.
            fire = new Vector2(targetPosition.X - agent.Position.X, targetPosition.Z - agent.Position.Z);
        }

        // If both directions are zero, the arrow flies along +Z.
        fire = fire.LengthSquared() > 0.000001f ? Vector2.Normalize(fire) : new Vector2(0, 1);
        var origin = ProjectileLaunchMath.ComputeSpawnPosition(agent.Position.X, agent.Position.Z, fire, 1.1f);
        var arrow = ProjectileState.CreateStraightProjectileFromDirection(
            0,
            agent.EntityId,
            origin,
            new Vector3(fire.X, 0f, fire.Y),
            CreatureArrowSpeed * profile.SpeedScale * 1.3f,
            agent.Agent.AttackDamage * profile.DamageScale,
            agent.Agent.TeamId,
            currentTick);
        arrow.SourceKind = DamageSourceKind.Creature;
        arrow.CollisionRadius = 0.14f;
        arrow.DamageType = context.ResolveDamageType(agent);
        arrow.MaxLifetimeTicks = ProjectileLaunchMath.ResolveArrowFlightTicks(
            CreatureArrowLifetimeTicks * profile.LifetimeScale);
        context.ProjectileSystem.SpawnProjectile(arrow);
        // Every arrow counts toward ArrowsFired. Precise and rapid shots are also counted in their
        // own tallies.
        context.CombatStats.ArrowsFired++;
        if (phase.ActiveStyle == AttackStyleId.BowPrecise)
        {
            context.CombatStats.VolleyShots++;
        }
        else if (phase.ActiveStyle == AttackStyleId.BowRapid)
        {
            context.CombatStats.RapidShots++;
        }

        // The strike event names the locked target even though the arrow may miss or hit something
        // else.
        context.DamageSystem.EmitSimulationEvent(SimulationEventPayload.AttackStrike(
            agent.EntityId,
            phase.LockedTargetId,
            phase.ActiveAttackPreset));
        return true;
    }

}
