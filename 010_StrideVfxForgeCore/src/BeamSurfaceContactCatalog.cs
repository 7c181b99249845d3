/*
 * Defines the effect left where a beam touches a surface: a flattened disc drawn with the
 * ground-sigil shader as a scorch mark, plus short-lived sparks, heat wisps and smoke. Every layer
 * runs at the Performance quality tier, and a control ties the disc's X and Z scale to the
 * effect's radius parameter.
 */
namespace StrideVfxForge.Core;

/// <summary>
/// Internal, so only code in this assembly can build the contact effect, through its single Create
/// factory.
/// </summary>
internal static class BeamSurfaceContactCatalog
{
    /// <summary>
    /// Each call returns a new spec. The disc's Y scale of .006 keeps it nearly flat, and its
    /// timeline spans the full 1.8 seconds that DurationSeconds declares, while particle lifetimes
    /// top out at .8 seconds. The shader's radius of .70 is a separate value from the effect's
    /// radius parameter (default .3, range .05 to .6). Sparks are the only layer with Core
    /// priority; heat and smoke are Accent.
    /// </summary>
    public static VfxEffectSpec Create() => new()
    {
        Id = "child.beam.surface-contact",
        Category = "skill.beam",
        DurationSeconds = 1.8f,
        PrimaryColor = new VfxColor(.35f, .12f, .04f, .5f),
        SecondaryColor = VfxColor.Transparent,
        Parameters = [VfxCatalogBuilders.FloatParam("radius", .3f, .05f, .6f)],
        Budget = VfxBudgetSpec.CombatFeedback,
        Layers =
        [
            VfxCatalogBuilders.WithControls(VfxCatalogBuilders.MeshLayer("contact.scorch", VfxMeshKind.Disc,
            new VfxTimeline(0, 1.8f, .02f, 1.3f), new VfxColor(.16f, .045f, .015f, .35f), VfxColor.Transparent,
            VfxBlendMode.AlphaPremultiplied,
            VfxCatalogBuilders.WithParams(VfxCatalogBuilders.Shader("ForgeGroundSigilSdfShader", "ground-sigil",
                    "Assets/Shaders/ForgeGroundSigilSdfShader.sdsl",
                    ("shape", "stormArcs"), ("palette", "scorch")),
                ("radius", .70f), ("edgeWidth", .2f), ("crackAmount", .8f), ("noiseAmount", .45f)),
            rotation: new VfxVec3(90, 0, 0), scale: new VfxVec3(1, .006f, 1),
            quality: VfxQualityTier.Performance),
            VfxCatalogBuilders.Control("radius", VfxControlTarget.ScaleXz, 1f, .05f, .6f)),
            VfxCatalogBuilders.ParticleLayer("contact.sparks",
                ParticleEmitterPresets.Spark("contact.sparks", 8) with
                {
                    SizeMin = .015f,
                    SizeMax = .035f,
                    LifetimeMinSeconds = .06f,
                    LifetimeMaxSeconds = .2f,
                    VelocityBase = new(0, .5f, .8f),
                    VelocitySpread = new(.45f, .25f, .35f),
                    ColorStops = [new VfxColorStop(0, new(1, .42f, .12f, .65f)), new VfxColorStop(1, VfxColor.Transparent)],
                },
                VfxLayerPriority.Core, VfxQualityTier.Performance),
            VfxCatalogBuilders.ParticleLayer("contact.heat",
                ParticleEmitterPresets.Spark("contact.heat", 5) with
                {
                    SizeMin = .035f,
                    SizeMax = .075f,
                    LifetimeMinSeconds = .12f,
                    LifetimeMaxSeconds = .32f,
                    VelocityBase = new(0, .16f, .035f),
                    VelocitySpread = new(.08f, .08f, .025f),
                    ColorStops = [new VfxColorStop(0, new(1, .22f, .06f, .28f)), new VfxColorStop(1, VfxColor.Transparent)],
                },
                VfxLayerPriority.Accent, VfxQualityTier.Performance),
            VfxCatalogBuilders.ParticleLayer("contact.smoke",
                ParticleEmitterPresets.Smoke("contact.smoke", 4) with
                {
                    SizeMin = .04f,
                    SizeMax = .1f,
                    LifetimeMinSeconds = .4f,
                    LifetimeMaxSeconds = .8f,
                    VelocityBase = new(0, .45f, .06f),
                    ColorStops = [new VfxColorStop(0, new(.12f, .1f, .09f, .22f)), new VfxColorStop(1, VfxColor.Transparent)],
                },
                VfxLayerPriority.Accent, VfxQualityTier.Performance),
        ],
    };
}
