/*
 * Decides whether a melee attack reaches a target circle on the ground plane, and computes reach
 * values from the same numbers. The shape-based overload chooses a radial, trapezoid or wedge test
 * by shape kind, or falls back to a capsule test handled by CombatCore. Fixed capsule dimensions
 * for the default slash and for AI melee live here, and AI reach is summed from those same
 * constants. The plunge helpers pick a motion vector (body delta, then velocity, then input) and
 * shift the impact center along it by a capped amount.
 */
using System;
using System.Numerics;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Core;
using CombatCore.Attacks;
using CombatCore.Geometry;
using BrileTec.Shared.Physics;

namespace BrileTec.Simulation.Combat;

/// <summary>
/// Pure geometry helpers for the original melee capsule hit test.
/// Keeping this separate lets the simulation and visuals stay in lockstep.
/// </summary>
public static class MeleeGeometry
{
    public const float AIMeleeOffset = 0.45f;
    public const float AIMeleeWidth = 0.90f;
    public const float AIMeleeLateralOffset = -0.18f;
    public const float AIMeleeTargetRadiusFactor = 0.55f;
    public const float AIMeleeHitPadding = 0.025f;
    public const float AIMeleeMinLength = 1.10f;
    public const float AIMeleeMaxLength = 1.85f;
    public const float PlungeMovementOffsetMax = 0.55f;
    public const float PlungeMovementOffsetRadiusFraction = 0.32f;
    /// <summary>
    /// Squared threshold equal to a length of 0.05. Motion or input shorter than this does not move
    /// a plunge center.
    /// </summary>
    public const float PlungeMovementOffsetInputThresholdSq = 0.0025f;
    /// <summary>
    /// Squared threshold equal to a length of 0.005 for actual body displacement.
    /// </summary>
    public const float PlungePhysicalDeltaThresholdSq = 0.000025f;
    public const float HitToleranceBonus = 1.05f;
    /// <summary>
    /// Scales the hit forgiveness by shape size and also sets the lower bound of the plunge hitbox
    /// scale.
    /// </summary>
    public const float HitToleranceFraction = 0.05f;

    public static Vector2 NormalizeDirection(Vector2 direction)
    {
        return MeleeTelegraphGeometry.NormalizeDirection(direction);
    }

    /// <summary>
    /// Familiar's no longer uses a slash hitbox, but we still snap the facing
    /// toward the nearest target at cast time so the trident stab lands
    /// "towards" the enemy visually.
    /// </summary>
    public static Vector3 ResolveFacingToTarget(Vector3 origin, Vector3 targetPosition, Vector3 facingFallback)
    {
        Vector3 delta = targetPosition - origin;
        delta.Y = 0f;
        // The negated comparison also returns the fallback when the squared length is NaN. The
        // 1e-4 threshold equals a length of 0.01.
        if (!(delta.LengthSquared() > 1.0E-4f)) return facingFallback;

        return Vector3.Normalize(delta);
    }

    /// <summary>
    /// Keeps the old capsule shape for existing callers while delegating to the
    /// reusable CombatCore geometry implementation.
    /// </summary>
    public static bool IsTargetInSlashCapsule(Vector2 attackerPos, Vector2 direction, Vector2 targetPos, float targetRadius)
    {
        // These literals match MeleeTelegraphGeometry.CreateSlashCapsule, so the drawn telegraph
        // and this hit test cover the same area.
        return CapsuleOverlapsCircle(
            attackerPos,
            direction,
            targetPos,
            targetRadius,
            slashOffset: 0.50f,
            slashLength: 2.25f,
            slashWidth: 0.95f,
            lateralOffset: -0.25f,
            targetRadiusFactor: 0.55f,
            hitPadding: 0.025f);
    }

    public static bool IsTargetInSlashCapsule(
        Vector2 attackerPos,
        Vector2 direction,
        Vector2 targetPos,
        float targetRadius,
        in MeleeWeaponShape shape)
    {
        // Example: Length 2 and Width 1 give (2 + 0.5) × 0.05 = 0.125 extra padding. Only the
        // radial and capsule branches receive it; trapezoid and wedge use shape.HitPadding alone.
        float halfHitVolumeForgiveness = (shape.Length + shape.Width * 0.5f) * MeleeGeometry.HitToleranceFraction;
        float effectivePadding = shape.HitPadding + halfHitVolumeForgiveness;

        return shape.Kind switch
        {
            MeleeShapeKind.Radial => IsTargetInRadialCircle(attackerPos, targetPos, targetRadius, shape, effectivePadding),
            MeleeShapeKind.Trapezoid => IsTargetInTrapezoid(attackerPos, direction, targetPos, targetRadius, shape),
            MeleeShapeKind.Wedge => IsTargetInWedge(attackerPos, direction, targetPos, targetRadius, shape),
            _ => CapsuleOverlapsCircle(
                attackerPos,
                direction,
                targetPos,
                targetRadius,
                shape.Offset,
                shape.Length,
                shape.Width,
                shape.LateralOffset,
                shape.TargetRadiusFactor,
                effectivePadding),
        };
    }

