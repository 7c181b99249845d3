/*
 * Runs the simulation's hit tests for melee attacks on the horizontal plane, where a Vector2's Y
 * component stands for world Z. IsTargetInSlashCapsule picks a test by weapon shape kind: radial
 * circle, trapezoid, wedge, or a capsule by default. The capsule tests hand off to the shared
 * CombatCore geometry. The AI helpers fix offset, width and padding to the AIMelee constants and
 * clamp length from the attack range. The plunge helpers choose a motion vector, preferring
 * measured body movement, then velocity, then input. They then shift the impact centre along that
 * vector by a bounded amount.
 */
using CombatCore.Attacks;
using System;
using System.Numerics;

namespace BrileTec.Simulation.Combat;

/// <summary>
/// シミュレーション権威側の近接幾何判定の正本。
/// </summary>
public static class MeleeGeometry
{
    public const float AIMeleeOffset = 0.45F;
    public const float AIMeleeWidth = 0.9F;
    public const float AIMeleeLateralOffset = -0.18F;
    public const float AIMeleeTargetRadiusFactor = 0.55F;
    public const float AIMeleeHitPadding = 0.025F;
    public const float AIMeleeMinLength = 1.1F;
    public const float AIMeleeMaxLength = 1.85F;
    public const float PlungeMovementOffsetMax = 0.55F;
    public const float PlungeMovementOffsetRadiusFraction = 0.32F;
    public const float PlungeMovementOffsetInputThresholdSq = 0.0025F;
    public const float PlungePhysicalDeltaThresholdSq = 0.000025F;
    public const float HitToleranceBonus = 1.05F;
    public const float HitToleranceFraction = 0.05F;

    public static Vector2 NormalizeDirection(Vector2 direction)
    {
        return MeleeTelegraphGeometry.NormalizeDirection(direction);
    }

    public static Vector3 ResolveFacingToTarget(
        Vector3 origin,
        Vector3 targetPosition,
        Vector3 facingFallback)
    {
        var delta = targetPosition - origin;
        delta.Y = 0F;
        // Uses the fallback facing when the target is within about 0.01 units horizontally, so a
        // near-zero vector is never normalized.
        return delta.LengthSquared() > 0.0001F ? Vector3.Normalize(delta) : facingFallback;
    }

    /// <summary>
    /// Without a weapon shape, the slash uses fixed capsule sizes that match
    /// MeleeTelegraphGeometry.CreateSlashCapsule's defaults, so the hit area and the telegraph line
    /// up.
    /// </summary>
    public static bool IsTargetInSlashCapsule(
        Vector2 attackerPos,
        Vector2 direction,
        Vector2 targetPos,
        float targetRadius)
    {
        return CapsuleOverlapsCircle(
            attackerPos,
            direction,
            targetPos,
            targetRadius,
            slashOffset: 0.5F,
            slashLength: 2.25F,
            slashWidth: 0.95F,
            lateralOffset: -0.25F,
            targetRadiusFactor: 0.55F,
            hitPadding: AIMeleeHitPadding);
    }

