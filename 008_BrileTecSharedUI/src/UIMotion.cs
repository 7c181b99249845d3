using System;
using System.Numerics;

namespace BrileTec.Shared.UI;

/// <summary>
/// Timing and easing constants for framework-owned motion. Motion confirms a real interaction
/// or countdown; it never invents frequent decorative movement.
/// </summary>
public static class UIMotion
{
    public const float HoverSeconds = 0.12f;
    public const float OpenSeconds = 0.16f;
    public const float ReplaceSeconds = 0.14f;
    public const float RelocateSeconds = 0.18f;

    public static float Delta(float seconds)
    {
        // Per-frame step is capped at 0.25 seconds so a stall cannot jump motion; NaN or infinite
        // input advances nothing.
        return float.IsFinite(seconds) ? Math.Clamp(seconds, 0f, 0.25f) : 0f;
    }

    public static float Ease(float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        // Smoothstep: zero slope at both ends; t 0.5 gives 0.5, t 0.25 gives 0.15625.
        return t * t * (3f - (2f * t));
    }

    public static float Approach(float value, float target, float dt, float seconds)
    {
        // Rate 4.6 over seconds closes about 99 percent of the gap in that time, since e^-4.6 is
        // about 0.01; the floor stops division by zero.
        float rate = 4.6f / MathF.Max(0.001f, seconds);
        // Exponential approach is frame-rate independent: two half steps equal one full step.
        return value + ((target - value) * (1f - MathF.Exp(-Delta(dt) * rate)));
    }

    public static Vector2 Approach(Vector2 value, Vector2 target, float dt, float seconds)
    {
        float rate = 4.6f / MathF.Max(0.001f, seconds);
        return Vector2.Lerp(value, target, 1f - MathF.Exp(-Delta(dt) * rate));
    }
}