    public static Vector2 ResolvePlungeImpactCenter(
        Vector2 origin,
        Vector2 movementDirection,
        in MeleeWeaponShape shape)
    {
        float inputLengthSq = movementDirection.LengthSquared();
        // Input that is too short or not finite leaves the impact at the origin.
        if (inputLengthSq <= PlungeMovementOffsetInputThresholdSq || float.IsNaN(inputLengthSq) || float.IsInfinity(inputLengthSq))
            return origin;

        // Example: Offset 0.5, Length 1.5 and Width 1 give a scale of 2.5. Times 0.32 that is 0.8,
        // which is capped to 0.55.
        float hitboxScale = MathF.Max(
            MeleeGeometry.HitToleranceFraction,
            shape.Offset + shape.Length + shape.Width * 0.5f);
        float offset = MathF.Min(
            PlungeMovementOffsetMax,
            hitboxScale * PlungeMovementOffsetRadiusFraction);
        if (offset <= 0f) return origin;

        // Dividing by the length turns the input into a unit vector, so only the capped offset
        // sets how far the center moves.
        return origin + movementDirection / MathF.Sqrt(inputLengthSq) * offset;
    }

    public static Vector2 ResolvePlungeMotionVector(
        Vector2 physicalBodyDelta,
        Vector2 physicalVelocity,
        Vector2 inputDirection)
    {
        // Real displacement wins over velocity, and velocity wins over input, each with its own
        // threshold. Input is returned without any check, and if it is short
        // ResolvePlungeImpactCenter keeps the origin.
        if (IsUsablePlungeMotionVector(physicalBodyDelta, PlungePhysicalDeltaThresholdSq))
            return physicalBodyDelta;

        if (IsUsablePlungeMotionVector(physicalVelocity, PlungeMovementOffsetInputThresholdSq))
            return physicalVelocity;

        return inputDirection;
    }

    private static bool IsUsablePlungeMotionVector(Vector2 motion, float thresholdSq)
    {
        float lengthSq = motion.LengthSquared();
        return lengthSq > thresholdSq
            && !float.IsNaN(lengthSq)
            && !float.IsInfinity(lengthSq);
    }

    private static bool IsTargetInRadialCircle(
        Vector2 attackerPos,
        Vector2 targetPos,
        float targetRadius,
        in MeleeWeaponShape shape,
        float effectivePadding)
    {
        // Reach ignores direction and covers the full shape extent. Example: Offset 0.5, Length
        // 1.5, Width 1, target radius 0.4 at factor 0.55 and padding 0.1 give 0.5 + 1.5 + 0.5 +
        // 0.22 + 0.1 = 2.82.
        float reach = shape.Offset
            + shape.Length
            + shape.Width * 0.5f
            + MathF.Max(0f, targetRadius) * shape.TargetRadiusFactor
            + effectivePadding;
        float deltaX = targetPos.X - attackerPos.X;
        float deltaY = targetPos.Y - attackerPos.Y;
        return deltaX * deltaX + deltaY * deltaY <= reach * reach;
    }

    /// <summary>
    /// Local trapezoid: a shape mounted at <c>Offset</c> ahead of the origin whose half
    /// width grows linearly from 60% of <c>Width * 0.5</c> at <c>Offset</c> up to the full
    /// <c>Width * 0.5</c> at <c>Offset + Length</c>.
    /// </summary>
    public static bool IsTargetInTrapezoid(
        Vector2 attackerPos,
        Vector2 direction,
        Vector2 targetPos,
        float targetRadius,
        in MeleeWeaponShape shape)
    {
        Vector2 dir = MeleeTelegraphGeometry.NormalizeDirection(direction);
        // A clockwise perpendicular: for dir (0, 1), right is (1, 0).
        Vector2 right = new Vector2(dir.Y, -dir.X);
        Vector2 center = attackerPos + dir * shape.Offset + right * shape.LateralOffset;
        Vector2 toTarget = targetPos - center;

        float along = Vector2.Dot(toTarget, dir);
        float across = Vector2.Dot(toTarget, right);

        // The target's scaled radius plus padding grows every bound; negative inputs are clamped
        // to zero.
        float radiusExpand = MathF.Max(0f, targetRadius) * MathF.Max(0f, shape.TargetRadiusFactor) + MathF.Max(0f, shape.HitPadding);

        if (along < -radiusExpand) return false;
        if (along > shape.Length + radiusExpand) return false;

        // t runs from 0 at the near edge to 1 at full length. A zero length keeps t at 0, so the
        // width stays at 60 percent.
        float t = MathF.Max(0f, MathF.Min(1f, shape.Length > 0f ? along / shape.Length : 0f));
        // Example: Width 1 at half length gives t = 0.5 and a half width of 0.5 × 0.8 = 0.4,
        // before radiusExpand is added.
        float halfWidthAtAlong = (shape.Width * 0.5f) * (0.6f + 0.4f * t);
        float effectiveHalfWidth = halfWidthAtAlong + radiusExpand;

        return MathF.Abs(across) <= effectiveHalfWidth;
    }

