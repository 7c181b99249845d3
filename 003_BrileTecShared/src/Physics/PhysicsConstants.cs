using System;

namespace BrileTec.Shared.Physics;

/// <summary>
/// Per-actor render-scale helpers shared by the server and client.
///
/// Server and client must use the same fallback factors for legacy/default
/// actors. Connected players can carry a validated body scale in
/// CharacterAppearance; peers without appearance data keep the deterministic
/// rig-safe fallback until a snapshot supplies their body profile.
/// </summary>
public static class ActorPresentationScale
{
    /// <summary>
    /// Deterministic per-entity factor in [0.96, 1.04], built only from integer math on the id so
    /// server and client get the same value with no shared state.
    /// </summary>
    public static float Instance(int entityId)
    {
        // The multiplications are meant to wrap; unchecked keeps them from throwing if the project
        // is compiled with overflow checking on.
        unchecked
        {
            uint value = (uint)(entityId * 747796405 - 1403630843);
            // The shift amount (value >> 28) + 4 always falls in 4..19, so it stays a valid shift
            // for a uint.
            value = (value ^ (value >> (int)((value >> 28) + 4))) * 277803737u;
            value = (value >> 22) ^ value;
            // The low 16 bits give 0..65535, so the factor spans 0.96 + 0..1 × 0.08. For example,
            // 0 gives 0.96, 32767 gives about 1.0, and 65535 gives 1.04.
            return 0.96f + (value & 0xFFFF) / 65535f * 0.08f;
        }
    }

    /// <summary>
    /// The archetype body scale multiplies the per-entity jitter instead of replacing it.
    /// </summary>
    public static float Humanoid(int entityId, byte archetypeId)
        => Instance(entityId) * AgentArchetypes.ResolveBodyScale(archetypeId);

    /// <summary>
    /// Scale used by server navigation for a connected player. Accepted
    /// CharacterAppearance.BodyScale values override the entity-id fallback.
    /// </summary>
    public static float Player(int entityId, Identity.CharacterAppearance appearance)
    {
        // Without appearance data, the player gets the same id-based fallback as any other actor.
        if (!appearance.IsSet)
        {
            return Instance(entityId);
        }

        // An accepted body scale fully replaces the fallback; no id jitter or archetype factor is
        // applied on top.
        return appearance.BodyScale;
    }
}

/// <summary>
/// Body sizes and hit-test tuning read by both server and client. Entity types not listed below
/// fall back to a radius and height of 1.0.
/// </summary>
public static class PhysicsConstants
{
    public const float GlobalSpeedMultiplier = 2.0f;

    // --- TARGET COMBAT DIAMETERS ---
    // A player may enter an agent's old tight body footprint, but their own
    // turn nodes (+0.30 m clearance) and pathing gaps (+0.35 m margin) force a
    // useful melee gap.
    // Agent artwork can be larger than this logical body; keep these values
    // game-balance driven, not visual-mesh driven.
    public const float PlayerVisualRadius = 0.55f;   // requested 1.10 m diameter
    /// <summary>
    /// GetRadius returns this value, not the visual radius, for every collision and contact
    /// calculation.
    /// </summary>
    public const float PlayerRadius = 0.55f;         // requested 1.10 m diameter
    public const float PlayerHeight = 3.0f;         // requested 3.00 m stature

    public const float AIAgentVisualRadius = 0.5f;   // requested 1.00 m diameter
    public const float AIAgentRadius = 0.5f;         // requested 1.00 m diameter
    public const float AIAgentHeight = 2.7f;        // requested 2.70 m stature

    /// <summary>
    /// Extra distance before player and agent pathing begins to hold a chosen
    /// border node. This is separate from PlayerRadius and AIAgentRadius, so the
    /// stored combat diameters stay exactly as requested.
    /// </summary>
    public const float PlayerAgentContactSlop = 0.2f;

    /// <summary>
    /// Absolute hard floor: players may never visually occupy an agent's
    /// combat cylinder.
    /// </summary>
    public const float MinPlayerAgentContactDistance = 0.3f;

    /// <summary>Seconds to close the final clearance gap once a hit fully ends.</summary>
    public const float PlayerAgentStandoffRestoreRate = 1.2f;

    public const float TowerVisualRadius = 1.8f;     // requested 3.60 m diameter
    public const float TowerRadius = 1.8f;           // requested 3.60 m diameter
    public const float TowerHeight = 5.2f;          // requested 5.20 m stature

    public const float ProjectileRadius = 0.3f;
    public const float ProjectileVisualSize = 0.6f;

    /// <summary>
    /// Arrow hit radii are smaller than the old projectile visual volume. This makes moving targets a
    /// real bow-chance skill test instead of a tracking shot with a large capsule gate.
    /// </summary>
    public const float PlayerArrowRadius = 0.12f;
    public const float CreatureArrowRadius = 0.14f;
    public const float ProjectileTargetRadiusBonus = 0.0f;

