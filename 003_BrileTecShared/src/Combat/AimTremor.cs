/*
 * Computes a deterministic aim wobble from an entity id and a tick, so the same inputs always give
 * the same angle. OffsetRadians sums two weighted sine layers, each shifted by a per-entity phase
 * from PhaseFor. Apply rotates a 2D direction by that angle.
 */
using System;
using System.Numerics;

namespace BrileTec.Shared.Combat;

/// <summary>
/// Deterministic body tremor used while a bow is held before the release
/// tick. It composes overlapping rhythmic layers.
/// </summary>
public static class AimTremor
{
    private const float PrimaryHz = 1.7f;
    private const float SecondaryHz = 4.3f;
    /// <summary>
    /// The weights sum to 1, so the layer sum stays within ±1 and the offset never exceeds the
    /// amplitude.
    /// </summary>
    private const float PrimaryWeight = 0.62f;
    private const float SecondaryWeight = 0.38f;

    public static float OffsetRadians(int entityId, int tick, float amplitudeDegrees)
        {
            if (amplitudeDegrees <= 0f || !float.IsFinite(amplitudeDegrees)) return 0f;
            // 3.4π and 8.6π below equal 2π times PrimaryHz and SecondaryHz.
            float seconds = tick / 50f;
            float phase = PhaseFor(entityId);
            float layers =
                PrimaryWeight * MathF.Sin(3.4f * MathF.PI * seconds + phase) +
                SecondaryWeight * MathF.Sin(8.6f * MathF.PI * seconds +
                                            phase * PrimaryHz);
            return layers * (amplitudeDegrees * MathF.PI / 180f);
        }

    public static Vector2 Apply(Vector2 direction, int entityId, int tick,
        float amplitudeDegrees)
        {
            float offset = OffsetRadians(entityId, tick, amplitudeDegrees);
            if (offset == 0f) return direction;
            // Near-zero or non-finite vectors are returned unrotated.
            if (direction.LengthSquared() < 1e-8f ||
                !float.IsFinite(direction.LengthSquared())) return direction;
            float sin = MathF.Sin(offset), cos = MathF.Cos(offset);
            return new Vector2(direction.X * cos - direction.Y * sin,
                               direction.X * sin + direction.Y * cos);
        }

    private static float PhaseFor(int entityId)
    {
        unchecked
        {
            uint mixed = (uint)entityId * 0x9E3779B1u;
            // The hash modulo 1024 picks one of 1024 evenly spaced phases in [0, 2π). For example,
            // entity 0 gets phase 0.
            return (mixed % 1024u) / 1024f * (2f * MathF.PI);
        }
    }
}
