/*
 * Builds a fixed catalog of eleven sample effects as plain data. Each effect comes from its own
 * private factory, which fills one VfxEffectSpec with colors, parameters, layers and timed events.
 * A particle layer starts either from a full ParticleEmitterSpec or from a ParticleEmitterPresets
 * result adjusted with a with expression, so any field left unset keeps the preset's value.
 * Effects are tied together only by strings: SpawnEffect events name a child effect's Id, and
 * Control entries and SetParameter events name a declared parameter. Renaming any of those strings
 * has to be matched at every place it is used.
 */
namespace StrideVfxForge.Core;

/// <summary>
/// Every factory is expression-bodied with new(), so each call builds fresh spec objects and
/// nothing is shared between callers. Event times are NormalizedTime fractions listed in rising
/// order within each effect. For example, FrostBarrier sets impactStrength to 0.9 at 0.42, 0.15 at
/// 0.52, 0.85 at 0.66 and 0 at 0.78, giving two brightness spikes that each drop back. The shield
/// shader on its wall receives that parameter through WithForwarded, and its FloatParam declares
/// impactStrength with the values 0, 0 and 1.
/// </summary>
public static class SampleEffectCatalog
{
    /// <summary>
    /// Returns the eleven effects in this listed order, built anew on each call by the collection
    /// expression. Both child effects, VenomPuff and NovaBurst, are in the same list. That covers
    /// the Ids "sample.child.venom-puff", which VenomSurge spawns three times, and
    /// "sample.child.nova-burst", which VoidNova and NovaImplosion spawn. Adding a new child effect
    /// means adding its factory call here as well.
    /// </summary>
    public static IReadOnlyList<VfxEffectSpec> CreateSampleEffects() =>
        [
            EmberHearth(),
            FrostSigil(),
            EmberCone(),
            VenomSurge(),
            FrostBarrier(),
            FairySwarm(),
            MeteorImpact(),
            VoidNova(),
            NovaImplosion(),
            VenomPuff(),
            NovaBurst()
        ];