    public static bool IsTargetInSlashCapsule(
        Vector2 attackerPos,
        Vector2 direction,
        Vector2 targetPos,
        float targetRadius,
        in MeleeWeaponShape shape)
    {
        // Tolerance grows with weapon size: Length 2 and Width 1 give (2 + 0.5) * 0.05 = 0.125 of
        // extra padding. Only the radial and capsule branches receive this widened padding. The
        // trapezoid and wedge tests read shape.HitPadding themselves.
        var tolerance = (shape.Length + shape.Width * 0.5F) * HitToleranceFraction;
        var effectivePadding = shape.HitPadding + tolerance;
        return shape.Kind switch
        {
            MeleeShapeKind.Radial =>
                IsTargetInRadialCircle(attackerPos, targetPos, targetRadius, in shape, effectivePadding),
            MeleeShapeKind.Trapezoid =>
                IsTargetInTrapezoid(attackerPos, direction, targetPos, targetRadius, in shape),
            MeleeShapeKind.Wedge =>
                IsTargetInWedge(attackerPos, direction, targetPos, targetRadius, in shape),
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
        float inputLenSq = movementDirection.LengthSquared();
        // Small or invalid movement (squared length at or below 0.0025, NaN, or infinite) leaves
        // the impact at the origin.
        if (inputLenSq <= PlungeMovementOffsetInputThresholdSq || float.IsNaN(inputLenSq) || float.IsInfinity(inputLenSq))
        {
            return origin;
        }

        // Reach is floored at 0.05, and the shift is the smaller of 0.55 and 32% of reach.
        // Example: Offset 0.3, Length 1 and Width 0.4 give reach 1.5 and a shift of 0.48.
        float combatReach = MathF.Max(HitToleranceFraction, shape.Offset + shape.Length + (shape.Width * 0.5F));
        float magnitude = MathF.Min(PlungeMovementOffsetMax, combatReach * PlungeMovementOffsetRadiusFraction);
        if (magnitude <= 0F)
        {
            return origin;
        }

        // Dividing by the length keeps only the direction of movement, so its speed does not
        // change the shift.
        return origin + ((movementDirection / MathF.Sqrt(inputLenSq)) * magnitude);
    }

    public static Vector2 ResolvePlungeMotionVector(
        Vector2 physicalBodyDelta,
        Vector2 physicalVelocity,
        Vector2 inputDirection)
    {
        // The body-delta threshold is far smaller than the velocity threshold, so even slight real
        // displacement takes priority over velocity and input.
        if (IsUsablePlungeMotionVector(physicalBodyDelta, PlungePhysicalDeltaThresholdSq))
        {
            return physicalBodyDelta;
        }

        if (IsUsablePlungeMotionVector(physicalVelocity, PlungeMovementOffsetInputThresholdSq))
        {
            return physicalVelocity;
        }

        return inputDirection;
    }

    private static bool IsUsablePlungeMotionVector(Vector2 motion, float thresholdSq)
    {
        var lengthSq = motion.LengthSquared();
        return lengthSq > thresholdSq && !float.IsNaN(lengthSq) && !float.IsInfinity(lengthSq);
    }

    private static bool IsTargetInRadialCircle(
        Vector2 attackerPos,
        Vector2 targetPos,
        float targetRadius,
        in MeleeWeaponShape shape,
        float effectivePadding)
    {
        // Example: Offset 0.5, Length 1, Width 0.6, and a target of radius 0.4 with factor 0.5 and
        // padding 0.1 give a reach of 2.1. The test compares squared values.
        float reach = shape.Offset + shape.Length + (shape.Width * 0.5F)
            + (MathF.Max(0F, targetRadius) * shape.TargetRadiusFactor) + effectivePadding;
        float dx = targetPos.X - attackerPos.X;
        float dz = targetPos.Y - attackerPos.Y;
        return (dx * dx) + (dz * dz) <= reach * reach;
    }

    /// <summary>
    /// 柄近傍が narrow で先端が width まで拡がる台形で、先端が厚い見た目と判定を一致させる。
    /// </summary>
    public static bool IsTargetInTrapezoid(
        Vector2 attackerPos,
        Vector2 direction,
        Vector2 targetPos,
        float targetRadius,
        in MeleeWeaponShape shape)
    {
        var forward = MeleeTelegraphGeometry.NormalizeDirection(direction);
        // The perpendicular axis is (y, -x). The shape origin moves along it by LateralOffset
        // before the target is split into forward and lateral components.
        var lateralAxis = new Vector2(forward.Y, -forward.X);
        var origin = attackerPos + forward * shape.Offset + lateralAxis * shape.LateralOffset;
        var relative = targetPos - origin;
        var forwardAmount = Vector2.Dot(relative, forward);
        var lateralAmount = Vector2.Dot(relative, lateralAxis);

        float effectiveRadius = MathF.Max(0F, targetRadius) * MathF.Max(0F, shape.TargetRadiusFactor) + MathF.Max(0F, shape.HitPadding);
        // The target is inflated by its scaled radius plus padding, so it can overlap slightly
        // behind the origin or past the tip.
        if (forwardAmount < -effectiveRadius || forwardAmount > shape.Length + effectiveRadius)
        {
            return false;
        }

        // (0..1) の進行率に応じて柄近傍の幅から先端の幅まで広げる。
        float progress = MathF.Max(0F, MathF.Min(1F, shape.Length > 0F ? forwardAmount / shape.Length : 0F));
        // The half-width grows from 60% at the origin to 100% at the tip. Example: Width 1, Length
        // 2 and a target 1 unit forward give progress 0.5 and a half-width of 0.4.
        float halfWidthAtPoint = (shape.Width * 0.5F) * (0.6F + 0.4F * progress);
        float lateralLimit = halfWidthAtPoint + effectiveRadius;
        return MathF.Abs(lateralAmount) <= lateralLimit;
    }

    /// <summary>
    /// 扇形（Wedge）の判定。中心角≒60°の扇型を想定する。
    /// </summary>
    public static bool IsTargetInWedge(
        Vector2 attackerPos,
        Vector2 direction,
        Vector2 targetPos,
        float targetRadius,
        in MeleeWeaponShape shape)
    {
        var forward = MeleeTelegraphGeometry.NormalizeDirection(direction);
        var lateralAxis = new Vector2(forward.Y, -forward.X);
        var origin = attackerPos + forward * shape.Offset + lateralAxis * shape.LateralOffset;
        var relative = targetPos - origin;
        var forwardAmount = Vector2.Dot(relative, forward);

        float effectiveRadius = MathF.Max(0F, targetRadius) * MathF.Max(0F, shape.TargetRadiusFactor) + MathF.Max(0F, shape.HitPadding);
        // Targets behind the origin by more than the inflated radius are rejected before the angle
        // test.
        if (forwardAmount < -effectiveRadius || forwardAmount > shape.Length + effectiveRadius)
        {
            return false;
        }

        float distance = relative.Length();
        // The far boundary is an arc at Length plus the inflated radius, measured from the offset
        // origin, not from the attacker.
        if (distance > shape.Length + effectiveRadius)
        {
            return false;
        }

        if (distance <= effectiveRadius)
        {
            return true; // 原点に近接（エピセンター）直撃
        }

        // 30° （cos30° ≈ 0.866）以内かどうか
        const float MinCosAngle = 0.866F;
        // The angle is measured from the shape origin, and the 0.0001 floor guards the division.
        float cosAngle = forwardAmount / MathF.Max(distance, 0.0001F);
        return cosAngle >= MinCosAngle;
    }

    public static bool IsTargetInAIMeleeCapsule(
        Vector2 attackerPos,
        Vector2 direction,
        Vector2 targetPos,
        float attackRange,
        float targetRadius)
    {
        // Capsule length comes from the clamped attack range, so ranges below 1.1 or above 1.85
        // use those bounds.
        return CapsuleOverlapsCircle(
            attackerPos,
            direction,
            targetPos,
            targetRadius,
            slashOffset: AIMeleeOffset,
            slashLength: ResolveAIMeleeLength(attackRange),
            slashWidth: AIMeleeWidth,
            lateralOffset: AIMeleeLateralOffset,
            targetRadiusFactor: AIMeleeTargetRadiusFactor,
            hitPadding: AIMeleeHitPadding);
    }

    /// <summary>
    /// attackRange を AI 近接判定長の下限〜上限に収める。
    /// </summary>
    public static float ResolveAIMeleeLength(float attackRange)
    {
        return Math.Clamp(attackRange, AIMeleeMinLength, AIMeleeMaxLength);
    }

    public static float ResolveAIMeleeReach(float attackRange, float targetRadius)
    {
        return AIMeleeOffset
            + ResolveAIMeleeLength(attackRange)
            + AIMeleeOffset
            + (MathF.Max(0F, targetRadius) * AIMeleeTargetRadiusFactor)
            + AIMeleeHitPadding;
    }

    public static float ResolveAIMeleeReach(WeaponType weaponType, float attackRangeOverride, float targetRadius)
    {
        // Unarmed and magical attacks use the AI capsule sized by the override range. Other weapon
        // types use the maximum reach of their registered weapon shape.
        if (weaponType is WeaponType.Unarmed or WeaponType.Magical)
        {
            return ResolveAIMeleeReach(attackRangeOverride, targetRadius);
        }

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
        // This overload passes a lateral offset of 0, which keeps the capsule centred on the
        // facing line.
        return CapsuleOverlapsCircle(
            attackerPos,
            direction,
            targetPos,
            targetRadius,
            slashOffset,
            slashLength,
            slashWidth,
            0F,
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
        // Every capsule test in this class ends here in the shared CombatCore implementation, so
        // changing that implementation changes all of them.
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