    /// <summary>Above a player bow akimbo, so the released arrow starts at playable hand height.</summary>
    public const float ProjectileLaunchHeightBow = 3.05f;

    /// <summary>Mid-air lift above the target body center while the projectile is still a fast round.</summary>
    public const float ProjectileCruiseHeightBow = 1.15f;

    /// <summary>Muzzle ramp duration while the arrow settles from hand to cruise height.</summary>
    public const float MuzzleSettleSeconds = 1.3f;

    /// <summary>
    /// Animation-safe height for agent bow projectiles. Keep this low enough to leave a gap under a
    /// player's first summon nod while still reading as a real threat for creatures.
    /// </summary>
    public const float CreatureArrowLaunchHeight = 2.745f;

    /// <summary>Low-stance shot height additive, applied BEFORE the player clamp.</summary>
    public const float CrouchLaunchHeightDrop = 0.35f;

    /// <summary>Low-stance hit-test target height delta (player downward only).</summary>
    public const float CrouchHitHeightDrop = 1.0f;

    /// <summary>
    /// Vertical hit tolerance is ±this many units on top of the target's height, so
    /// the now-lower, steeper-to-target arrow line still lands on tail/body/head proxies where the cone
    /// crosses — without weakening horizontal lateral tolerance (still PlayerRadius + proxy padding).
    /// </summary>
    public const float ProjectileVerticalHitMargin = 0.3f;

    /// <summary>After a terrain jump, shoot level again quickly so range does not feel twice as long before cruise height decays.</summary>
    public const float AirborneShotLevelOffSeconds = 0.6f;

    public const float NavigationCellSize = 1.0f;
    public const float PathfindingClearance = 0.9f;

    /// <summary>
    /// Player plus agent gives 0.55 + 0.5 = 1.05.
    /// </summary>
    public static float GetCombinedRadius(EntityType a, EntityType b)
        => GetRadius(a) + GetRadius(b);

    /// <summary>
    /// Center-to-center distance used by player/agent terrain-avoidance pathing. Radii stay authoritative;
    /// the slop is a named, tunable border-avoidance policy instead of a hidden 0.5 m combat expansion.
    /// </summary>
    public static float GetPlayerAgentContactDistance(
        float playerRadius,
        float agentRadius)
        => MathF.Max(
            MinPlayerAgentContactDistance,
            MathF.Max(0f, playerRadius) + MathF.Max(0f, agentRadius) - PlayerAgentContactSlop);

    public static float GetRadius(EntityType type) => type switch
    {
        EntityType.Player => PlayerRadius,
        EntityType.AIAgent => AIAgentRadius,
        EntityType.Tower => TowerRadius,
        EntityType.Projectile => ProjectileRadius,
        _ => 1.0f
    };

    /// <summary>
    /// Height of the line-segment (spine) part of the capsule collider.
    /// This equals the full visual height minus both end-cap radii.
    /// </summary>
    public static float GetCapsuleLength(float height, float radius) 
        => MathF.Max(0.1f, height - (radius * 2f));

    /// <summary>
    /// Vertical Y-offset from the entity's ground anchor (Position.Y) to the
    /// center of a Unity CapsuleCollider. References the server's own spawn Y
    /// so no runtime Y-offset hack is needed on the client.
    /// centerY = anchorY + radius + (length / 2)
    /// </summary>
    public static float GetCapsuleCenterY(float height, float radius) 
    {
        // The spine length is clamped to at least 0.1. When height is below 2 × radius + 0.1, the
        // center sits above half height. Player: 3.0 - 1.1 = 1.9, center 0.55 + 0.95 = 1.5.
        // Projectile: 0.6 - 0.6 = 0 is clamped to 0.1, so the center is 0.3 + 0.05 = 0.35.
        float len = GetCapsuleLength(height, radius);
        return radius + (len * 0.5f);
    }

    // Convenience overloads if you still use enums in some spots
    public static float GetCapsuleLength(EntityType type) => GetCapsuleLength(GetHeight(type), GetRadius(type));
    public static float GetCapsuleCenterY(EntityType type) => GetCapsuleCenterY(GetHeight(type), GetRadius(type));

    /// <summary>
    /// Projectiles report ProjectileVisualSize as their height, which equals twice
    /// ProjectileRadius, so their capsule spine always hits the 0.1 floor.
    /// </summary>
    public static float GetHeight(EntityType type) => type switch
    {
        EntityType.Player => PlayerHeight,
        EntityType.AIAgent => AIAgentHeight,
        EntityType.Tower => TowerHeight,
        EntityType.Projectile => ProjectileVisualSize,
        _ => 1.0f
    };
}