    // ── Easy: 6s flame at a campfire/hearth ──────────────────────────────────
    private static VfxEffectSpec EmberHearth() => new()
    {
        Id = "sample.easy.ember-hearth",
        Category = "sample.easy",
        DurationSeconds = 6f,
        QualityTier = VfxQualityTier.Balanced,
        Budget = VfxBudgetSpec.AmbientLoop,
        PaletteId = "hearth-warm",
        PrimaryColor = new VfxColor(1f, 0.58f, 0.18f, 0.95f),
        SecondaryColor = new VfxColor(0.5f, 0.12f, 0.03f, 0.5f),
        Parameters = { VfxCatalogBuilders.FloatParam("heat", 1f, 0.3f, 1.6f) },
        Layers =
        {
            VfxCatalogBuilders.ParticleLayer("hearth.flame",
                new ParticleEmitterSpec
                {
                    Id = "hearth.flame",
                    MaskShape = VfxParticleMaskShape.FlameTongue,
                    Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.FlameTongue),
                    MotionPattern = ParticleMotionPattern.FlameColumn,
                    BlendMode = VfxBlendMode.AlphaPremultiplied,
                    AlphaAdditive = 0.12f,
                    Looping = true,
                    SpawnRate = 24f, Count = 30,
                    LifetimeMinSeconds = 0.45f, LifetimeMaxSeconds = 1.0f,
                    SizeMin = 0.16f, SizeMax = 0.48f,
                    SpawnOffset = new VfxVec3(0f, 0.28f, 0f),
                    SpawnDistribution = VfxSpawnDistribution.Gaussian,
                    PositionJitter = new VfxVec3(0.11f, 0.24f, 0.11f),
                    VelocityBase = new VfxVec3(0f, 1.4f, 0f),
                    VelocitySpread = new VfxVec3(0.09f, 0.65f, 0.09f),
                    SpeedVariance = 0.5f,
                    Drag = 0.9f, DragJitter = 0.6f,
                    BendStrength = 0.5f, BendFrequency = 0.9f,
                    RandomInitialAngle = false,
                    WiggleAmplitude = 0.04f, WiggleFrequency = 5f,
                    TurbulenceStrength = 0.2f,
                    ColorStops = VfxColorMath.TemperatureRamp(1f, 0.95f, 5),
                    SizeCurve =
                    {
                        new VfxFloatKey(0f, 0.28f),
                        new VfxFloatKey(0.35f, 1.05f),
                        new VfxFloatKey(1f, 0.2f)
                    }
                },
                VfxLayerPriority.Core, VfxQualityTier.Performance),
            VfxCatalogBuilders.ParticleLayer("hearth.core",
                ParticleEmitterPresets.Mote("hearth.core", 6) with
                {
                    Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.GlowOrb),
                    MaskShape = VfxParticleMaskShape.GlowOrb,
                    Looping = true, SpawnRate = 5f,
                    LifetimeMinSeconds = 0.7f, LifetimeMaxSeconds = 1.2f,
                    SizeMin = 0.28f, SizeMax = 0.5f,
                    SpawnOffset = new VfxVec3(0f, 0.34f, 0f),
                    PositionJitter = new VfxVec3(0.08f, 0.06f, 0.08f),
                    VelocityBase = new VfxVec3(0f, 0.15f, 0f),
                    ColorStops = VfxColorMath.HsvGradient(
                        new VfxColor(1f, 0.66f, 0.24f, 0.6f), new VfxColor(1f, 0.35f, 0.06f, 0f), 3)
                },
                VfxLayerPriority.Core, VfxQualityTier.Performance),
            VfxCatalogBuilders.ParticleLayer("hearth.haze",
                VfxCatalogBuilders.HeatHaze("hearth.haze", new VfxVec3(0f, 0.7f, 0f),
                    new VfxVec3(0.22f, 0.2f, 0.22f)),
                VfxLayerPriority.Accent, VfxQualityTier.Quality),
            VfxCatalogBuilders.ParticleLayer("hearth.embers",
                ParticleEmitterPresets.Spark("hearth.embers", 8) with
                {
                    Looping = true, SpawnRate = 6f,
                    GravityY = 0.3f,
                    SpawnOffset = new VfxVec3(0f, 0.45f, 0f),
                    PositionJitter = new VfxVec3(0.14f, 0.08f, 0.14f),
                    VelocityBase = new VfxVec3(0f, 1.5f, 0f),
                    TurbulenceStrength = 0.6f,
                    ColorStops = VfxColorMath.TemperatureRamp(1.05f, 0.95f, 5)
                },
                VfxLayerPriority.Accent, VfxQualityTier.Performance),
            VfxCatalogBuilders.LightLayer("hearth.light",
                new VfxTimeline(0f, 5.8f, 0.4f, 0.4f),
                new VfxColor(1f, 0.6f, 0.24f, 1f), 3.8f, 10f, new VfxVec3(0f, 0.9f, 0f)) with
            {
                Light = new LightLayerSpec
                {
                    Color = new VfxColor(1f, 0.6f, 0.24f, 1f),
                    PeakIntensity = 3.8f, Radius = 10f,
                    FlickerAmount = 0.14f,
                    EndColor = new VfxColor(1f, 0.44f, 0.12f, 1f)
                }
            }
        }
    };
    // ── Easy: 5.5s arcane sigil with frost orb + shards ──────────────────────
    private static VfxEffectSpec FrostSigil() => new()
    {
        Id = "sample.easy.frost-sigil",
        Category = "sample.easy",
        DurationSeconds = 5.5f,
        QualityTier = VfxQualityTier.Balanced,
        PaletteId = "frost-azure",
        PrimaryColor = new VfxColor(0.55f, 0.82f, 1f, 0.9f),
        SecondaryColor = new VfxColor(0.2f, 0.4f, 0.85f, 0.5f),
        Layers =
        {
            VfxCatalogBuilders.MeshLayer("frost.orb", VfxMeshKind.Sphere,
                new VfxTimeline(0.1f, 5.2f, 0.5f, 0.7f),
                new VfxColor(0.55f, 0.82f, 1f, 0.85f),
                new VfxColor(0.2f, 0.4f, 0.9f, 0.15f),
                VfxBlendMode.Additive,
                VfxCatalogBuilders.Shader("ForgeShieldHexShader", "shield",
                    "Assets/Shaders/ForgeShieldHexShader.sdsl", ("role", "frost-sigil")),
                new VfxVec3(0f, 1f, 0f), scale: new VfxVec3(1.4f, 1.4f, 1.4f),
                easing: VfxGrowthEase.EaseOutExpo, growthSeconds: 0f, fadeStyle: VfxMeshFadeStyle.Scale,
                groundConform: false),
            VfxCatalogBuilders.MeshLayer("frost.ring", VfxMeshKind.Disc,
                new VfxTimeline(0.15f, 5f, 0.5f, 0.8f),
                new VfxColor(0.45f, 0.72f, 0.9f, 0.35f),
                new VfxColor(0.8f, 0.95f, 1f, 0.15f),
                VfxBlendMode.Additive,
                VfxCatalogBuilders.WithParams(
                    VfxCatalogBuilders.Shader("ForgeGroundSigilSdfShader", "ground-sigil",
                        "Assets/Shaders/ForgeGroundSigilSdfShader.sdsl", ("shape", "crackDisc")),
                    ("radius", 0.84f), ("edgeWidth", 0.1f), ("crackAmount", 0.78f), ("noiseAmount", 0.32f)),
                new VfxVec3(0f, 0.06f, 0f), scale: new VfxVec3(1.7f, 0.03f, 1.7f),
                easing: VfxGrowthEase.Linear, growthSeconds: 0f, fadeStyle: VfxMeshFadeStyle.Alpha, groundConform: true),
            VfxCatalogBuilders.ParticleLayer("frost.motes",
                ParticleEmitterPresets.Shard("frost.motes", 8) with
                {
                    MotionPattern = ParticleMotionPattern.OrbitalCore,
                    Looping = true, SpawnRate = 3f,
                    LifetimeMinSeconds = 1.4f, LifetimeMaxSeconds = 2.4f,
                    SizeMin = 0.08f, SizeMax = 0.18f, GravityY = 0f,
                    SpawnOffset = new VfxVec3(0f, 1f, 0f),
                    PositionJitter = new VfxVec3(0.9f, 0.5f, 0.9f),
                    VelocitySpread = new VfxVec3(0.15f, 0.15f, 0.15f),
                    SpinDegreesPerSecond = 60f, SpinSpeedJitter = 0.6f,
                    ColorStops = VfxColorMath.AnalogousRamp(
                        new VfxColor(0.6f, 0.85f, 1f, 0.8f), 22f, 4)
                },
                VfxLayerPriority.Accent, VfxQualityTier.Performance),
            VfxCatalogBuilders.LightLayer("frost.light",
                new VfxTimeline(0.1f, 5.2f, 0.6f, 0.9f),
                new VfxColor(0.5f, 0.75f, 1f, 1f), 1.8f, 8f, new VfxVec3(0f, 1.1f, 0f)) with
            {
                Light = new LightLayerSpec
                {
                    Color = new VfxColor(0.5f, 0.75f, 1f, 1f),
                    PeakIntensity = 1.8f, Radius = 8f,
                    FlickerAmount = 0.05f
                }
            }
        }
    };

    // ── Moderate: 4.5s toxic burst — gas drifts UP and swirls ───────────────
    private static VfxEffectSpec VenomSurge() => new()
    {
        Id = "sample.moderate.venom-surge",
        Category = "sample.moderate",
        DurationSeconds = 4.5f,
        QualityTier = VfxQualityTier.Quality,
        PaletteId = "venom-green",
        PrimaryColor = new VfxColor(0.5f, 0.85f, 0.25f, 0.85f),
        SecondaryColor = new VfxColor(0.2f, 0.4f, 0.1f, 0.6f),
        Parameters = { VfxCatalogBuilders.FloatParam("toxicity", 1f, 0.3f, 1.6f) },
        Layers =
        {
            VfxCatalogBuilders.MeshLayer("venom.taint", VfxMeshKind.Disc,
                new VfxTimeline(0.1f, 4.1f, 0.6f, 0.9f),
                new VfxColor(0.22f, 0.35f, 0.14f, 0.8f),
                new VfxColor(0.1f, 0.18f, 0.06f, 0.5f),
                VfxBlendMode.Multiply,
                VfxCatalogBuilders.WithParams(
                    VfxCatalogBuilders.Shader("ForgeGroundSigilSdfShader", "ground-sigil",
                        "Assets/Shaders/ForgeGroundSigilSdfShader.sdsl", ("shape", "crackDisc")),
                    ("radius", 0.82f), ("edgeWidth", 0.2f), ("crackAmount", 0.65f), ("noiseAmount", 0.5f)),
                new VfxVec3(0f, 0.03f, 0f), scale: new VfxVec3(2f, 0.04f, 2f),
                easing: VfxGrowthEase.Linear, growthSeconds: 0f, fadeStyle: VfxMeshFadeStyle.Alpha, groundConform: true),
            // Gas: billowing UP + bending — NOT linear straight-line drift.
            VfxCatalogBuilders.ParticleLayer("venom.gas",
                ParticleEmitterPresets.Smoke("venom.gas", 14) with
                {
                    MotionPattern = ParticleMotionPattern.FlameColumn,
                    Looping = true, SpawnRate = 7f,
                    LifetimeMinSeconds = 1.1f, LifetimeMaxSeconds = 2.2f,
                    SpawnOffset = new VfxVec3(0f, 0.35f, 0f),
                    PositionJitter = new VfxVec3(0.4f, 0.15f, 0.4f),
                    VelocityBase = new VfxVec3(0f, 0.6f, 0f),
                    VelocitySpread = new VfxVec3(0.18f, 0.25f, 0.18f),
                    BendStrength = 0.7f, BendFrequency = 0.6f,
                    ColorStops = VfxColorMath.AnalogousRamp(
                        new VfxColor(0.45f, 0.8f, 0.25f, 0.34f), 26f, 5)
                },
                VfxLayerPriority.Important, VfxQualityTier.Balanced),
            // Bubbles: STATIONARY SwirlStrength = in-place vortex.
            VfxCatalogBuilders.ParticleLayer("venom.bubbles",
                ParticleEmitterPresets.Mote("venom.bubbles", 16) with
                {
                    Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.GlowOrb),
                    MaskShape = VfxParticleMaskShape.GlowOrb,
                    Looping = true, SpawnRate = 8f,
                    SpawnOffset = new VfxVec3(0f, 0.25f, 0f),
                    PositionJitter = new VfxVec3(0.7f, 0.2f, 0.7f),
                    SwirlStrength = 1.8f,
                    ColorStops = VfxColorMath.AnalogousRamp(
                        new VfxColor(0.6f, 0.95f, 0.35f, 0.6f), 20f, 4)
                },
                VfxLayerPriority.Accent, VfxQualityTier.Performance),
            VfxCatalogBuilders.ParticleLayer("venom.drips",
                ParticleEmitterPresets.Spark("venom.drips", 8) with
                {
                    Looping = true, SpawnRate = 5f, GravityY = -2.2f,
                    SpawnOffset = new VfxVec3(0f, 0.6f, 0f),
                    PositionJitter = new VfxVec3(0.5f, 0.1f, 0.5f),
                    VelocityBase = new VfxVec3(0f, 0.6f, 0f),
                    VelocitySpread = new VfxVec3(0.7f, 0.5f, 0.7f),
                    ColorStops = VfxColorMath.HsvGradient(
                        new VfxColor(0.7f, 1f, 0.4f, 0.9f), new VfxColor(0.2f, 0.4f, 0.08f, 0f), 3)
                },
                VfxLayerPriority.Accent, VfxQualityTier.Performance),
            VfxCatalogBuilders.LightLayer("venom.light",
                new VfxTimeline(0.1f, 4.2f, 0.5f, 0.8f),
                new VfxColor(0.55f, 0.95f, 0.3f, 1f), 2f, 9f, new VfxVec3(0f, 0.8f, 0f)) with
            {
                Light = new LightLayerSpec
                {
                    Color = new VfxColor(0.55f, 0.95f, 0.3f, 1f),
                    PeakIntensity = 2f, Radius = 9f,
                    IntensityCurve =
                    {
                        new VfxFloatKey(0f, 0.5f), new VfxFloatKey(0.3f, 1f),
                        new VfxFloatKey(0.55f, 0.6f), new VfxFloatKey(0.8f, 1f),
                        new VfxFloatKey(1f, 0.4f)
                    },
                    FlickerAmount = 0.1f
                }
            }
        },
        Events =
        {
            new VfxTimedEventSpec { Id = "venom.puff.a", NormalizedTime = 0.25f,
                Action = VfxEventAction.SpawnEffect, TargetEffectId = "sample.child.venom-puff",
                Offset = new VfxVec3(0.3f, 0.4f, 0.1f), Magnitude = 0.9f },
            new VfxTimedEventSpec { Id = "venom.puff.b", NormalizedTime = 0.5f,
                Action = VfxEventAction.SpawnEffect, TargetEffectId = "sample.child.venom-puff",
                Offset = new VfxVec3(-0.25f, 0.35f, -0.2f), Magnitude = 1f },
            new VfxTimedEventSpec { Id = "venom.puff.c", NormalizedTime = 0.78f,
                Action = VfxEventAction.SpawnEffect, TargetEffectId = "sample.child.venom-puff",
                Offset = new VfxVec3(0.1f, 0.5f, 0.25f), Magnitude = 0.8f }
        }
    };

    // ── Moderate: 5s reactive shield — impact brightens ─────────────────────
    private static VfxEffectSpec FrostBarrier() => new()
    {
        Id = "sample.moderate.frost-barrier",
        Category = "sample.moderate",
        DurationSeconds = 5f,
        QualityTier = VfxQualityTier.Quality,
        PaletteId = "frost-azure",
        PrimaryColor = new VfxColor(0.55f, 0.82f, 1f, 0.9f),
        SecondaryColor = new VfxColor(0.2f, 0.45f, 0.9f, 0.5f),
        Parameters = { VfxCatalogBuilders.FloatParam("impactStrength", 0f, 0f, 1f) },
        Layers =
        {
            VfxCatalogBuilders.MeshLayer("barrier.wall", VfxMeshKind.Beam,
                new VfxTimeline(0.05f, 4.7f, 0.8f, 0.7f),
                new VfxColor(0.55f, 0.82f, 1f, 0.55f),
                new VfxColor(0.2f, 0.45f, 0.95f, 0.12f),
                VfxBlendMode.Additive,
                VfxCatalogBuilders.WithForwarded(
                    VfxCatalogBuilders.Shader("ForgeShieldHexShader", "shield",
                        "Assets/Shaders/ForgeShieldHexShader.sdsl", ("role", "barrier")),
                    "impactStrength"),
                new VfxVec3(0f, 1.1f, 0f), scale: new VfxVec3(3.2f, 2f, 0.14f),
                easing: VfxGrowthEase.EaseOutExpo, growthSeconds: 0f, fadeStyle: VfxMeshFadeStyle.Scale,
                groundConform: false),
            VfxCatalogBuilders.MeshLayer("barrier.freeze-ring", VfxMeshKind.Disc,
                new VfxTimeline(0.05f, 1.2f, 0.05f, 0.5f),
                new VfxColor(0.5f, 0.78f, 0.95f, 0.4f),
                new VfxColor(0.85f, 0.97f, 1f, 0.2f),
                VfxBlendMode.Additive,
                VfxCatalogBuilders.WithParams(
                    VfxCatalogBuilders.Shader("ForgeGroundSigilSdfShader", "ground-sigil",
                        "Assets/Shaders/ForgeGroundSigilSdfShader.sdsl", ("shape", "crackDisc")),
                    ("radius", 0.84f), ("edgeWidth", 0.1f), ("crackAmount", 0.78f), ("noiseAmount", 0.32f)),
                new VfxVec3(0f, 0.05f, 0f), scale: new VfxVec3(2.6f, 0.04f, 2.6f),
                easing: VfxGrowthEase.Linear, growthSeconds: 0f, fadeStyle: VfxMeshFadeStyle.Alpha, groundConform: true),
            VfxCatalogBuilders.ParticleLayer("barrier.shards",
                ParticleEmitterPresets.Shard("barrier.shards", 22) with
                {
                    Looping = true, SpawnRate = 10f,
                    LifetimeMinSeconds = 0.7f, LifetimeMaxSeconds = 1.6f,
                    SpawnOffset = new VfxVec3(0f, 0.4f, 0f),
                    PositionJitter = new VfxVec3(1.5f, 0.9f, 0.08f),
                    VelocityBase = new VfxVec3(0f, 0.6f, 0f),
                    VelocitySpread = new VfxVec3(0.3f, 0.5f, 0.05f),
                    GravityY = -0.2f,
                    ColorStops = VfxColorMath.AnalogousRamp(
                        new VfxColor(0.62f, 0.86f, 1f, 0.85f), 20f, 4)
                },
                VfxLayerPriority.Important, VfxQualityTier.Performance),
            VfxCatalogBuilders.ParticleLayer("barrier.motes",
                ParticleEmitterPresets.Mote("barrier.motes", 12) with
                {
                    Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.GlowOrb),
                    MaskShape = VfxParticleMaskShape.GlowOrb,
                    Looping = true, SpawnRate = 6f,
                    SpawnOffset = new VfxVec3(0f, 1f, 0.2f),
                    PositionJitter = new VfxVec3(1.6f, 1f, 0.2f),
                    ColorStops = VfxColorMath.AnalogousRamp(
                        new VfxColor(0.6f, 0.85f, 1f, 0.55f), 18f, 3)
                },
                VfxLayerPriority.Accent, VfxQualityTier.Balanced),
            VfxCatalogBuilders.LightLayer("barrier.light",
                new VfxTimeline(0.1f, 4.6f, 0.7f, 0.8f),
                new VfxColor(0.5f, 0.75f, 1f, 1f), 2.6f, 11f, new VfxVec3(0f, 1.3f, 0.5f)) with
            {
                Light = new LightLayerSpec
                {
                    Color = new VfxColor(0.5f, 0.75f, 1f, 1f),
                    PeakIntensity = 2.6f, Radius = 11f,
                    IntensityCurve =
                    {
                        new VfxFloatKey(0f, 0.3f), new VfxFloatKey(0.35f, 1f),
                        new VfxFloatKey(1f, 0.7f)
                    },
                    FlickerAmount = 0.05f
                }
            }
        },
        Events =
        {
            // Two impacts, each with a brightness spike that fades.
            new VfxTimedEventSpec { Id = "barrier.hit.a", NormalizedTime = 0.42f,
                Action = VfxEventAction.SetParameter,
                Parameters = { ["impactStrength"] = VfxParameterValue.Float(0.9f) } },
            new VfxTimedEventSpec { Id = "barrier.hit.a.off", NormalizedTime = 0.52f,
                Action = VfxEventAction.SetParameter,
                Parameters = { ["impactStrength"] = VfxParameterValue.Float(0.15f) } },
            new VfxTimedEventSpec { Id = "barrier.hit.b", NormalizedTime = 0.66f,
                Action = VfxEventAction.SetParameter,
                Parameters = { ["impactStrength"] = VfxParameterValue.Float(0.85f) } },
            new VfxTimedEventSpec { Id = "barrier.hit.b.off", NormalizedTime = 0.78f,
                Action = VfxEventAction.SetParameter,
                Parameters = { ["impactStrength"] = VfxParameterValue.Float(0f) } }
        }
    };

    // ── Hard: 3.6s meteor — directional trail + shock into scorch ───────────
    private static VfxEffectSpec MeteorImpact() => new()
    {
        Id = "sample.hard.meteor-impact",
        Category = "sample.hard",
        DurationSeconds = 3.6f,
        QualityTier = VfxQualityTier.Cinematic,
        Budget = VfxBudgetSpec.Cinematic,
        PaletteId = "meteor-ember",
        PrimaryColor = new VfxColor(1f, 0.55f, 0.15f, 0.95f),
        SecondaryColor = new VfxColor(0.4f, 0.08f, 0.02f, 0.6f),
        IntensityScale = 1.6f,
        Parameters =
        {
            VfxCatalogBuilders.PowerParam(1f, 0.2f, 3f),
            VfxCatalogBuilders.RadiusParam(1f, 0.4f, 3f),
            VfxCatalogBuilders.SmokeParam(1f, 0f, 2.5f),
            VfxCatalogBuilders.HeatParam(1f, 0.2f, 2.5f),
            VfxCatalogBuilders.ShockwaveParam(1f, 0f, 2.5f)
        },
        Layers =
        {
            VfxCatalogBuilders.WithControls(
                VfxCatalogBuilders.ParticleLayer("meteor.head.flame",
                    new ParticleEmitterSpec
                    {
                        Id = "meteor.head.flame",
                        MaskShape = VfxParticleMaskShape.FlameTongue,
                        Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.FlameTongue),
                        MotionPattern = ParticleMotionPattern.DirectionalStreak,
                        Count = 26,
                        LifetimeMinSeconds = 0.2f, LifetimeMaxSeconds = 0.45f,
                        SizeMin = 0.25f, SizeMax = 0.6f,
                        BlendMode = VfxBlendMode.AlphaPremultiplied,
                        AlphaAdditive = 0.3f,
                        SpawnOffset = new VfxVec3(-1.4f, 4.2f, 0f),
                        PositionJitter = new VfxVec3(0.3f, 0.4f, 0.3f),
                        VelocityBase = new VfxVec3(3.5f, -12f, 0f),
                        VelocitySpread = new VfxVec3(0.6f, 1.5f, 0.6f),
                        SpeedVariance = 0.4f,
                        RandomInitialAngle = true,
                        TurbulenceStrength = 0.5f,
                        ColorStops = VfxColorMath.TemperatureRamp(1f, 0.95f, 5),
                        SizeCurve = { new VfxFloatKey(0f, 0.9f), new VfxFloatKey(1f, 0.4f) }
                    },
                    VfxLayerPriority.Core, VfxQualityTier.Performance),
                new[]
                {
                    VfxCatalogBuilders.Control("power",
                        VfxControlTarget.ParticleCount | VfxControlTarget.ParticleSize |
                        VfxControlTarget.ParticleEmissionGain,
                        0.65f, 0.3f, 2.4f),
                    VfxCatalogBuilders.Control("heat",
                        VfxControlTarget.ParticleSize | VfxControlTarget.ParticleEmissionGain,
                        0.45f, 0.45f, 2f)
                }),
            VfxCatalogBuilders.WithControls(
                VfxCatalogBuilders.ParticleLayer("meteor.head.trail",
                    ParticleEmitterPresets.Spark("meteor.head.trail", 20) with
                    {
                        MotionPattern = ParticleMotionPattern.DirectionalStreak,
                        LifetimeMinSeconds = 0.25f, LifetimeMaxSeconds = 0.6f,
                        SpawnOffset = new VfxVec3(-1.4f, 4.2f, 0f),
                        PositionJitter = new VfxVec3(0.3f, 0.5f, 0.3f),
                        VelocityBase = new VfxVec3(3.2f, -11f, 0f),
                        GravityY = 0f,
                        ColorStops = VfxColorMath.TemperatureRamp(1.1f, 1f, 5)
                    },
                    VfxLayerPriority.Important, VfxQualityTier.Performance),
                new[]
                {
                    VfxCatalogBuilders.Control("power",
                        VfxControlTarget.ParticleCount | VfxControlTarget.ParticleEmissionGain,
                        0.55f, 0.35f, 2.2f),
                    VfxCatalogBuilders.Control("heat", VfxControlTarget.ParticleEmissionGain,
                        0.45f, 0.45f, 1.9f)
                }),
            VfxCatalogBuilders.WithControls(
                VfxCatalogBuilders.MeshLayer("meteor.streak", VfxMeshKind.Beam,
                    new VfxTimeline(0f, 0.55f, 0.03f, 0.3f),
                    new VfxColor(1f, 0.7f, 0.3f, 0.9f),
                    new VfxColor(1f, 0.3f, 0.06f, 0.1f),
                    VfxBlendMode.Additive,
                    VfxCatalogBuilders.Shader("ForgeBeamCoreShader", "beam",
                        "Assets/Shaders/ForgeBeamCoreShader.sdsl", ("role", "meteor-trail")),
                    new VfxVec3(-0.7f, 2.6f, 0f), rotation: new VfxVec3(0f, 0f, 28f),
                    scale: new VfxVec3(0.14f, 4.6f, 0.14f),
                    easing: VfxGrowthEase.Linear, growthSeconds: 0f,
                    fadeStyle: VfxMeshFadeStyle.Scale, groundConform: false),
                new[]
                {
                    VfxCatalogBuilders.Control("power",
                        VfxControlTarget.ScaleXz | VfxControlTarget.ScaleY, 0.45f, 0.4f, 1.9f),
                    VfxCatalogBuilders.Control("heat", VfxControlTarget.ScaleXz, 0.35f, 0.5f, 1.8f)
                }),
            VfxCatalogBuilders.WithControls(
                VfxCatalogBuilders.MeshLayer("meteor.scorch", VfxMeshKind.Disc,
                    new VfxTimeline(0.32f, 3f, 0.1f, 1.2f),
                    new VfxColor(0.3f, 0.18f, 0.1f, 0.85f),
                    new VfxColor(0.6f, 0.5f, 0.42f, 0.4f),
                    VfxBlendMode.Multiply,
                    VfxCatalogBuilders.WithParams(
                        VfxCatalogBuilders.Shader("ForgeGroundSigilSdfShader", "ground-sigil",
                            "Assets/Shaders/ForgeGroundSigilSdfShader.sdsl",
                            ("shape", "crackDisc"), ("palette", "scorch")),
                        ("radius", 0.86f), ("edgeWidth", 0.1f), ("crackAmount", 0.85f), ("noiseAmount", 0.34f)),
                    new VfxVec3(0f, 0.02f, 0f), null, new VfxVec3(2.4f, 0.03f, 2.4f),
                    VfxQualityTier.Balanced,
                    easing: VfxGrowthEase.Linear, growthSeconds: 0f,
                    fadeStyle: VfxMeshFadeStyle.Alpha, groundConform: true),
                new[]
                {
                    VfxCatalogBuilders.Control("radius",
                        VfxControlTarget.ScaleXz, 1f, 0.4f, 3f),
                    VfxCatalogBuilders.Control("smoke",
                        VfxControlTarget.ScaleXz, 0.25f, 0.85f, 1.6f)
                }),
            VfxCatalogBuilders.WithControls(
                VfxCatalogBuilders.ParticleLayer("meteor.crater-fire",
                    new ParticleEmitterSpec
                    {
                        Id = "meteor.crater-fire",
                        MaskShape = VfxParticleMaskShape.FlameTongue,
                        Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.FlameTongue),
                        MotionPattern = ParticleMotionPattern.FlameColumn,
                        Looping = true, SpawnRate = 14f, Count = 18,
                        LifetimeMinSeconds = 0.4f, LifetimeMaxSeconds = 0.85f,
                        SizeMin = 0.14f, SizeMax = 0.4f,
                        BlendMode = VfxBlendMode.AlphaPremultiplied,
                        AlphaAdditive = 0.12f,
                        SpawnOffset = new VfxVec3(0f, 0.18f, 0f),
                        PositionJitter = new VfxVec3(0.5f, 0.1f, 0.5f),
                        VelocityBase = new VfxVec3(0f, 1.2f, 0f),
                        VelocitySpread = new VfxVec3(0.15f, 0.5f, 0.15f),
                        SpeedVariance = 0.5f,
                        Drag = 1f,
                        BendStrength = 0.5f, RandomInitialAngle = false,
                        ColorStops = VfxColorMath.TemperatureRamp(1.05f, 0.9f, 5),
                        SizeCurve = { new VfxFloatKey(0f, 0.5f), new VfxFloatKey(0.3f, 1f), new VfxFloatKey(1f, 0.2f) }
                    },
                    VfxLayerPriority.Accent, VfxQualityTier.Performance),
                new[]
                {
                    VfxCatalogBuilders.Control("heat",
                        VfxControlTarget.ParticleCount | VfxControlTarget.ParticleSize |
                        VfxControlTarget.ParticleEmissionGain,
                        0.75f, 0.35f, 2.2f),
                    VfxCatalogBuilders.Control("radius",
                        VfxControlTarget.ParticleJitter, 0.75f, 0.45f, 2.4f),
                    VfxCatalogBuilders.Control("power",
                        VfxControlTarget.ParticleVelocity, 0.35f, 0.6f, 1.8f)
                }),
            VfxCatalogBuilders.WithControls(
                VfxCatalogBuilders.LightLayer("meteor.light",
                    new VfxTimeline(0f, 3.2f, 0.02f, 0.9f),
                    new VfxColor(1f, 0.6f, 0.22f, 1f), 8f, 22f, new VfxVec3(0f, 1f, 0f)) with
                {
                    Light = new LightLayerSpec
                    {
                        Color = new VfxColor(1f, 0.6f, 0.22f, 1f),
                        PeakIntensity = 8f, Radius = 22f,
                        IntensityCurve =
                        {
                            new VfxFloatKey(0f, 0.25f), new VfxFloatKey(0.28f, 0.15f),
                            new VfxFloatKey(0.33f, 1.7f), new VfxFloatKey(0.5f, 0.6f),
                            new VfxFloatKey(1f, 0f)
                        },
                        FlickerAmount = 0.18f,
                        EndColor = new VfxColor(0.8f, 0.24f, 0.06f, 1f)
                    }
                },
                new[]
                {
                    VfxCatalogBuilders.Control("power",
                        VfxControlTarget.LightIntensity | VfxControlTarget.LightRadius, 0.65f, 0.3f, 2.4f),
                    VfxCatalogBuilders.Control("radius",
                        VfxControlTarget.LightRadius, 0.75f, 0.4f, 2.8f),
                    VfxCatalogBuilders.Control("heat",
                        VfxControlTarget.LightIntensity, 0.45f, 0.45f, 2f)
                })
        },
        Events =
        {
            new VfxTimedEventSpec { Id = "meteor.impact", NormalizedTime = 0.32f,
                Action = VfxEventAction.SpawnEffect, TargetEffectId = "child.blast.core", Magnitude = 1.1f },
            new VfxTimedEventSpec { Id = "meteor.shake", NormalizedTime = 0.32f,
                Action = VfxEventAction.CameraShake, Magnitude = 2.8f }
        }
    };

    // ── Hard: 5s void nova — swirling charge, detonation burst ──────────────
    private static VfxEffectSpec VoidNova() => new()
    {
        Id = "sample.hard.void-nova",
        Category = "sample.hard",
        DurationSeconds = 5f,
        QualityTier = VfxQualityTier.Cinematic,
        Budget = VfxBudgetSpec.Cinematic,
        PaletteId = "void-violet",
        PrimaryColor = new VfxColor(0.55f, 0.28f, 1f, 0.9f),
        SecondaryColor = new VfxColor(0.12f, 0.03f, 0.28f, 0.7f),
        IntensityScale = 1.5f,
        Layers =
        {
            VfxCatalogBuilders.MeshLayer("nova.void-disc", VfxMeshKind.Disc,
                new VfxTimeline(0.05f, 2f, 0.4f, 0.6f),
                new VfxColor(0.18f, 0.08f, 0.3f, 0.85f),
                new VfxColor(0.05f, 0.02f, 0.12f, 0.5f),
                VfxBlendMode.Multiply,
                VfxCatalogBuilders.WithParams(
                    VfxCatalogBuilders.Shader("ForgeGroundSigilSdfShader", "ground-sigil",
                        "Assets/Shaders/ForgeGroundSigilSdfShader.sdsl", ("shape", "crackDisc")),
                    ("radius", 0.78f), ("edgeWidth", 0.24f), ("crackAmount", 0.6f), ("noiseAmount", 0.55f)),
                new VfxVec3(0f, 1.3f, 0f), new VfxVec3(90f, 0f, 0f), new VfxVec3(1.7f, 0.05f, 1.7f),
                easing: VfxGrowthEase.Linear, growthSeconds: 0f, fadeStyle: VfxMeshFadeStyle.Alpha,
                groundConform: false),
            // Gather: tight swirling inflow.
            VfxCatalogBuilders.ParticleLayer("nova.charge-plasma",
                new ParticleEmitterSpec
                {
                    Id = "nova.charge-plasma",
                    MaskShape = VfxParticleMaskShape.PlasmaLobe,
                    Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.PlasmaLobe),
                    MotionPattern = ParticleMotionPattern.OrbitalCore,
                    Count = 20, Looping = true, SpawnRate = 12f,
                    LifetimeMinSeconds = 0.7f, LifetimeMaxSeconds = 1.4f,
                    SizeMin = 0.22f, SizeMax = 0.5f,
                    BlendMode = VfxBlendMode.Additive, AlphaAdditive = 1f,
                    SpawnOffset = new VfxVec3(0f, 1.3f, 0f),
                    PositionJitter = new VfxVec3(0.8f, 0.3f, 0.8f),
                    SwirlStrength = 3.8f,
                    ColorStops = VfxColorMath.HsvGradient(
                        new VfxColor(0.6f, 0.3f, 1f, 0.9f), new VfxColor(0.15f, 0.02f, 0.4f, 0f), 4)
                },
                VfxLayerPriority.Core, VfxQualityTier.Performance),
            VfxCatalogBuilders.ParticleLayer("nova.gather",
                ParticleEmitterPresets.Mote("nova.gather", 16) with
                {
                    Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.GlowOrb),
                    MaskShape = VfxParticleMaskShape.GlowOrb,
                    Looping = true, SpawnRate = 10f,
                    LifetimeMinSeconds = 0.4f, LifetimeMaxSeconds = 0.8f,
                    SpawnOffset = new VfxVec3(0f, 1.3f, 0f),
                    PositionJitter = new VfxVec3(1.3f, 0.6f, 1.3f),
                    SwirlStrength = 3f,
                    ColorStops = VfxColorMath.AnalogousRamp(
                        new VfxColor(0.6f, 0.35f, 1f, 0.7f), 24f, 4)
                },
                VfxLayerPriority.Accent, VfxQualityTier.Performance),
            // Shrapnel: gravity arc.
            VfxCatalogBuilders.ParticleLayer("nova.shrapnel",
                ParticleEmitterPresets.Shard("nova.shrapnel", 20) with
                {
                    Looping = true, SpawnRate = 9f,
                    LifetimeMinSeconds = 0.5f, LifetimeMaxSeconds = 1.3f,
                    SpawnOffset = new VfxVec3(0f, 1.4f, 0f),
                    PositionJitter = new VfxVec3(0.6f, 0.4f, 0.6f),
                    VelocityBase = new VfxVec3(0f, 0.5f, 0f),
                    VelocitySpread = new VfxVec3(2.4f, 1.8f, 2.4f),
                    GravityY = -2.6f,
                    ColorStops = VfxColorMath.AnalogousRamp(
                        new VfxColor(0.7f, 0.45f, 1f, 0.85f), 26f, 4)
                },
                VfxLayerPriority.Accent, VfxQualityTier.Balanced),
            VfxCatalogBuilders.ParticleLayer("nova.smoke",
                ParticleEmitterPresets.Smoke("nova.smoke", 10) with
                {
                    MotionPattern = ParticleMotionPattern.FlameColumn,
                    Looping = true, SpawnRate = 4f,
                    SpawnOffset = new VfxVec3(0f, 1.2f, 0f),
                    PositionJitter = new VfxVec3(0.6f, 0.3f, 0.6f),
                    BendStrength = 0.6f,
                    ColorStops =
                    [
                        new VfxColorStop(0f, new VfxColor(0.22f, 0.12f, 0.32f, 0.3f)),
                        new VfxColorStop(1f, VfxColor.Transparent)
                    ]
                },
                VfxLayerPriority.Accent, VfxQualityTier.Balanced),
            VfxCatalogBuilders.LightLayer("nova.light",
                new VfxTimeline(0f, 4.6f, 0.3f, 0.7f),
                new VfxColor(0.5f, 0.25f, 1f, 1f), 7f, 20f, new VfxVec3(0f, 1.4f, 0.3f)) with
            {
                Light = new LightLayerSpec
                {
                    Color = new VfxColor(0.5f, 0.25f, 1f, 1f),
                    PeakIntensity = 7f, Radius = 20f,
                    IntensityCurve =
                    {
                        new VfxFloatKey(0f, 0.3f), new VfxFloatKey(0.38f, 0.1f),
                        new VfxFloatKey(0.43f, 1.8f), new VfxFloatKey(0.6f, 0.7f),
                        new VfxFloatKey(1f, 0f)
                    },
                    FlickerAmount = 0.08f,
                    EndColor = new VfxColor(0.9f, 0.7f, 1f, 1f)
                }
            }
        },
        Events =
        {
            new VfxTimedEventSpec { Id = "nova.detonate", NormalizedTime = 0.4f,
                Action = VfxEventAction.SpawnEffect, TargetEffectId = "sample.child.nova-burst",
                Offset = new VfxVec3(0f, 1.3f, 0f), Magnitude = 1.1f },
            new VfxTimedEventSpec { Id = "nova.shake", NormalizedTime = 0.4f,
                Action = VfxEventAction.CameraShake, Magnitude = 3f }
        }
    };

    // ── Child: 1.3s venom puff — billows UP + curls outward ─────────────────
    private static VfxEffectSpec VenomPuff() => new()
    {
        Id = "sample.child.venom-puff",
        Category = "sample.child",
        DurationSeconds = 1.3f,
        PaletteId = "venom-green",
        PrimaryColor = new VfxColor(0.6f, 0.95f, 0.35f, 0.85f),
        Layers =
        {
            VfxCatalogBuilders.ParticleLayer("puff.gas",
                ParticleEmitterPresets.Smoke("puff.gas", 10) with
                {
                    LifetimeMinSeconds = 0.5f, LifetimeMaxSeconds = 1f,
                    SizeMin = 0.25f, SizeMax = 0.7f,
                    PositionJitter = new VfxVec3(0.25f, 0.15f, 0.25f),
                    VelocityBase = new VfxVec3(0f, 0.9f, 0f),
                    BendStrength = 0.8f,
                    ColorStops = VfxColorMath.AnalogousRamp(
                        new VfxColor(0.5f, 0.85f, 0.3f, 0.4f), 24f, 4)
                },
                VfxLayerPriority.Important, VfxQualityTier.Performance),
            VfxCatalogBuilders.ParticleLayer("puff.motes",
                ParticleEmitterPresets.Mote("puff.motes", 8) with
                {
                    Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.GlowOrb),
                    MaskShape = VfxParticleMaskShape.GlowOrb,
                    LifetimeMinSeconds = 0.3f, LifetimeMaxSeconds = 0.7f,
                    PositionJitter = new VfxVec3(0.3f, 0.2f, 0.3f),
                    SwirlStrength = 1.5f,
                    ColorStops = VfxColorMath.AnalogousRamp(
                        new VfxColor(0.65f, 1f, 0.4f, 0.6f), 18f, 3)
                },
                VfxLayerPriority.Accent, VfxQualityTier.Performance),
            VfxCatalogBuilders.LightLayer("puff.light",
                new VfxTimeline(0f, 0.9f, 0.05f, 0.5f),
                new VfxColor(0.55f, 0.95f, 0.3f, 1f), 1.4f, 6f, VfxVec3.Zero) with
            {
                Light = new LightLayerSpec
                {
                    Color = new VfxColor(0.55f, 0.95f, 0.3f, 1f),
                    PeakIntensity = 1.4f, Radius = 6f,
                    IntensityCurve = { new VfxFloatKey(0f, 1.2f), new VfxFloatKey(1f, 0f) }
                }
            }
        }
    };

    // ── Child: 2s impact burst — readable flash, expanding shockwave ────────
    private static VfxEffectSpec NovaBurst() => new()
    {
        Id = "sample.child.nova-burst",
        Category = "sample.child",
        DurationSeconds = 2f,
        QualityTier = VfxQualityTier.Quality,
        PaletteId = "void-violet",
        PrimaryColor = new VfxColor(0.7f, 0.45f, 1f, 0.95f),
        IntensityScale = 1.6f,
        Layers =
        {
            VfxCatalogBuilders.ParticleLayer("burst.plasma",
                new ParticleEmitterSpec
                {
                    Id = "burst.plasma",
                    MaskShape = VfxParticleMaskShape.PlasmaLobe,
                    Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.PlasmaLobe),
                    MotionPattern = ParticleMotionPattern.RadialBurst,
                    Count = 30,
                    LifetimeMinSeconds = 0.3f, LifetimeMaxSeconds = 0.8f,
                    SizeMin = 0.2f, SizeMax = 0.5f,
                    BlendMode = VfxBlendMode.Additive, AlphaAdditive = 1f,
                    SpawnDistribution = VfxSpawnDistribution.Gaussian,
                    PositionJitter = new VfxVec3(0.2f, 0.2f, 0.2f),
                    VelocitySpread = new VfxVec3(2.6f, 2.2f, 2.6f),
                    SpeedVariance = 0.6f,
                    Drag = 1.5f,
                    ColorStops = VfxColorMath.HsvGradient(
                        new VfxColor(0.85f, 0.7f, 1f, 0.95f), new VfxColor(0.3f, 0.06f, 0.6f, 0f), 4),
                    SizeCurve = { new VfxFloatKey(0f, 0.5f), new VfxFloatKey(0.3f, 1.2f), new VfxFloatKey(1f, 0.3f) }
                },
                VfxLayerPriority.Core, VfxQualityTier.Performance),
            VfxCatalogBuilders.ParticleLayer("burst.rings",
                new ParticleEmitterSpec
                {
                    Id = "burst.rings",
                    MaskShape = VfxParticleMaskShape.DitherMote,
                    Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.DitherMote),
                    MotionPattern = ParticleMotionPattern.ShockwaveVector,
                    Count = 12,
                    LifetimeMinSeconds = 0.4f, LifetimeMaxSeconds = 0.8f,
                    SizeMin = 0.12f, SizeMax = 0.24f,
                    BlendMode = VfxBlendMode.Additive, AlphaAdditive = 0.7f,
                    PositionJitter = new VfxVec3(0.5f, 0.05f, 0.5f),
                    ColorStops = VfxColorMath.HsvGradient(
                        new VfxColor(0.8f, 0.6f, 1f, 0.8f), new VfxColor(0.35f, 0.1f, 0.7f, 0f), 3)
                },
                VfxLayerPriority.Important, VfxQualityTier.Performance),
            VfxCatalogBuilders.MeshLayer("burst.flash", VfxMeshKind.Sphere,
                new VfxTimeline(0f, 0.5f, 0.02f, 0.3f),
                new VfxColor(0.9f, 0.8f, 1f, 0.9f), new VfxColor(0.5f, 0.2f, 1f, 0.05f),
                VfxBlendMode.Additive,
                scale: new VfxVec3(1.5f, 1.5f, 1.5f),
                easing: VfxGrowthEase.Linear, growthSeconds: 0f, fadeStyle: VfxMeshFadeStyle.Scale,
                groundConform: false),
            VfxCatalogBuilders.LightLayer("burst.light",
                new VfxTimeline(0f, 1.2f, 0.02f, 0.7f),
                new VfxColor(0.7f, 0.5f, 1f, 1f), 8f, 22f, VfxVec3.Zero) with
            {
                Light = new LightLayerSpec
                {
                    Color = new VfxColor(0.7f, 0.5f, 1f, 1f),
                    PeakIntensity = 8f, Radius = 22f,
                    IntensityCurve = { new VfxFloatKey(0f, 1.6f), new VfxFloatKey(0.2f, 0.7f), new VfxFloatKey(1f, 0f) },
                    EndColor = new VfxColor(0.95f, 0.85f, 1f, 1f)
                }
            }
        }
    };

    // ── Manual: CONE — surface ring ∩ angle gate, rotating wisps, heat glow ─
    private static VfxEffectSpec EmberCone() => new()
    {
        Id = "sample.easy.ember-cone",
        Category = "sample.easy",
        DurationSeconds = 6f,
        QualityTier = VfxQualityTier.Balanced,
        Budget = VfxBudgetSpec.AmbientLoop,
        PaletteId = "ember-fountain",
        PrimaryColor = new VfxColor(1f, 0.6f, 0.2f, 0.95f),
        SecondaryColor = new VfxColor(0.55f, 0.14f, 0.03f, 0.4f),
        Parameters = { VfxCatalogBuilders.HeatParam(1f, 0.3f, 1.8f) },
        Layers =
        {
            VfxCatalogBuilders.WithControls(
                VfxCatalogBuilders.ParticleLayer("cone.embers",
                    ParticleEmitterPresets.Spark("cone.embers", 26) with
                    {
                        Looping = true, SpawnRate = 22f,
                        LifetimeMinSeconds = 0.6f, LifetimeMaxSeconds = 1.4f,
                        EmitShape = VfxParticleEmitShape.Cone,
                        EmitPlacement = VfxEmitPlacement.Surface,
                        EmitRadius = 0.5f,
                        EmitConeAngleDegrees = 22f,
                        PositionJitter = VfxVec3.Zero,
                        VelocityBase = new VfxVec3(0f, 2.2f, 0f),
                        VelocitySpread = new VfxVec3(0.3f, 0.8f, 0.3f),
                        GravityY = -1.2f,
                        SpinDegreesPerSecond = 320f,
                        SpinCurve = [new VfxFloatKey(0f, 1f), new VfxFloatKey(1f, 0.2f)],
                        InitialAngleMinDegrees = -540f, InitialAngleMaxDegrees = 540f,
                        ColorStops = VfxColorMath.TemperatureRamp(1.05f, 0.95f, 5)
                    },
                    VfxLayerPriority.Core, VfxQualityTier.Performance),
                new[] { VfxCatalogBuilders.Control("heat",
                    VfxControlTarget.ParticleCount | VfxControlTarget.ParticleVelocity |
                    VfxControlTarget.ParticleEmissionGain, 0.7f, 0.35f, 2f) }),
            VfxCatalogBuilders.ParticleLayer("cone.glow",
                ParticleEmitterPresets.Mote("cone.glow", 6) with
                {
                    MaskShape = VfxParticleMaskShape.GlowOrb,
                    Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.GlowOrb),
                    Looping = true, SpawnRate = 4f, SizeMin = 0.25f, SizeMax = 0.45f,
                    SpawnOffset = new VfxVec3(0f, 0.3f, 0f),
                    PositionJitter = new VfxVec3(0.12f, 0.08f, 0.12f),
                    VelocityBase = new VfxVec3(0f, 0.1f, 0f),
                    ColorStops = new List<VfxColorStop>
                    {
                        new(0f, new VfxColor(1f, 0.7f, 0.3f, 0.6f)),
                        new(1f, new VfxColor(1f, 0.35f, 0.06f, 0f))
                    }
                },
                VfxLayerPriority.Important, VfxQualityTier.Performance),
            VfxCatalogBuilders.LightLayer("cone.light",
                new VfxTimeline(0f, 5.8f, 0.3f, 0.3f),
                new VfxColor(1f, 0.6f, 0.24f, 1f), 3f, 7f, new VfxVec3(0f, 0.6f, 0f)) with
            {
                Light = new LightLayerSpec
                {
                    Color = new VfxColor(1f, 0.6f, 0.24f, 1f),
                    PeakIntensity = 3f, Radius = 7f, FlickerAmount = 0.2f
                }
            }
        }
    };

    // ── Manual: sphere volume + lissajous orbit ─────────────────────────────
    private static VfxEffectSpec FairySwarm() => new()
    {
        Id = "sample.moderate.fairy-swarm",
        Category = "sample.moderate",
        DurationSeconds = 8f,
        QualityTier = VfxQualityTier.Quality,
        Budget = VfxBudgetSpec.AmbientLoop,
        PaletteId = "fairy-green",
        PrimaryColor = new VfxColor(0.55f, 1f, 0.7f, 0.9f),
        SecondaryColor = new VfxColor(0.1f, 0.5f, 0.35f, 0.3f),
        Parameters = { VfxCatalogBuilders.PowerParam(1f, 0.3f, 2f) },
        Layers =
        {
            VfxCatalogBuilders.WithControls(
                VfxCatalogBuilders.ParticleLayer("swarm.motes",
                    ParticleEmitterPresets.Mote("swarm.motes", 22) with
                    {
                        MaskShape = VfxParticleMaskShape.GlowOrb,
                        Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.GlowOrb),
                        Looping = true, SpawnRate = 8f,
                        LifetimeMinSeconds = 2f, LifetimeMaxSeconds = 3.5f,
                        SizeMin = 0.05f, SizeMax = 0.16f,
                        EmitShape = VfxParticleEmitShape.Sphere, EmitRadius = 0.35f,
                        PositionJitter = VfxVec3.Zero,
                        SpawnOffset = new VfxVec3(0f, 1.1f, 0f),
                        VelocityBase = VfxVec3.Zero,
                        VelocitySpread = new VfxVec3(0.04f, 0.04f, 0.04f),
                        WiggleAmplitude = 0f,
                        Parametric = new ParametricMotionSpec
                        {
                            Kind = VfxParametricKind.Lissajous,
                            AmplitudeVector = new VfxVec3(0.7f, 0.45f, 0.7f),
                            FrequencyHz = 0.35f, FrequencyRatio = 3f, PhaseJitter = 1f
                        },
                        SizeCurveEase = VfxCurveEase.EaseOut,
                        SizeCurve =
                        [
                            new VfxFloatKey(0f, 0.2f), new VfxFloatKey(0.25f, 1f), new VfxFloatKey(1f, 0.15f)
                        ],
                        ColorStops = VfxColorMath.AnalogousRamp(
                            new VfxColor(0.55f, 1f, 0.7f, 0.9f), 24f, 5)
                    },
                    VfxLayerPriority.Core, VfxQualityTier.Performance),
                new[] { VfxCatalogBuilders.Control("power",
                    VfxControlTarget.ParticleCount | VfxControlTarget.ParticleParametricAmplitude,
                    0.7f, 0.4f, 2f) }),
            VfxCatalogBuilders.ParticleLayer("swarm.dust",
                ParticleEmitterPresets.Mote("swarm.dust", 10) with
                {
                    MaskShape = VfxParticleMaskShape.DitherMote,
                    Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.DitherMote),
                    Looping = true, SpawnRate = 5f, SizeMin = 0.03f, SizeMax = 0.09f,
                    SpawnOffset = new VfxVec3(0f, 1.1f, 0f),
                    PositionJitter = new VfxVec3(0.6f, 0.4f, 0.6f),
                    VelocityBase = new VfxVec3(0f, -0.08f, 0f),
                    VelocitySpread = new VfxVec3(0.06f, 0.05f, 0.06f),
                    ColorStops = new List<VfxColorStop>
                    {
                        new(0f, new VfxColor(0.8f, 1f, 0.85f, 0.5f)), new(1f, VfxColor.Transparent)
                    }
                },
                VfxLayerPriority.Accent, VfxQualityTier.Balanced),
            VfxCatalogBuilders.LightLayer("swarm.light",
                new VfxTimeline(0f, 7.8f, 0.4f, 0.4f),
                new VfxColor(0.6f, 1f, 0.75f, 1f), 2.4f, 6f, new VfxVec3(0f, 1.1f, 0f)) with
            {
                Light = new LightLayerSpec
                {
                    Color = new VfxColor(0.6f, 1f, 0.75f, 1f),
                    PeakIntensity = 2.4f, Radius = 6f,
                    PulseShape = VfxLightPulse.Sine, PulseFrequencyHz = 0.8f, PulseDepth = 0.35f
                }
            }
        }
    };

    // ── Manual: inverse-Gaussian engulfing shell + streak implosion → burst ─
    private static VfxEffectSpec NovaImplosion() => new()
    {
        Id = "sample.hard.nova-implosion",
        Category = "sample.hard",
        DurationSeconds = 2.2f,
        QualityTier = VfxQualityTier.Quality,
        Budget = VfxBudgetSpec.CombatOneShot,
        PaletteId = "void-violet",
        PrimaryColor = new VfxColor(0.75f, 0.55f, 1f, 0.95f),
        SecondaryColor = new VfxColor(0.25f, 0.08f, 0.5f, 0.4f),
        Intent = new VfxEffectIntentSpec
        {
            Purpose = "Shell implosion → core detonation",
            Importance = VfxImportanceTier.EliteSkill,
            PrimaryShape = "collapsing sphere shell",
            PeakSeconds = 1.25f
        },
        Parameters = { VfxCatalogBuilders.PowerParam(1f, 0.3f, 2.5f) },
        Layers =
        {
            VfxCatalogBuilders.WithControls(
                VfxCatalogBuilders.ParticleLayer("implosion.shell",
                    new ParticleEmitterSpec
                    {
                        Id = "implosion.shell",
                        MaskShape = VfxParticleMaskShape.GlowOrb,
                        Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.GlowOrb),
                        BlendMode = VfxBlendMode.Additive, AlphaAdditive = 1f,
                        Count = 40,
                        LifetimeMinSeconds = 0.9f, LifetimeMaxSeconds = 1.25f,
                        SizeMin = 0.07f, SizeMax = 0.2f,
                        EmitShape = VfxParticleEmitShape.Sphere,
                        EmitPlacement = VfxEmitPlacement.Shell, EmitShellThickness = 0.12f,
                        SpawnDistribution = VfxSpawnDistribution.InverseGaussian,
                        EmitRadius = 1.6f,
                        PositionJitter = VfxVec3.Zero,
                        SpawnOffset = new VfxVec3(0f, 1.1f, 0f),
                        VelocityBase = VfxVec3.Zero,
                        VelocitySpread = new VfxVec3(0.05f, 0.05f, 0.05f),
                        AttractorStrength = 6f,
                        AttractorCenter = new VfxVec3(0f, 1.1f, 0f),
                        AttractorFalloffPower = 0.8f,
                        AnchorSpace = VfxAnchorSpace.LocalStick,
                        ColorStops = VfxColorMath.HsvGradient(
                            new VfxColor(0.8f, 0.6f, 1f, 0.9f), new VfxColor(0.95f, 0.9f, 1f, 0f), 4),
                        SizeCurve = [new VfxFloatKey(0f, 0.6f), new VfxFloatKey(0.8f, 1f), new VfxFloatKey(1f, 1.6f)]
                    },
                    VfxLayerPriority.Core, VfxQualityTier.Performance),
                new[] { VfxCatalogBuilders.Control("power",
                    VfxControlTarget.ParticleCount | VfxControlTarget.ParticleSize |
                    VfxControlTarget.ParticleEmissionGain, 0.7f, 0.4f, 2.2f) }),
            VfxCatalogBuilders.ParticleLayer("implosion.streaks",
                new ParticleEmitterSpec
                {
                    Id = "implosion.streaks",
                    MaskShape = VfxParticleMaskShape.Streak,
                    Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.Streak),
                    BlendMode = VfxBlendMode.Additive, AlphaAdditive = 0.85f,
                    Count = 18,
                    LifetimeMinSeconds = 0.7f, LifetimeMaxSeconds = 1.1f,
                    SizeMin = 0.08f, SizeMax = 0.18f,
                    EmitShape = VfxParticleEmitShape.Sphere,
                    EmitPlacement = VfxEmitPlacement.Surface, EmitRadius = 1.5f,
                    PositionJitter = VfxVec3.Zero,
                    SpawnOffset = new VfxVec3(0f, 1.1f, 0f),
                    VelocityBase = VfxVec3.Zero,
                    VelocitySpread = new VfxVec3(0.05f, 0.05f, 0.05f),
                    AttractorStrength = 7f,
                    AttractorCenter = new VfxVec3(0f, 1.1f, 0f),
                    AttractorFalloffPower = 0.7f,
                    AnchorSpace = VfxAnchorSpace.LocalStick,
                    ShapeKind = VfxParticleShapeKind.VelocityAligned,
                    VelocityStretchFactor = 3f,
                    ColorStops = new List<VfxColorStop>
                    {
                        new(0f, new VfxColor(0.85f, 0.7f, 1f, 0.8f)), new(1f, VfxColor.Transparent)
                    }
                },
                VfxLayerPriority.Important, VfxQualityTier.Balanced),
            VfxCatalogBuilders.LightLayer("implosion.light",
                new VfxTimeline(0f, 1.35f, 0.05f, 0.15f),
                new VfxColor(0.7f, 0.5f, 1f, 1f), 4.5f, 12f, new VfxVec3(0f, 1.1f, 0f)) with
            {
                Light = new LightLayerSpec
                {
                    Color = new VfxColor(0.7f, 0.5f, 1f, 1f),
                    PeakIntensity = 4.5f, Radius = 12f,
                    IntensityCurve = { new VfxFloatKey(0f, 0.1f), new VfxFloatKey(1f, 1f) },
                    IntensityCurveEase = VfxCurveEase.EaseIn
                }
            }
        },
        Events =
        {
            new VfxTimedEventSpec { Id = "implosion.detonate", NormalizedTime = 0.57f,
                Action = VfxEventAction.SpawnEffect, TargetEffectId = "sample.child.nova-burst",
                Offset = new VfxVec3(0f, 1.1f, 0f) },
            new VfxTimedEventSpec { Id = "implosion.shake", NormalizedTime = 0.6f,
                Action = VfxEventAction.CameraShake, Magnitude = 0.9f,
                MinLevel = 1 }
        }
    };
}
