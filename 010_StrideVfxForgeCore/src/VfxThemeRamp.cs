namespace StrideVfxForge.Core;

/// <summary>Three-stop theme ramp: Core at 0, Mid at 0.5, Tail at 1.</summary>
public sealed record VfxThemeRamp(VfxColor Core, VfxColor Mid, VfxColor Tail)
{
    /// <summary>Linear between the stops; t is clamped to 0..1.</summary>
    public VfxColor Sample(float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        return t <= 0.5f ? VfxMath.Lerp(Core, Mid, t * 2f) : VfxMath.Lerp(Mid, Tail, (t - 0.5f) * 2f);
    }
}
