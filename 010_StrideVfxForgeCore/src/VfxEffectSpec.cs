/*
 * Describes one effect as a mutable settings object whose values start from defaults, so a caller
 * only has to supply the identifier.
 */
using System.Collections.Generic;

namespace StrideVfxForge.Core;

public sealed class VfxEffectSpec
{
    public int SchemaVersion { get; init; } = 1;
    /// <summary>
    /// Marked required, so every object initializer must set it or the code will not compile.
    /// </summary>
    public required string Id { get; set; }
    public string Category { get; set; } = "general";
    public float DurationSeconds { get; set; } = 1.0f;
    public VfxQualityTier QualityTier { get; set; } = VfxQualityTier.Balanced;
    public VfxColor PrimaryColor { get; set; } = VfxColor.White;
    public VfxColor SecondaryColor { get; set; } = VfxColor.Transparent;
    public float IntensityScale { get; set; } = 1.0f;
    /// <summary>
    /// These init-only lists start empty rather than null; their contents can change later, but
    /// each list can only be replaced at construction.
    /// </summary>
    public List<VfxParameterDefinition> Parameters { get; init; } = new();
    public List<VfxLayerSpec> Layers { get; init; } = new();
    public List<VfxTimedEventSpec> Events { get; init; } = new();
    public VfxBudgetSpec Budget { get; set; } = VfxBudgetSpec.CombatOneShot;
    public List<VfxProxyBodySpec> Proxies { get; init; } = new();
    public string? PaletteId { get; set; }
    public VfxEffectIntentSpec? Intent { get; set; }
    public VfxOptimizationProfile? Optimization { get; set; }
    public VfxLevelSpec? Levels { get; set; }
}
