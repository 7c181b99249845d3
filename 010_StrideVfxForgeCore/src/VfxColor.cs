namespace StrideVfxForge.Core;

/// <summary>
/// Linear RGBA colour without Stride dependency. Channels may exceed 1 for HDR tints; alpha
/// defaults to 1 when only RGB is given.
/// </summary>
public readonly record struct VfxColor(float R, float G, float B, float A = 1f)
{
    public static VfxColor White { get; } = new(1f, 1f, 1f, 1f);
    public static VfxColor Transparent { get; } = new(0f, 0f, 0f, 0f);

    /// <summary>Every channel limited to 0..1.</summary>
    public VfxColor Clamp() => new(Math.Clamp(R, 0f, 1f), Math.Clamp(G, 0f, 1f), Math.Clamp(B, 0f, 1f), Math.Clamp(A, 0f, 1f));
}
