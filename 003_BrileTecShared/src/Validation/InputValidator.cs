/*
 * Checks and cleans the coordinates of an incoming input command before they are used. Non-finite
 * values are rejected first. Over-long Move and SkillChannelAim vectors are then rescaled through
 * NormalizeIfNeeded, and PlaceTower positions outside symmetric bounds are rejected.
 */
using System.Numerics;
using BrileTec.Shared.Networking;

namespace BrileTec.Shared.Validation;

public static class InputValidator
{
    /// <summary>
    /// Length limit for Move and SkillChannelAim vectors; NormalizeIfNeeded compares against its
    /// square, 1.5625.
    /// </summary>
    public const float MaxInputMagnitude = 1.25f;

    /// <summary>
    /// Returns false only for NaN or infinite values or for an out-of-bounds placement. A true
    /// result can still carry a warning when the vector was rescaled. Types other than Move, SkillChannelAim
    /// and PlaceTower pass unchanged.
    /// </summary>
    public static bool TrySanitize(InputCommandPayload input, float boundsX, float boundsY, out float x, out float y, out string? warning)
    {
        x = input.X;
        y = input.Y;
        warning = null;

        // Runs before the type switch so no branch sees NaN or infinity; x and y already hold the
        // raw values even when false is returned.
        if (!IsFinite(x) || !IsFinite(y))
        {
            warning = "non-finite input values";
            return false;
        }

        switch (input.Type)
        {
            case InputCommandType.Move:
            case InputCommandType.SkillChannelAim:
                if (NormalizeIfNeeded(ref x, ref y, MaxInputMagnitude))
                {
                    warning = "normalized input vector";
                }
                return true;
            case InputCommandType.PlaceTower:
                // The bounds check is skipped when either bound is zero or negative, so such
                // bounds leave placement unrestricted.
                if (boundsX > 0 && boundsY > 0)
                {
                    // Bounds are symmetric around zero: with boundsX 50, both x = 60 and x = -60
                    // are rejected.
                    if (MathF.Abs(x) > boundsX || MathF.Abs(y) > boundsY)
                    {
                        warning = $"placement out of bounds ({x:F1}, {y:F1})";
                        return false;
                    }
                }
                return true;
            default:
                return true;
        }
    }

    public static bool NormalizeIfNeeded(ref float x, ref float y, float maxMagnitude)
    {
        // Comparing squared lengths avoids a square root for the common in-range case; (1, 0.5)
        // gives 1.25, under 1.5625, and is left as is.
        float magnitudeSquared = x * x + y * y;
        if (magnitudeSquared > maxMagnitude * maxMagnitude)
        {
            // A vector over the limit is scaled to unit length, not to maxMagnitude: (3, 4) has
            // magnitude 5 and becomes (0.6, 0.8).
            float magnitude = MathF.Sqrt(magnitudeSquared);
            if (magnitude > 0.0001f)
            {
                x /= magnitude;
                y /= magnitude;
            }
            else
            {
                // Reachable only when the magnitude of maxMagnitude is below 0.0001, for example
                // zero; the vector is zeroed so the division is never done on a near-zero length.
                x = 0;
                y = 0;
            }
            return true;
        }
        return false;
    }

    public static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}
