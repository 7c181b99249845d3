namespace StrideVfxForge.Core;

/// <summary>
/// A dynamic light. Its intensity is PeakIntensity times the IntensityCurve (1 when empty), with
/// optional flicker and a periodic pulse; the colour runs to EndColor when one is set.
/// </summary>
public sealed record LightLayerSpec
{
    public VfxLightKind Kind { get; init; } = VfxLightKind.Point;
    public VfxColor Color { get; init; } = VfxColor.White;
    public VfxColor? EndColor { get; init; }
    public float PeakIntensity { get; init; } = 1f;
    public float Radius { get; init; } = 4f;
    public float SpotInnerAngleDegrees { get; init; } = 20f;
    public float SpotOuterAngleDegrees { get; init; } = 35f;
    public List<VfxFloatKey> IntensityCurve { get; init; } = new();
    public VfxCurveEase IntensityCurveEase { get; init; } = VfxCurveEase.Linear;
    public float FlickerAmount { get; init; }
    public VfxLightPulse PulseShape { get; init; } = VfxLightPulse.None;
    public float PulseFrequencyHz { get; init; } = 1f;
    public float PulseDepth { get; init; } = 0.5f;
}
