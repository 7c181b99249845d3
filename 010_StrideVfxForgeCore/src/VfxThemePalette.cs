/*
 * Maps each VfxTheme to a fixed three-color ramp built from literal RGBA values, with no state
 * kept between calls. In every ramp the first color is the most opaque (alpha 0.82 to 0.94), the
 * second is partly opaque (0.56 to 0.72), and the third has alpha 0.
 */
namespace StrideVfxForge.Core;

/// <summary>
/// Static and field-free, so calls are independent and results depend only on the theme argument.
/// </summary>
public static class VfxThemePalette
{
    /// <summary>
    /// Builds a new VfxThemeRamp on each call. Fire, for example, goes from a light orange through
    /// a deep orange to a dark red at zero alpha. Any value without its own arm, including an
    /// undefined enum value, takes the grey discard arm.
    /// </summary>
    public static VfxThemeRamp For(VfxTheme theme) => theme switch
    {
        VfxTheme.Fire => new VfxThemeRamp(new VfxColor(1.00f, 0.74f, 0.30f, 0.86f), new VfxColor(0.95f, 0.36f, 0.12f, 0.70f), new VfxColor(0.30f, 0.06f, 0.00f, 0f)),
        VfxTheme.Frost => new VfxThemeRamp(new VfxColor(0.68f, 0.92f, 1.00f, 0.90f), new VfxColor(0.38f, 0.70f, 1.00f, 0.66f), new VfxColor(0.08f, 0.20f, 0.42f, 0f)),
        VfxTheme.Nature => new VfxThemeRamp(new VfxColor(0.62f, 1.00f, 0.64f, 0.88f), new VfxColor(0.28f, 0.76f, 0.38f, 0.64f), new VfxColor(0.05f, 0.24f, 0.08f, 0f)),
        VfxTheme.Poison => new VfxThemeRamp(new VfxColor(0.70f, 1.00f, 0.32f, 0.88f), new VfxColor(0.38f, 0.74f, 0.18f, 0.64f), new VfxColor(0.10f, 0.22f, 0.03f, 0f)),
        VfxTheme.Shadow => new VfxThemeRamp(new VfxColor(0.82f, 0.56f, 1.00f, 0.88f), new VfxColor(0.48f, 0.24f, 0.84f, 0.64f), new VfxColor(0.10f, 0.04f, 0.24f, 0f)),
        VfxTheme.Holy => new VfxThemeRamp(new VfxColor(1.00f, 0.96f, 0.68f, 0.90f), new VfxColor(1.00f, 0.78f, 0.34f, 0.66f), new VfxColor(0.38f, 0.24f, 0.04f, 0f)),
        VfxTheme.Arcane => new VfxThemeRamp(new VfxColor(0.62f, 0.82f, 1.00f, 0.90f), new VfxColor(0.36f, 0.54f, 0.96f, 0.66f), new VfxColor(0.12f, 0.18f, 0.42f, 0f)),
        VfxTheme.Lightning => new VfxThemeRamp(new VfxColor(0.90f, 0.99f, 1.00f, 0.94f), new VfxColor(0.30f, 0.80f, 1.00f, 0.72f), new VfxColor(0.08f, 0.20f, 0.58f, 0f)),
        VfxTheme.Steel => new VfxThemeRamp(new VfxColor(0.94f, 0.95f, 0.98f, 0.92f), new VfxColor(0.52f, 0.55f, 0.62f, 0.68f), new VfxColor(0.12f, 0.13f, 0.16f, 0f)),
        VfxTheme.Radiance => new VfxThemeRamp(new VfxColor(1.00f, 0.97f, 0.82f, 0.94f), new VfxColor(1.00f, 0.62f, 0.18f, 0.72f), new VfxColor(0.34f, 0.10f, 0.00f, 0f)),
        VfxTheme.Vital => new VfxThemeRamp(new VfxColor(0.78f, 1.00f, 0.72f, 0.90f), new VfxColor(0.86f, 0.78f, 0.26f, 0.68f), new VfxColor(0.14f, 0.26f, 0.06f, 0f)),
        _ => new VfxThemeRamp(new VfxColor(0.88f, 0.90f, 0.92f, 0.82f), new VfxColor(0.58f, 0.64f, 0.70f, 0.56f), new VfxColor(0.16f, 0.18f, 0.22f, 0f)),
    };
}
