/*
 * Gives melee telegraph capsule footprints under this namespace by calling CombatCore's geometry
 * and copying each field of the result into a local readonly struct. The parameterless slash
 * overload uses the same fixed dimensions as MeleeGeometry's default slash hit test, so the drawn
 * telegraph matches the area that lands hits.
 */
using System.Numerics;
using CombatCore.Geometry;

namespace BrileTec.Simulation.Combat;

/// <summary>
/// Stable simulation/client facade for melee telegraph geometry.
/// Downstream game projects should import projection data from CombatCore
/// instead of depending on this BrileTec compatibility namespace.
/// </summary>
public static class MeleeTelegraphGeometry
{
    /// <summary>
    /// An immutable copy of CombatCore's footprint. Every value comes from CombatCore.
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
            float lateralOffset = 0f)
        {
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

    /// <summary>
    /// Offset 0.50, length 2.25, width 0.95 and lateral -0.25 mirror
    /// MeleeGeometry.IsTargetInSlashCapsule.
    /// </summary>
    public static CapsuleFootprint CreateSlashCapsule(Vector2 origin, Vector2 direction)
    {
        return CreateCapsule(
            origin,
            direction,
            offset: 0.50f,
            length: 2.25f,
            width: 0.95f,
            lateralOffset: -0.25f);
    }

    /// <summary>
    /// The shape kind is not consulted, so radial, trapezoid and wedge shapes also get a capsule
    /// footprint.
    /// </summary>
    public static CapsuleFootprint CreateSlashCapsule(
        Vector2 origin,
        Vector2 direction,
        in MeleeWeaponShape shape)
    {
        return CreateCapsule(
            origin,
            direction,
            shape.Offset,
            shape.Length,
            shape.Width,
            shape.LateralOffset);
    }

    public static CapsuleFootprint CreateCapsule(
        Vector2 origin,
        Vector2 direction,
        float offset,
        float length,
        float width)
    {
        // Uses zero lateral offset, so the capsule stays centred on the direction line.
        return CreateCapsule(origin, direction, offset, length, width, 0f);
    }

    public static CapsuleFootprint CreateCapsule(
        Vector2 origin,
        Vector2 direction,
        float offset,
        float length,
        float width,
        float lateralOffset)
    {
        // Fully qualified because this class and its struct share names with the CombatCore types.
        CombatCore.Geometry.MeleeTelegraphGeometry.CapsuleFootprint footprint =
            CombatCore.Geometry.MeleeTelegraphGeometry.CreateCapsule(
                origin,
                direction,
                offset,
                length,
                width,
                lateralOffset);

        // Copies field by field, so a field added to CombatCore's footprint is not carried over
        // unless it is added here as well.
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

    public static Vector2 NormalizeDirection(Vector2 direction)
    {
        return CombatCore.Geometry.MeleeTelegraphGeometry.NormalizeDirection(direction);
    }
}
