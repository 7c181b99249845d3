/*
 * Computes water height and surface slope at a world XZ point and time as a neutral level plus
 * four travelling sine waves, returning (height, dHeight/dX, dHeight/dZ). Non-finite input, or a
 * phase that overflows, yields the neutral height with zero slope.
 */
using System;
using Stride.Core.Mathematics;

namespace StrideVfxForge.Stride;

/// <summary>
/// Deterministic analytic sampler mirroring the water surface shader semantics.
/// </summary>
public static class ForgeWaterWaveModel
{
    public const float MaximumAnimatedHeight = 0.18f;
    public const float NeutralHeight = 0.09f;

    public static Vector3 Sample(Vector2 worldXZ, float seconds)
    {
        if (!float.IsFinite(worldXZ.X) || !float.IsFinite(worldXZ.Y) || !float.IsFinite(seconds))
            return new Vector3(NeutralHeight, 0, 0);
        var p1 = worldXZ.X * 1.15f + worldXZ.Y * .65f - seconds * 1.1f;
        var p2 = worldXZ.X * -.7f + worldXZ.Y * 1.45f - seconds * .83f + 1.1f;
        var p3 = worldXZ.X * 1.55f + worldXZ.Y * -1.35f - seconds * .47f + 2.4f;
        var p4 = worldXZ.X * 9.7f + worldXZ.Y * 6.3f - seconds * 2.1f;
        if (!float.IsFinite(p1) || !float.IsFinite(p2) || !float.IsFinite(p3) || !float.IsFinite(p4))
            return new Vector3(NeutralHeight, 0, 0);
        var c1 = MathF.Cos(p1);
        var c2 = MathF.Cos(p2);
        var c3 = MathF.Cos(p3);
        var c4 = MathF.Cos(p4);
        var h = NeutralHeight + .042f * MathF.Sin(p1)
            + .023f * MathF.Sin(p2)
            + .009f * MathF.Sin(p3)
            + .003f * MathF.Sin(p4);
        // Each slope coefficient is a wave's amplitude times its X phase factor (or, in slopeZ,
        // its Z factor), e.g. .042 × 1.15 = .0483, which makes these the analytic partial
        // derivatives of h.
        var slopeX = .0483f * c1 - .0161f * c2
            + .01395f * c3 + .0291f * c4;
        var slopeZ = .0273f * c1 + .03335f * c2
            - .01215f * c3 + .0189f * c4;
        // The four amplitudes sum to .077, so h stays between .013 and .167 before the clamp.
        return new Vector3(Math.Clamp(h, 0f, MaximumAnimatedHeight), slopeX, slopeZ);
    }
}
