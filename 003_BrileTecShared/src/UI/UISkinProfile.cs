/*
 * Describes a UI skin as a set of font, scale and chrome alpha values, and provides named presets.
 * The constructor normalizes every input, so a constructed profile holds a non-blank name, sizes
 * and scales at or above fixed floors, alphas in 0–1, and a DPI range inside 0.5–2 whose maximum
 * is never below its minimum. ComputeDpiScale turns a display size into a scale factor relative to
 * a 1920×1080 baseline, limited to the profile's DPI range.
 */
namespace BrileTec.Shared.UI;

public readonly struct UISkinProfile
{
    private const float BaselineWidth = 1920f;
    private const float BaselineHeight = 1080f;

    public string Name { get; }
    public float BaseFontSize { get; }
    public float FontScale { get; }
    public float StyleScale { get; }
    public float MinDpiScale { get; }
    public float MaxDpiScale { get; }
    public bool EnhancedChrome { get; }
    public float ShadowAlpha { get; }
    public float FocusGlowAlpha { get; }
    public float HeaderGradientAlpha { get; }
    public float EdgeBorderAlpha { get; }

    public UISkinProfile(
        string name,
        float baseFontSize,
        float fontScale,
        float styleScale,
        float minDpiScale,
        float maxDpiScale,
        bool enhancedChrome,
        float shadowAlpha,
        float focusGlowAlpha,
        float headerGradientAlpha,
        float edgeBorderAlpha)
    {
        // A null, empty or whitespace-only name becomes "Default".
        Name = string.IsNullOrWhiteSpace(name) ? "Default" : name;
        // Only lower bounds apply: a base font size below 10 becomes 10 and scales below 0.5
        // become 0.5, with no upper limit.
        BaseFontSize = Math.Max(10f, baseFontSize);
        FontScale = Math.Max(0.5f, fontScale);
        StyleScale = Math.Max(0.5f, styleScale);
        MinDpiScale = Math.Clamp(minDpiScale, 0.5f, 2f);
        // Clamped to 0.5–2 and then raised to at least MinDpiScale, so an inverted pair such as
        // min 0.9 and max 0.7 collapses to 0.9–0.9. This keeps Math.Clamp in ComputeDpiScale from
        // receiving a maximum below its minimum, which would make it throw.
        MaxDpiScale = Math.Max(MinDpiScale, Math.Clamp(maxDpiScale, 0.5f, 2f));
        EnhancedChrome = enhancedChrome;
        ShadowAlpha = Math.Clamp(shadowAlpha, 0f, 1f);
        FocusGlowAlpha = Math.Clamp(focusGlowAlpha, 0f, 1f);
        HeaderGradientAlpha = Math.Clamp(headerGradientAlpha, 0f, 1f);
        EdgeBorderAlpha = Math.Clamp(edgeBorderAlpha, 0f, 1f);
    }

    /// <summary>
    /// Blends the width and height ratios 65/35, giving width more weight. A 1280×1024 display
    /// gives 0.667×0.65 + 0.948×0.35 ≈ 0.765, which ClientStandardWindow raises to 0.92; 3840×2160
    /// gives 2.0, which it caps at 1.35.
    /// </summary>
    public float ComputeDpiScale(float displayWidth, float displayHeight)
    {
        // A zero or negative size returns 1 without applying the profile's DPI range.
        if (displayWidth <= 0f || displayHeight <= 0f)
            return 1f;

        var widthScale = displayWidth / BaselineWidth;
        var heightScale = displayHeight / BaselineHeight;
        var weightedScale = (widthScale * .65f) + (heightScale * .35f);
        return Math.Clamp(weightedScale, MinDpiScale, MaxDpiScale);
    }
}

public static class UISkinProfiles
{
    /// <summary>
    /// Each preset is created once when the class initializes and, being a struct, is returned as a
    /// copy.
    /// </summary>
    public static UISkinProfile ClientStandardWindow { get; } = new(
        name: "ClientStandardWindow",
        baseFontSize: 22f,
        fontScale: 1.0f,
        styleScale: 1.0f,
        minDpiScale: 0.92f,
        maxDpiScale: 1.35f,
        enhancedChrome: true,
        shadowAlpha: .14f,
        focusGlowAlpha: .28f,
        headerGradientAlpha: .08f,
        edgeBorderAlpha: .36f);

    /// <summary>
    /// Another name for ClientStandardWindow that returns the same settings, including the name
    /// "ClientStandardWindow".
    /// </summary>
    public static UISkinProfile ClientPolished => ClientStandardWindow;

    public static UISkinProfile ClientStaticWindow { get; } = new(
        name: "ClientStaticWindow",
        baseFontSize: 20f,
        fontScale: 1.0f,
        styleScale: 0.98f,
        minDpiScale: 0.92f,
        maxDpiScale: 1.30f,
        enhancedChrome: true,
        shadowAlpha: .12f,
        focusGlowAlpha: .20f,
        headerGradientAlpha: .05f,
        edgeBorderAlpha: .32f);

    public static UISkinProfile ClientPlayerWindow { get; } = new(
        name: "ClientPlayerWindow",
        baseFontSize: 20f,
        fontScale: 1.0f,
        styleScale: 1.0f,
        minDpiScale: 0.92f,
        maxDpiScale: 1.32f,
        enhancedChrome: true,
        shadowAlpha: .12f,
        focusGlowAlpha: .24f,
        headerGradientAlpha: .07f,
        edgeBorderAlpha: .34f);

    /// <summary>
    /// Apart from its name, this preset has the same values as ClientStaticWindow.
    /// </summary>
    public static UISkinProfile ClientToolWindow { get; } = new(
        name: "ClientToolWindow",
        baseFontSize: 20f,
        fontScale: 1.0f,
        styleScale: 0.98f,
        minDpiScale: 0.92f,
        maxDpiScale: 1.30f,
        enhancedChrome: true,
        shadowAlpha: .12f,
        focusGlowAlpha: .20f,
        headerGradientAlpha: .05f,
        edgeBorderAlpha: .32f);

    public static UISkinProfile HudPanel { get; } = new(
        name: "HudPanel",
        baseFontSize: 20f,
        fontScale: 1.0f,
        styleScale: 1.0f,
        minDpiScale: 0.92f,
        maxDpiScale: 1.35f,
        enhancedChrome: true,
        shadowAlpha: .18f,
        focusGlowAlpha: .24f,
        headerGradientAlpha: .14f,
        edgeBorderAlpha: .38f);

    /// <summary>
    /// The only preset with enhancedChrome off; it also has the smallest base font and the
    /// narrowest DPI range, 0.85–1.15.
    /// </summary>
    public static UISkinProfile SimulationCompact { get; } = new(
        name: "SimulationCompact",
        baseFontSize: 16f,
        fontScale: 1.0f,
        styleScale: 0.96f,
        minDpiScale: 0.85f,
        maxDpiScale: 1.15f,
        enhancedChrome: false,
        shadowAlpha: .08f,
        focusGlowAlpha: .35f,
        headerGradientAlpha: .10f,
        edgeBorderAlpha: .24f);
}
