using System.Collections.Concurrent;
using System.Collections.Generic;

namespace StrideVfxForge.Core;

/// <summary>
/// Per-frame visual metrics (grading / composition / color as scalars).
/// </summary>
public sealed record VfxFrameQuality(
    int Width, int Height,
    double MeanLuminance, double RmsContrast, double MichelsonContrast,
    double Colorfulness, double MeanSaturation, double SaturationSpread, double HueHarmony,
    double EdgeStrength, double HardEdgeRatio, double Coverage,
    double HighlightClipFraction, double FocalX, double FocalY, double FocalConcentration,
    IReadOnlyList<int> LumaHistogram);