    /// <summary>
    /// Forward 60-degree arc wedge. Targets within the padded radius of the wedge
    /// origin always count as inside the hitbox.
    /// </summary>
    public static bool IsTargetInWedge(
        Vector2 attackerPos,
        Vector2 direction,
        Vector2 targetPos,
        float targetRadius,
        in MeleeWeaponShape shape)
    {
        Vector2 dir = MeleeTelegraphGeometry.NormalizeDirection(direction);
        Vector2 right = new Vector2(dir.Y, -dir.X);
        Vector2 center = attackerPos + dir * shape.Offset + right * shape.LateralOffset;
        Vector2 toTarget = targetPos - center;

        float along = Vector2.Dot(toTarget, dir);
        float radiusExpand = MathF.Max(0f, targetRadius) * MathF.Max(0f, shape.TargetRadiusFactor) + MathF.Max(0f, shape.HitPadding);

        if (along < -radiusExpand) return false;
        if (along > shape.Length + radiusExpand) return false;

        // The distance cap rounds off the far end into an arc. Targets within radiusExpand of the
        // center pass at any angle.
        float distance = toTarget.Length();
        if (distance > shape.Length + radiusExpand) return false;
        if (distance <= radiusExpand) return true;

        // The 1e-4 floor prevents a division by zero.
        float cosToTarget = along / MathF.Max(distance, 1e-4f);
        // 30° half-angle (cos30 ≈ 0.866).
        return cosToTarget >= 0.866f;
    }

    public static bool IsTargetInAIMeleeCapsule(
        Vector2 attackerPos,
        Vector2 direction,
        Vector2 targetPos,
        float attackRange,
        float targetRadius)
    {
        return CapsuleOverlapsCircle(
            attackerPos,
            direction,
            targetPos,
            targetRadius,
            slashOffset: AIMeleeOffset,
            slashLength: ResolveAIMeleeLength(attackRange),
            slashWidth: AIMeleeWidth,
            lateralOffset: AIMeleeLateralOffset,
            targetRadiusFactor: 0.55f,
            hitPadding: AIMeleeHitPadding);
    }

    public static float ResolveAIMeleeLength(float attackRange)
    {
        // Example: a range of 3.0 becomes 1.85, and 0.5 becomes 1.10.
        return Math.Clamp(attackRange, AIMeleeMinLength, AIMeleeMaxLength);
    }

    public static float ResolveAIMeleeReach(float attackRange, float targetRadius)
    {
        // Example: range 1.5 and target radius 0.4 give 0.45 + 1.5 + 0.45 + 0.22 + 0.025 = 2.645.
        return AIMeleeOffset
            + ResolveAIMeleeLength(attackRange)
            + AIMeleeOffset
            + MathF.Max(0f, targetRadius) * 0.55f
            + AIMeleeHitPadding;
    }

    /// <summary>
    /// Weapon-profile-aware melee reach used by AI steering. Sword-and-shield and
    /// familiar fall back to the generic AI melee reach; everything else resolves
    /// through its specific shape.
    /// </summary>
    public static float ResolveAIMeleeReach(WeaponType weaponType, float attackRangeOverride, float targetRadius)
    {
        // These two weapons use the caller's range override. All other weapons ignore the override
        // and take reach from their resolved shape.
        if (weaponType == WeaponType.SwordShield || weaponType == WeaponType.Familiar)
            return ResolveAIMeleeReach(attackRangeOverride, targetRadius);

        return MeleeWeaponShapes.Resolve(weaponType).MaxReach(targetRadius);
    }

    public static bool CapsuleOverlapsCircle(
        Vector2 attackerPos,
        Vector2 direction,
        Vector2 targetPos,
        float targetRadius,
        float slashOffset,
        float slashLength,
        float slashWidth,
        float targetRadiusFactor,
        float hitPadding)
    {
        // Forwards with zero lateral offset, so the capsule stays centred on the facing line.
        return CapsuleOverlapsCircle(
            attackerPos,
            direction,
            targetPos,
            targetRadius,
            slashOffset,
            slashLength,
            slashWidth,
            0f,
            targetRadiusFactor,
            hitPadding);
    }

    public static bool CapsuleOverlapsCircle(
        Vector2 attackerPos,
        Vector2 direction,
        Vector2 targetPos,
        float targetRadius,
        float slashOffset,
        float slashLength,
        float slashWidth,
        float lateralOffset,
        float targetRadiusFactor,
        float hitPadding)
    {
        // Fully qualified because this class shares its name with the CombatCore type.
        return CombatCore.Geometry.MeleeGeometry.CapsuleOverlapsCircle(
            attackerPos,
            direction,
            targetPos,
            targetRadius,
            slashOffset,
            slashLength,
            slashWidth,
            lateralOffset,
            targetRadiusFactor,
            hitPadding);
    }
}
