using System;
using BrileTec.Shared.Networking;

namespace BrileTec.Shared.Validation;

/// <summary>
/// Validates and sanitizes player input before it affects the simulation.
/// Catches NaN/infinity, out-of-bounds placement, and oversized movement vectors.
/// </summary>
public static class InputValidator
{
    /// <summary>
    /// Maximum allowed magnitude for player intent vectors.
    /// </summary>
    public const float MaxInputMagnitude = 1.25f;

    /// <summary>
    /// Validates an input command. Normalizes movement vectors if oversized.
    /// Returns false if the input should be rejected.
    /// </summary>
    public static bool TrySanitize(
        InputCommandPayload input,
        float boundsX, float boundsY,
        out float x, out float y,
        out string? warning)
    {
        // The outs are set before any return, so on rejection x and y hold the raw values and
        // warning says why.
        x = input.X;
        y = input.Y;
        warning = null;

        // Check for NaN or infinity
        if (!IsFinite(x) || !IsFinite(y))
        {
            warning = "non-finite input values";
            return false;
        }

        switch (input.Type)
        {
            case InputCommandType.Move:
            case InputCommandType.Aim:
            {
                // Oversized vectors are scaled to length 1, not to MaxInputMagnitude. Example: (3,
                // 4) becomes (0.6, 0.8), while (1, 0.5) has length about 1.118, stays under 1.25
                // and is left as is.
                if (NormalizeIfNeeded(ref x, ref y, MaxInputMagnitude))
                {
                    warning = "normalized input vector";
                }

                return true;
            }

            case InputCommandType.PlaceTower:
            {
                // Tower placement comes from input.X/Y (world position).
                if (boundsX > 0 && boundsY > 0 &&
                    (MathF.Abs(x) > boundsX || MathF.Abs(y) > boundsY))
                {
                    warning = $"placement out of bounds ({x:F1}, {y:F1})";
                    return false;
                }

                return true;
            }

            default:
                // Other commands carry no vector to validate.
                return true;
        }
    }

    /// <summary>
    /// Scales a direction vector to unit length when it exceeds the given magnitude.
    /// Returns true if the vector was changed.
    /// </summary>
    public static bool NormalizeIfNeeded(ref float x, ref float y, float maxMagnitude)
    {
        var magSq = x * x + y * y;
        if (magSq > maxMagnitude * maxMagnitude)
        {
            var mag = MathF.Sqrt(magSq);
            // Guards against dividing by a near-zero length; this branch is only reached when
            // maxMagnitude itself is about zero or less.
            if (mag > 0.0001f)
            {
                x = x / mag;
                y = y / mag;
            }
            else
            {
                x = 0;
                y = 0;
            }
            return true;
        }
        return false;
    }

    public static bool IsFinite(float value) =>
        !float.IsNaN(value) && !float.IsInfinity(value);
}
