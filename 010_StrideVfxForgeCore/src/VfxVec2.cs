namespace StrideVfxForge.Core;

/// <summary>Simple 2D vector without UI or Stride dependencies.</summary>
public readonly record struct VfxVec2(float X, float Y)
{
    /// <summary>
    /// Built once; record equality compares components exactly, so a computed vector equals Zero
    /// only if both floats are exactly zero.
    /// </summary>
    public static VfxVec2 Zero { get; } = new(0f, 0f);
    public static VfxVec2 One { get; } = new(1f, 1f);
}
