/*
 * Builds two combat effect specifications, a lightning corridor pulse and a vertical launch burst.
 * Each is a private static factory that returns a newly built VfxEffectSpec. Both factories work
 * in the same order: they set identity, timing, palette and intent in an object initializer, add
 * the tunable parameters, assign levels and an optimization profile, then append layers one by
 * one. Each layer comes from a VfxCatalogBuilders helper and is adjusted with a record
 * with-expression for beat, priority, theme slot, level gate or transform. WithControls then wraps
 * it so that named parameters can drive its scale, position, particle or light values.
 */
using System.Collections.Generic;

namespace StrideVfxForge.Core;

public static partial class AldetoEffectCatalog
{
    /// <summary>
    /// Layers are laid out on a unit span along Z: source pieces sit at z 0, endpoint pieces at z
    /// 1, and elongated pieces are centred at z 0.5. Every piece that must follow the corridor
    /// therefore has a "length" control on PositionZ, and the elongated meshes also have one on
    /// ScaleY. storm.source-bloom and storm.source-light have no length control, so they stay at
    /// the origin end whatever the length is.
    /// </summary>
    private static VfxEffectSpec SkillStormLink()
    {
        // The primary color equals the first color stop of storm.packets and storm.endpoint. The
        // intent peak at 0.05 s lands after the 0 s start of every layer except
        // storm.second-filament (0.018 s) and storm.ground-echo (0.08 s).
        var spec = new VfxEffectSpec
        {
            Id = "aldeto.skill.stormlink",
            Category = "skill.lightning",
            DurationSeconds = 0.52f,
            QualityTier = VfxQualityTier.Quality,
            Budget = VfxBudgetSpec.CombatFeedback,
            PaletteId = "skill-lightning",
            PrimaryColor = new VfxColor(0.72f, 0.96f, 1f, 0.98f),
            SecondaryColor = new VfxColor(0.18f, 0.72f, 1f, 0.72f),
            Intent = new VfxEffectIntentSpec
            {
                Purpose = "Server-ordered Storm Link pulse segment",
                Importance = VfxImportanceTier.EliteSkill,
                PrimaryShape = "ground corridor plus segmented lightning surge",
                PeakSeconds = 0.05f,
                RequiresHitboxParity = true
            }
        };
        // The theme parameter comes first. The layer controls below refer to the other parameters
        // only by their name strings, so a rename here must be repeated in every matching Control
        // call.
        spec.Parameters.Add(ThemeParam(VfxTheme.Lightning));
        // "length" defaults to 6 within 0.5 to StormLinkMaxLength. Every length control below
        // repeats exactly that 0.5 to StormLinkMaxLength range, so moving a bound here means
        // editing each of those calls as well.
        spec.Parameters.Add(VfxCatalogBuilders.FloatParam("length", 6f, 0.5f, StormLinkMaxLength));
        // Only storm.corridor and storm.ground-echo read the radius, both through ScaleXz with the
        // same 0.1 to StormLinkMaxRadius bounds as this parameter.
        spec.Parameters.Add(VfxCatalogBuilders.RadiusParam(1f, 0.1f, StormLinkMaxRadius));
        // Power defaults to 1 within 0.3 to 2.5. The power controls use their own narrower ranges,
        // for example 0.7 to 1.3 on storm.core. Their third argument is also smaller than the 1
        // that every length control passes.
        spec.Parameters.Add(VfxCatalogBuilders.PowerParam(1f, 0.3f, 2.5f));
        spec.Levels = GeometryLockedLevels();
        // The f suffix on 600f makes these float divisions, giving 0.5 and 0.75; as int divisions,
        // 300 / 600 and 450 / 600 would both be 0. The fifth argument is WarcryMaxRadius here,
        // where Talon Dive passes a literal 14.
        spec.Optimization = new VfxOptimizationProfile(300 / 600f, 450 / 600f, 1f, 1.3f, WarcryMaxRadius, 52f, 0.4f);

        // The ground corridor is a cube flattened to 0.025 on Z and turned 90 degrees about X.
        // That makes its thin side vertical and puts its unit Y extent along Z, just above the
        // ground at y 0.035. It is drawn with the capsule ground-sigil shader. Length drives its
        // ScaleY and PositionZ, radius drives its ScaleXz, and it is the only Important layer in
        // this effect.
        spec.Layers.Add(
            VfxCatalogBuilders.WithControls(
                VfxCatalogBuilders.MeshLayer(
                    "storm.corridor",
                    VfxMeshKind.Cube,
                    new VfxTimeline(0f, 0.46f, 0.006f, 0.30f),
                    new VfxColor(0.18f, 0.72f, 1f, 0.36f),
                    VfxColor.Transparent,
                    VfxBlendMode.Additive,
                    VfxCatalogBuilders.WithParams(
                        VfxCatalogBuilders.Shader(
                            "ForgeGroundSigilSdfShader",
                            "ground-sigil",
                            "Assets/Shaders/ForgeGroundSigilSdfShader.sdsl",
                            ("shape", "capsule")),
                        ("radius", 0.86f),
                        ("edgeWidth", 0.14f),
                        ("crackAmount", 0.18f),
                        ("noiseAmount", 0.12f)),
                    position: new VfxVec3(0f, 0.035f, 0.5f),
                    rotation: new VfxVec3(90f, 0f, 0f),
                    scale: new VfxVec3(2f, 1f, 0.025f),
                    quality: VfxQualityTier.Performance,
                    easing: VfxGrowthEase.Linear,
                    0.015f)
                with { Beat = VfxBeatKind.Contact, Priority = VfxLayerPriority.Important, ThemeSlot = VfxThemeSlot.Primary },
                VfxCatalogBuilders.Control("length", VfxControlTarget.ScaleY, 1f, 0.5f, StormLinkMaxLength),
                VfxCatalogBuilders.Control("length", VfxControlTarget.PositionZ, 1f, 0.5f, StormLinkMaxLength),
                VfxCatalogBuilders.Control("radius", VfxControlTarget.ScaleXz, 1f, 0.1f, StormLinkMaxRadius)));
        // The glow beam uses the same 90-degree turn and z 0.5 centre but floats at y 1.05. It
        // passes null for the shader and sets no Priority, so whatever defaults MeshLayer applies
        // are kept.
        spec.Layers.Add(
            VfxCatalogBuilders.WithControls(
                VfxCatalogBuilders.MeshLayer(
                    "storm.glow",
                    VfxMeshKind.Beam,
                    new VfxTimeline(0f, 0.44f, 0.004f, 0.30f),
                    new VfxColor(0.18f, 0.76f, 1f, 0.58f),
                    VfxColor.Transparent,
                    VfxBlendMode.Additive,
                    null,
                    position: new VfxVec3(0f, 1.05f, 0.5f),
                    rotation: new VfxVec3(90f, 0f, 0f),
                    scale: new VfxVec3(0.34f, 1f, 0.34f),
                    quality: VfxQualityTier.Performance,
                    easing: VfxGrowthEase.Linear,
                    0.012f)
                with { Beat = VfxBeatKind.DirectionalBurst, ThemeSlot = VfxThemeSlot.Primary },
                VfxCatalogBuilders.Control("length", VfxControlTarget.ScaleY, 1f, 0.5f, StormLinkMaxLength),
                VfxCatalogBuilders.Control("length", VfxControlTarget.PositionZ, 1f, 0.5f, StormLinkMaxLength)));
        // The core beam is half the glow's width (0.16 against 0.34) and has a much shorter window
        // (0.14 against 0.44). Its color channels go above 1. Besides following length, it widens
        // with power, but only within 0.7 to 1.3.
        spec.Layers.Add(
            VfxCatalogBuilders.WithControls(
                VfxCatalogBuilders.MeshLayer(
                    "storm.core",
                    VfxMeshKind.Beam,
                    new VfxTimeline(0f, 0.14f, 0.004f, 0.11f),
                    new VfxColor(1.1f, 1.35f, 1.5f, 0.98f),
                    VfxColor.Transparent,
                    VfxBlendMode.Additive,
                    null,
                    position: new VfxVec3(0f, 1.05f, 0.5f),
                    rotation: new VfxVec3(90f, 0f, 0f),
                    scale: new VfxVec3(0.16f, 1f, 0.16f),
                    quality: VfxQualityTier.Performance,
                    easing: VfxGrowthEase.Linear,
                    0.012f)
                with { Beat = VfxBeatKind.Contact, Priority = VfxLayerPriority.Core, ThemeSlot = VfxThemeSlot.Primary },
                VfxCatalogBuilders.Control("length", VfxControlTarget.ScaleY, 1f, 0.5f, StormLinkMaxLength),
                VfxCatalogBuilders.Control("length", VfxControlTarget.PositionZ, 1f, 0.5f, StormLinkMaxLength),
                VfxCatalogBuilders.Control("power", VfxControlTarget.ScaleXz, 0.18f, 0.7f, 1.3f)));
        // 24 spark-cross particles are emitted on a line along Z. EmitRadius 0.5 with the
        // transform at z 0.5 matches the unit span the meshes use. ColorStops uses a collection
        // initializer, so the three stops are added to the list the new emitter already holds. The
        // power control ORs two flag values, so one parameter scales both particle count and
        // emission gain.
        spec.Layers.Add(
            VfxCatalogBuilders.WithControls(
                VfxCatalogBuilders.ParticleLayer(
                    "storm.packets",
                    new ParticleEmitterSpec
                    {
                        Id = "storm.packets",
                        MaskShape = VfxParticleMaskShape.SparkCross,
                        Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.SparkCross),
                        BlendMode = VfxBlendMode.Additive,
                        AlphaAdditive = 0.95f,
                        Count = 24,
                        LifetimeMinSeconds = 0.09f,
                        LifetimeMaxSeconds = 0.18f,
                        SizeMin = 0.13f,
                        SizeMax = 0.28f,
                        EmitShape = VfxParticleEmitShape.Line,
                        EmitAxis = new VfxVec3(0f, 0f, 1f),
                        EmitRadius = 0.5f,
                        VelocitySpread = new VfxVec3(0.25f, 0.2f, 0.25f),
                        ColorStops =
                        {
                            new VfxColorStop(0f, new VfxColor(0.72f, 0.96f, 1f, 0.98f)),
                            new VfxColorStop(0.5f, new VfxColor(0.18f, 0.72f, 1f, 0.82f)),
                            new VfxColorStop(1f, VfxColor.Transparent)
                        }
                    })
                with
                {
                    // The layer's Transform places the emitter at the same y 1.05 and z 0.5 as the
                    // glow and core beams, so the packets run through the beam.
                    Beat = VfxBeatKind.DirectionalBurst,
                    ThemeSlot = VfxThemeSlot.Primary,
                    Transform = new VfxTransformSpec(new VfxVec3(0f, 1.05f, 0.5f), VfxVec3.Zero, VfxVec3.One)
                },
                VfxCatalogBuilders.Control("length", VfxControlTarget.PositionZ, 1f, 0.5f, StormLinkMaxLength),
                VfxCatalogBuilders.Control("length", VfxControlTarget.ParticleJitter, 1f, 0.5f, StormLinkMaxLength),
                VfxCatalogBuilders.Control("power", VfxControlTarget.ParticleCount | VfxControlTarget.ParticleEmissionGain, 0.55f, 0.5f, 2f)));
        // The source bloom sits at the origin end (z 0, height 1) and fades by scale with an
        // exponential ease-out. Its only control is power on ScaleXz, so changing the length never
        // moves it.
        spec.Layers.Add(
            VfxCatalogBuilders.WithControls(
                VfxCatalogBuilders.MeshLayer(
                    "storm.source-bloom",
                    VfxMeshKind.Sphere,
                    new VfxTimeline(0f, 0.24f, 0.004f, 0.18f),
                    new VfxColor(0.28f, 0.82f, 1f, 0.64f),
                    VfxColor.Transparent,
                    VfxBlendMode.Additive,
                    null,
                    position: new VfxVec3(0f, 1f, 0f),
                    rotation: null,
                    scale: new VfxVec3(0.24f, 0.24f, 0.24f),
                    quality: VfxQualityTier.Performance,
                    easing: VfxGrowthEase.EaseOutExpo,
                    0.025f,
                    fadeStyle: VfxMeshFadeStyle.Scale)
                with { Beat = VfxBeatKind.Contact, Priority = VfxLayerPriority.Core, ThemeSlot = VfxThemeSlot.Primary },
                VfxCatalogBuilders.Control("power", VfxControlTarget.ScaleXz, 0.18f, 0.7f, 1.4f)));
        // The source light is placed at the same point as the source bloom and, like it, has no
        // length control.
        spec.Layers.Add(
            VfxCatalogBuilders.WithControls(
                VfxCatalogBuilders.LightLayer(
                    "storm.source-light",
                    new VfxTimeline(0f, 0.22f, 0.005f, 0.16f),
                    new VfxColor(0.26f, 0.8f, 1f, 1f),
                    1.3f,
                    2f,
                    new VfxVec3(0f, 1f, 0f))
                with
                {
                    // This LightLayerSpec repeats the color, 1.3 peak intensity and 2 radius
                    // passed to LightLayer above, so a change to one set of values needs the same
                    // change in the other.
                    Beat = VfxBeatKind.Contact,
                    ThemeSlot = VfxThemeSlot.Primary,
                    Light = new LightLayerSpec { Color = new VfxColor(0.26f, 0.8f, 1f, 1f), PeakIntensity = 1.3f, Radius = 2f }
                },
                VfxCatalogBuilders.Control("power", VfxControlTarget.LightIntensity, 0.3f, 0.6f, 1.6f)));
        // The endpoint bloom sits at z 1, the far end of the unit span. It is a little larger
        // (0.28 against 0.24) and lasts a little longer (0.28 against 0.24) than the source bloom,
        // and a length control on PositionZ carries it out to the corridor's end.
        spec.Layers.Add(
            VfxCatalogBuilders.WithControls(
                VfxCatalogBuilders.MeshLayer(
                    "storm.endpoint-bloom",
                    VfxMeshKind.Sphere,
                    new VfxTimeline(0f, 0.28f, 0.004f, 0.21f),
                    new VfxColor(0.42f, 0.88f, 1f, 0.74f),
                    VfxColor.Transparent,
                    VfxBlendMode.Additive,
                    null,
                    position: new VfxVec3(0f, 1f, 1f),
                    rotation: null,
                    scale: new VfxVec3(0.28f, 0.28f, 0.28f),
                    quality: VfxQualityTier.Performance,
                    easing: VfxGrowthEase.EaseOutExpo,
                    0.035f,
                    fadeStyle: VfxMeshFadeStyle.Scale)
                with { Beat = VfxBeatKind.Contact, Priority = VfxLayerPriority.Core, ThemeSlot = VfxThemeSlot.Primary },
                VfxCatalogBuilders.Control("length", VfxControlTarget.PositionZ, 1f, 0.5f, StormLinkMaxLength),
                VfxCatalogBuilders.Control("power", VfxControlTarget.ScaleXz, 0.2f, 0.7f, 1.5f)));
        // Fourteen star particles burst radially at the endpoint, each with a small position
        // jitter. Power raises particle count and size together through the ORed flags.
        spec.Layers.Add(
            VfxCatalogBuilders.WithControls(
                VfxCatalogBuilders.ParticleLayer(
                    "storm.endpoint",
                    new ParticleEmitterSpec
                    {
                        Id = "storm.endpoint",
                        MaskShape = VfxParticleMaskShape.Star,
                        Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.Star),
                        MotionPattern = ParticleMotionPattern.RadialBurst,
                        BlendMode = VfxBlendMode.Additive,
                        Count = 14,
                        LifetimeMinSeconds = 0.12f,
                        LifetimeMaxSeconds = 0.26f,
                        SizeMin = 0.20f,
                        SizeMax = 0.42f,
                        PositionJitter = new VfxVec3(0.08f, 0.08f, 0.08f),
                        VelocitySpread = new VfxVec3(0.8f, 0.8f, 0.8f),
                        ColorStops =
                        {
                            new VfxColorStop(0f, new VfxColor(0.72f, 0.96f, 1f, 0.98f)),
                            new VfxColorStop(1f, VfxColor.Transparent)
                        }
                    })
                with
                {
                    // The transform at z 1 matches the endpoint bloom and endpoint light, so all
                    // three move together under the same length control.
                    Beat = VfxBeatKind.Contact,
                    ThemeSlot = VfxThemeSlot.Primary,
                    Transform = new VfxTransformSpec(new VfxVec3(0f, 1f, 1f), VfxVec3.Zero, VfxVec3.One)
                },
                VfxCatalogBuilders.Control("length", VfxControlTarget.PositionZ, 1f, 0.5f, StormLinkMaxLength),
                VfxCatalogBuilders.Control("power", VfxControlTarget.ParticleCount | VfxControlTarget.ParticleSize, 0.35f, 0.6f, 1.7f)));
        // The endpoint light is twice as intense as the source light (2.6 against 1.3) and wider
        // (2.8 against 2), and it also follows length on PositionZ.
        spec.Layers.Add(
            VfxCatalogBuilders.WithControls(
                VfxCatalogBuilders.LightLayer(
                    "storm.endpoint-light",
                    new VfxTimeline(0f, 0.26f, 0.005f, 0.19f),
                    new VfxColor(0.52f, 0.9f, 1f, 1f),
                    2.6f,
                    2.8f,
                    new VfxVec3(0f, 1f, 1f))
                with
                {
                    // As with the source light, these values mirror the LightLayer arguments above
                    // and must be kept in step with them.
                    Beat = VfxBeatKind.Contact,
                    ThemeSlot = VfxThemeSlot.Primary,
                    Light = new LightLayerSpec { Color = new VfxColor(0.52f, 0.9f, 1f, 1f), PeakIntensity = 2.6f, Radius = 2.8f }
                },
                VfxCatalogBuilders.Control("length", VfxControlTarget.PositionZ, 1f, 0.5f, StormLinkMaxLength),
                VfxCatalogBuilders.Control("power", VfxControlTarget.LightIntensity, 0.45f, 0.6f, 1.7f)));
        // A thin secondary beam starts 0.018 s late and is offset 0.06 in X and 0.04 higher than
        // the core. It is rolled 3 degrees about Z so it runs beside the core. It uses the
        // Secondary theme slot and Balanced quality, and MinLevel is 2.
        spec.Layers.Add(
            VfxCatalogBuilders.WithControls(
                VfxCatalogBuilders.MeshLayer(
                    "storm.second-filament",
                    VfxMeshKind.Beam,
                    new VfxTimeline(0.018f, 0.14f, 0.004f, 0.11f),
                    new VfxColor(0.34f, 0.84f, 1f, 0.48f),
                    VfxColor.Transparent,
                    VfxBlendMode.Additive,
                    null,
                    position: new VfxVec3(0.06f, 1.09f, 0.5f),
                    rotation: new VfxVec3(90f, 0f, 3f),
                    scale: new VfxVec3(0.025f, 1f, 0.025f),
                    quality: VfxQualityTier.Balanced,
                    easing: VfxGrowthEase.Linear,
                    0.012f)
                with { Beat = VfxBeatKind.DirectionalBurst, ThemeSlot = VfxThemeSlot.Secondary, MinLevel = 2 },
                VfxCatalogBuilders.Control("length", VfxControlTarget.ScaleY, 1f, 0.5f, StormLinkMaxLength),
                VfxCatalogBuilders.Control("length", VfxControlTarget.PositionZ, 1f, 0.5f, StormLinkMaxLength)));
        // The filament layer starts from the Spark preset with 12 particles, then the
        // with-expression below turns it into a line emitter along Z.
        spec.Layers.Add(
            VfxCatalogBuilders.WithControls(
                VfxCatalogBuilders.ParticleLayer(
                    "storm.filaments",
                    ParticleEmitterPresets.Spark("storm.filaments", count: 12)
                    with
                    {
                        // A with-expression copies fields shallowly, so a new ColorStops list is
                        // assigned here. That replaces the preset's stops rather than appending to
                        // a list the copy would share with it.
                        EmitShape = VfxParticleEmitShape.Line,
                        EmitAxis = new VfxVec3(0f, 0f, 1f),
                        EmitRadius = 0.5f,
                        LifetimeMinSeconds = 0.1f,
                        LifetimeMaxSeconds = 0.22f,
                        SizeMin = 0.05f,
                        SizeMax = 0.12f,
                        VelocitySpread = new VfxVec3(0.7f, 0.45f, 0.25f),
                        ColorStops = new List<VfxColorStop>
                        {
                            new VfxColorStop(0f, new VfxColor(0.74f, 0.95f, 1f, 0.78f)),
                            new VfxColorStop(1f, VfxColor.Transparent)
                        }
                    },
                    priority: VfxLayerPriority.Accent,
                    quality: VfxQualityTier.Balanced)
                with
                {
                    // MinLevel 3 gates this layer one step above storm.second-filament. Its
                    // transform matches the packets, so both emit along the same line.
                    Beat = VfxBeatKind.DirectionalBurst,
                    ThemeSlot = VfxThemeSlot.Secondary,
                    MinLevel = 3,
                    Transform = new VfxTransformSpec(new VfxVec3(0f, 1.05f, 0.5f), VfxVec3.Zero, VfxVec3.One)
                },
                VfxCatalogBuilders.Control("length", VfxControlTarget.PositionZ, 1f, 0.5f, StormLinkMaxLength),
                VfxCatalogBuilders.Control("length", VfxControlTarget.ParticleJitter, 1f, 0.5f, StormLinkMaxLength)));
        // The ground echo starts at 0.08 s, the latest start in this effect. It reuses the
        // corridor's capsule shader with a wider edgeWidth (0.2), a dimmer color and a thinner
        // slab (0.018). It is the only layer here with the Residue beat and Quality tier, and it
        // has MinLevel 4.
        spec.Layers.Add(
            VfxCatalogBuilders.WithControls(
                VfxCatalogBuilders.MeshLayer(
                    "storm.ground-echo",
                    VfxMeshKind.Cube,
                    new VfxTimeline(0.08f, 0.24f, 0.010f, 0.20f),
                    new VfxColor(0.12f, 0.44f, 0.78f, 0.16f),
                    VfxColor.Transparent,
                    VfxBlendMode.Additive,
                    VfxCatalogBuilders.WithParams(
                        VfxCatalogBuilders.Shader(
                            "ForgeGroundSigilSdfShader",
                            "ground-sigil",
                            "Assets/Shaders/ForgeGroundSigilSdfShader.sdsl",
                            ("shape", "capsule")),
                        ("radius", 0.8f),
                        ("edgeWidth", 0.2f),
                        ("crackAmount", 0.14f),
                        ("noiseAmount", 0.16f)),
                    position: new VfxVec3(0f, 0.03f, 0.5f),
                    rotation: new VfxVec3(90f, 0f, 0f),
                    scale: new VfxVec3(2f, 1f, 0.018f),
                    quality: VfxQualityTier.Quality,
                    easing: VfxGrowthEase.Linear,
                    0.015f)
                with { Beat = VfxBeatKind.Residue, ThemeSlot = VfxThemeSlot.Secondary, MinLevel = 4 },
                VfxCatalogBuilders.Control("length", VfxControlTarget.ScaleY, 1f, 0.5f, StormLinkMaxLength),
                VfxCatalogBuilders.Control("length", VfxControlTarget.PositionZ, 1f, 0.5f, StormLinkMaxLength),
                VfxCatalogBuilders.Control("radius", VfxControlTarget.ScaleXz, 1f, 0.1f, StormLinkMaxRadius)));

        return spec;
    }

    /// <summary>
    /// All Talon Dive layers sit on the vertical axis at x 0 and z 0. The effect has no length or
    /// radius parameter, so power is the only value the controls can scale.
    /// </summary>
    private static VfxEffectSpec SkillTalonDive()
    {
        // Compared with Storm Link, this effect uses the CombatOneShot budget, the Balanced tier,
        // a later 0.08 s peak and a longer 0.8 s duration. It does not set RequiresHitboxParity.
        var spec = new VfxEffectSpec
        {
            Id = "aldeto.skill.talon-dive",
            Category = "skill.mobility",
            DurationSeconds = 0.8f,
            QualityTier = VfxQualityTier.Balanced,
            Budget = VfxBudgetSpec.CombatOneShot,
            PaletteId = "skill-shadow",
            PrimaryColor = new VfxColor(0.62f, 0.52f, 0.86f, 0.9f),
            SecondaryColor = new VfxColor(0.20f, 0.14f, 0.34f, 0.55f),
            Intent = new VfxEffectIntentSpec
            {
                Purpose = "Talon Dive launch off the ground",
                Importance = VfxImportanceTier.Skill,
                PrimaryShape = "vertical shadow spring",
                PeakSeconds = 0.08f
            }
        };
        spec.Parameters.Add(ThemeParam(VfxTheme.Shadow));
        // Power here tops out at 2, against 2.5 for Storm Link. Only storm-free layers with
        // WithControls (kickoff and streaks) read it.
        spec.Parameters.Add(VfxCatalogBuilders.PowerParam(1f, 0.3f, 2f));
        spec.Levels = GeometryLockedLevels();
        // The first four values match Storm Link's, 0.5 and 0.75 from the float divisions, then 1
        // and 1.3. The fifth is the literal 14 instead of WarcryMaxRadius.
        spec.Optimization = new VfxOptimizationProfile(300 / 600f, 450 / 600f, 1f, 1.3f, 14f, 46f, 0.4f);

        // The kickoff beam is squashed to 0.03 in Y with no rotation, which gives a flat disc at y
        // 0.05. Named arguments leave out the shader, rotation and quality, so MeshLayer's
        // defaults apply to those.
        spec.Layers.Add(
            VfxCatalogBuilders.WithControls(
                VfxCatalogBuilders.MeshLayer(
                    "dive.kickoff",
                    VfxMeshKind.Beam,
                    new VfxTimeline(0f, 0.24f, 0.010f, 0.16f),
                    new VfxColor(0.66f, 0.56f, 0.92f, 0.5f),
                    VfxColor.Transparent,
                    VfxBlendMode.Additive,
                    position: new VfxVec3(0f, 0.05f, 0f),
                    scale: new VfxVec3(0.85f, 0.03f, 0.85f),
                    easing: VfxGrowthEase.EaseOutExpo)
                with { Beat = VfxBeatKind.Contact, Priority = VfxLayerPriority.Core, ThemeSlot = VfxThemeSlot.Primary },
                VfxCatalogBuilders.Control("power", VfxControlTarget.ScaleXz, 0.4f, 0.6f, 1.6f)));
        // The dust layer is added without WithControls, so power does not affect it. It is the
        // only layer here that sets no ThemeSlot, and its grey stops come from this
        // with-expression.
        spec.Layers.Add(
            VfxCatalogBuilders.ParticleLayer(
                "dive.dust",
                ParticleEmitterPresets.Smoke("dive.dust", count: 9)
                with
                {
                    // The 0.02 s delay and the short upward base velocity of 0.35 make the dust
                    // rise slowly. The wide 1.5 spread on X and Z spreads it outward across the
                    // ground.
                    DelaySeconds = 0.02f,
                    LifetimeMinSeconds = 0.3f,
                    LifetimeMaxSeconds = 0.6f,
                    SizeMin = 0.16f,
                    SizeMax = 0.34f,
                    SpawnOffset = new VfxVec3(0f, 0.1f, 0f),
                    VelocityBase = new VfxVec3(0f, 0.35f, 0f),
                    VelocitySpread = new VfxVec3(1.5f, 0.25f, 1.5f),
                    ColorStops = new List<VfxColorStop>
                    {
                        new VfxColorStop(0f, new VfxColor(0.42f, 0.38f, 0.44f, 0.3f)),
                        new VfxColorStop(1f, VfxColor.Transparent)
                    }
                },
                priority: VfxLayerPriority.Important,
                quality: VfxQualityTier.Performance)
            with { Beat = VfxBeatKind.EnvironmentResponse });
        // Streaks spawn 0.35 above the ground and launch upward at 3.4 with drag 1.1. They are
        // stretched along their velocity by a factor of 2.6 and anchored with LocalStick. Their
        // color fades from violet to a dark tone with alpha 0.
        spec.Layers.Add(
            VfxCatalogBuilders.WithControls(
                VfxCatalogBuilders.ParticleLayer(
                    "dive.streaks",
                    new ParticleEmitterSpec
                    {
                        Id = "dive.streaks",
                        MaskShape = VfxParticleMaskShape.EmberStreak,
                        Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.EmberStreak),
                        MotionPattern = ParticleMotionPattern.FlameColumn,
                        BlendMode = VfxBlendMode.Additive,
                        DelaySeconds = 0.010f,
                        Count = 14,
                        LifetimeMinSeconds = 0.2f,
                        LifetimeMaxSeconds = 0.42f,
                        SizeMin = 0.08f,
                        SizeMax = 0.20f,
                        SpawnOffset = new VfxVec3(0f, 0.35f, 0f),
                        PositionJitter = new VfxVec3(0.28f, 0.25f, 0.28f),
                        VelocityBase = new VfxVec3(0f, 3.4f, 0f),
                        VelocitySpread = new VfxVec3(0.5f, 1.1f, 0.5f),
                        Drag = 1.1f,
                        ShapeKind = VfxParticleShapeKind.VelocityAligned,
                        VelocityStretchFactor = 2.6f,
                        AnchorSpace = VfxAnchorSpace.LocalStick,
                        ColorStops = new List<VfxColorStop>
                        {
                            new VfxColorStop(0f, new VfxColor(0.70f, 0.60f, 0.95f, 0.8f)),
                            new VfxColorStop(1f, new VfxColor(0.18f, 0.12f, 0.30f, 0f))
                        }
                    })
                with { Beat = VfxBeatKind.DirectionalBurst, ThemeSlot = VfxThemeSlot.Primary },
                VfxCatalogBuilders.Control("power", VfxControlTarget.ParticleCount | VfxControlTarget.ParticleVelocity, 0.55f, 0.4f, 1.8f)));
        // The afterimage sphere starts at 0.05 s and is stretched vertically (0.62 against 0.34)
        // at height 0.9. It has no controls and is gated by MinLevel 3.
        spec.Layers.Add(
            VfxCatalogBuilders.MeshLayer(
                "dive.afterimage",
                VfxMeshKind.Sphere,
                new VfxTimeline(0.05f, 0.34f, 0.020f, 0.28f),
                new VfxColor(0.34f, 0.28f, 0.55f, 0.22f),
                VfxColor.Transparent,
                VfxBlendMode.Additive,
                position: new VfxVec3(0f, 0.9f, 0f),
                scale: new VfxVec3(0.34f, 0.62f, 0.34f),
                easing: VfxGrowthEase.Linear)
            with { Beat = VfxBeatKind.Residue, ThemeSlot = VfxThemeSlot.Secondary, MinLevel = 3 });
        // The light sits at height 0.7, between the kickoff disc and the afterimage.
        spec.Layers.Add(
            VfxCatalogBuilders.LightLayer(
                "dive.light",
                new VfxTimeline(0f, 0.4f, 0.01f, 0.3f),
                new VfxColor(0.55f, 0.45f, 0.9f, 1f),
                1.6f,
                3.4f,
                new VfxVec3(0f, 0.7f, 0f))
            with
            {
                // The IntensityCurve collection initializer adds three keys to the curve held by
                // the new LightLayerSpec. The curve starts at 1.2, drops to 0.5 at 0.3 and reaches
                // 0 at 1. It is the only shown light given its own curve on top of PeakIntensity.
                Beat = VfxBeatKind.Contact,
                ThemeSlot = VfxThemeSlot.Primary,
                Light = new LightLayerSpec
                {
                    Color = new VfxColor(0.55f, 0.45f, 0.9f, 1f),
                    PeakIntensity = 1.6f,
                    Radius = 3.4f,
                    IntensityCurve = { new VfxFloatKey(0f, 1.2f), new VfxFloatKey(0.3f, 0.5f), new VfxFloatKey(1f, 0f) }
                }
            });

        return spec;
    }
}
