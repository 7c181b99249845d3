/*
 * Holds immutable per-frame image statistics, and an effect cue with a position, direction and
 * quality tier whose optional labels fall back to the effect id.
 */
using System.Text.Json.Serialization;
namespace StrideVfxForge.Core;
public sealed record FrameMetrics(int Width, int Height, int PixelCount, double MeanLuminance, byte MinLuminance, byte MaxLuminance, double BrightPixelRatio, double DarkPixelRatio, double SaturatedWhiteRatio, double CornerOpacityRatio, bool NonBlank, bool AllBlack, bool AllWhite, bool SuspectedSquareHalo);
public readonly record struct HeroShowcaseCue(string EffectId, VfxVec3 Position, VfxVec3 Direction, VfxQualityTier QualityTier, string DisplayName = null, string ElementTag = null)
{
    /// <summary>
    /// A null, empty or whitespace-only DisplayName (such as " ") resolves to EffectId; the element
    /// tag below follows the same rule.
    /// </summary>
    public string ResolvedDisplayName => string.IsNullOrWhiteSpace(DisplayName) ? EffectId : DisplayName;
    public string ResolvedElementTag => string.IsNullOrWhiteSpace(ElementTag) ? EffectId : ElementTag;
}
