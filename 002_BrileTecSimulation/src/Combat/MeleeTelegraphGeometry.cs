/*
 * Builds capsule footprints for melee telegraphs by calling the CombatCore geometry and copying
 * the result into this namespace's own CapsuleFootprint value. The overloads fill in the default
 * slash sizes, a weapon shape's sizes, or a zero lateral offset. The default slash sizes are the
 * same ones MeleeGeometry uses for its shape-less hit test. The telegraph and the hit area match
 * only while both sets of numbers agree.
 */
using System.Numerics;

namespace BrileTec.Simulation.Combat;

/// <summary>
/// シミュレーション側の近接攻撃予兆の幾何計算。
/// </summary>
public static class MeleeTelegraphGeometry
{
    public static CapsuleFootprint CreateSlashCapsule(Vector2 origin, Vector2 direction)
    {
        return CreateCapsule(origin, direction, 0.5F, 2.25F, 0.95F, -0.25F);
    }

    public static CapsuleFootprint CreateSlashCapsule(Vector2 origin, Vector2 direction, in MeleeWeaponShape shape)
    {
        return CreateCapsule(origin, direction, shape.Offset, shape.Length, shape.Width, shape.LateralOffset);
    }

    public static CapsuleFootprint CreateCapsule(Vector2 origin, Vector2 direction, float offset, float length, float width)
    {
        return CreateCapsule(origin, direction, offset, length, width, 0F);
    }

    public static CapsuleFootprint CreateCapsule(Vector2 origin, Vector2 direction, float offset, float length, float width, float lateralOffset)
    {
        var footprint = CombatCore.Geometry.MeleeTelegraphGeometry.CreateCapsule(origin, direction, offset, length, width, lateralOffset);
        // Copies the footprint field by field, so any field added to the CombatCore footprint is
        // not carried over unless it is also added here.
        return new CapsuleFootprint(
            footprint.Start,
            footprint.End,
            footprint.Center,
            footprint.Direction,
            footprint.Offset,
            footprint.Radius,
            footprint.SegmentLength,
            footprint.TotalLength,
            footprint.Yaw,
            footprint.LateralOffset);
    }

    /// <summary>
    /// This is the same normalization MeleeGeometry uses, so telegraphs and hit tests agree on
    /// facing.
    /// </summary>
    public static Vector2 NormalizeDirection(Vector2 direction)
    {
        return CombatCore.Geometry.MeleeTelegraphGeometry.NormalizeDirection(direction);
    }

    /// <summary>
    /// Immutable description of a capsule running from Start to End with the given Radius. It also
    /// carries the centre, direction, lengths, yaw and offsets as CombatCore reported them.
    /// </summary>
    public readonly struct CapsuleFootprint
    {
        public CapsuleFootprint(
            Vector2 start,
            Vector2 end,
            Vector2 center,
            Vector2 direction,
            float offset,
            float radius,
            float segmentLength,
            float totalLength,
            float yaw,
            float lateralOffset = 0F)
        {
            // LateralOffset defaults to 0 for callers that build a centred capsule.
            Start = start;
            End = end;
            Center = center;
            Direction = direction;
            Offset = offset;
            Radius = radius;
            SegmentLength = segmentLength;
            TotalLength = totalLength;
            Yaw = yaw;
            LateralOffset = lateralOffset;
        }

        public Vector2 Start { get; }

        public Vector2 End { get; }

        public Vector2 Center { get; }

        public Vector2 Direction { get; }

        public float Offset { get; }

        public float Radius { get; }

        public float SegmentLength { get; }

        public float TotalLength { get; }

        public float Yaw { get; }

        public float LateralOffset { get; }
    }
}
