/*
 * Builds two fullscreen distortion effects from one template, a short pressure pulse and a longer
 * heat shimmer, with every differing value chosen by the heat flag. Both need depth and share one
 * distortion composite shader.
 */
namespace StrideVfxForge.Core;

public static class AirEffectCatalog
{
    public const string PressureId = "environment.air-pressure";
    public const string HeatId = "environment.heat-shimmer";

    /// <summary>
    /// Each call returns fresh spec objects, pressure first and heat second, so mutating a returned
    /// spec does not affect later calls.
    /// </summary>
    public static IReadOnlyList<VfxEffectSpec> CreateEffects() => [Create(heat: false), Create(heat: true)];

    private static VfxEffectSpec Create(bool heat) => new()
    {
        Id = heat ? HeatId : PressureId,
        Category = "environment",
        DurationSeconds = heat ? 2f : 0.55f,
        Budget = new VfxBudgetSpec(16, 0, 1, 48f, RespectVisibility: true),
        Parameters =
        [
            new VfxParameterDefinition { Name = "radius", DefaultValue = VfxParameterValue.Float(heat ? 0.9f : 3f), Min = .25f, Max = 12f },
        ],
        Layers =
        [
            new VfxLayerSpec
            {
                // The timeline's second argument repeats DurationSeconds (2 for heat, 0.55 for
                // pressure), so changing one duration means changing both.
                Id = heat ? "air.heat" : "air.pressure",
                Kind = VfxLayerKind.Fullscreen,
                MinQualityTier = VfxQualityTier.Balanced,
                Timeline = new VfxTimeline(0f, heat ? 2f : .55f, heat ? .35f : .025f, heat ? .35f : .25f),
                Fullscreen = new FullscreenLayerSpec
                {
                    RequiresDepth = true,
                    DistortionKind = heat ? VfxDistortionKind.Heat : VfxDistortionKind.Pressure,
                    DistortionStrength = heat ? .0018f : .006f,
                    DistortionBlur = heat ? .08f : .35f,
                    FallbackOpacityScale = 0f,
                    Shader = new ShaderEffectSpec
                    {
                        EffectName = "ForgeDistortionCompositeShader",
                        ShaderFamily = "distortion",
                        SdslPath = "Assets/Shaders/ForgeDistortionCompositeShader.sdsl",
                    },
                },
            },
        ],
    };
}
