using System;
using System.Numerics;

namespace BrileTec.Shared.Combat;

/// <summary>
/// The exact physical handoff from a held bow to its projectile. It is
/// snapshot data rather than duplicated GamePresentation semantics, but
/// BrileTec.Shared is GameAgent.Abstractions-free.
/// </summary>
public readonly record struct BowReleaseFrame(
    System.Numerics.Vector3 Center,
    System.Numerics.Vector3 Direction,
    int ReleaseTick)
{
    /// <summary>The arrow's full nock-to-tip length.</summary>
    public const float ArrowLength = 1.7f;
    /// <summary>
    /// Nock and Tip are exactly ArrowLength apart only when Direction is unit length, which IsValid
    /// checks.
    /// </summary>
    public System.Numerics.Vector3 Nock => Center - Direction * (ArrowLength * 0.5f);
    public System.Numerics.Vector3 Tip => Center + Direction * (ArrowLength * 0.5f);

    /// <summary>Cross-section scale of the arrow at release.</summary>
    public const float CrossSectionScale = 0.86f;
    /// <summary>Forward travel of the hand and nock at release.</summary>
    public const float DrawTravel = 0.3f;

    public bool IsValid =>
        ReleaseTick >= 0 &&
        float.IsFinite(Center.X) && float.IsFinite(Center.Y) &&
        float.IsFinite(Center.Z) && float.IsFinite(Direction.LengthSquared()) &&
        MathF.Abs(Direction.LengthSquared() - 1f) < 0.001f;

    /// <summary>
    /// Aim error for a roll already derived from inputs. The lower half of
    /// rolls flies straight; the upper half errs between 2 and 6 degrees,
    /// to one side in its first quarter and to the other in its last.
    /// </summary>
    public static float ResolveAimErrorDegrees(float roll)
    {
        // The clamp keeps the roll below 1, so t stays under 1 and the error stays under 6
        // degrees.
        roll = Math.Clamp(roll, 0f, MathF.BitDecrement(1f));
        if (roll < 0.5f) return 0f;
        // For example, roll 0.6 gives t 0.2 and -3.6 degrees, and roll 0.9 gives t 0.8 and +4.4
        // degrees.
        float t = (roll - 0.5f) * 2f;
        if (t < 0.5f) return -(2f + t * 8f);
        // At roll 0.75 the result jumps from nearly -6 to +2.
        return 2f + (t - 0.5f) * 8f;
    }
}
