namespace StrideVfxForge.Core;

/// <summary>Shared Aldeto VFX — one definition per effect.</summary>
public static partial class AldetoEffectCatalog
{
    // ---------------------------------------------------------- Campfire
    private static VfxEffectSpec Campfire() => new()
    {
        Id = "environment.campfire",
        Category = "environment.fire",
        DurationSeconds = 600f,
        QualityTier = VfxQualityTier.Balanced,
        Budget = VfxBudgetSpec.AmbientLoop,
        PaletteId = "living-fire",
        PrimaryColor = new VfxColor(1f, 0.62f, 0.18f, 0.96f),
        SecondaryColor = new VfxColor(0.72f, 0.12f, 0.025f, 0.18f),
        Intent = new VfxEffectIntentSpec
        {
            Purpose = "Ground campfire fixture with coal bed", Importance = VfxImportanceTier.Ambient,
            PrimaryShape = "broad log fire", PeakSeconds = 0.4f,
        },
        Parameters =
        {
            ThemeParam(VfxTheme.Fire),
            VfxCatalogBuilders.PowerParam(1f, 0.1f, 3f),
            VfxCatalogBuilders.SmokeParam(1f, 0, 2.5f),
            VfxCatalogBuilders.HeatParam(1f, 0.2f, 2.5f),
        },
        Levels = new VfxLevelSpec(),
        Optimization = FixtureOptimization(),
        Layers =
        {
            VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("fire.main", FlameEmitter("fire.main",
                new VfxVec3(0, 0.22f, 0), 30, 22f, 0.16f, 0.55f) with
            {
                EmitShape = VfxParticleEmitShape.Disc, EmitRadius = 0.28f,
                PositionJitter = new VfxVec3(0, 0.2f, 0), VelocityBase = new VfxVec3(0, 1.5f, 0),
                SizeCurve = new()
                {
                    new VfxFloatKey(0, 0.28f), new VfxFloatKey(0.35f, 1.05f), new VfxFloatKey(1f, 0.18f),
                },
            }, VfxLayerPriority.Core, VfxQualityTier.Performance) with
            { Beat = VfxBeatKind.Sustain, ThemeSlot = VfxThemeSlot.Primary },
                VfxCatalogBuilders.Control("heat", VfxControlTarget.ParticleCount | VfxControlTarget.ParticleSize
                        | VfxControlTarget.ParticleEmissionGain, 0.7f, 0.35f, 2f),
                VfxCatalogBuilders.Control("power", VfxControlTarget.ParticleCount | VfxControlTarget.ParticleVelocity,
                        0.45f, 0.5f, 1.8f)),
            VfxCatalogBuilders.ParticleLayer("fire.lowflame", LowFlameEmitter("fire.lowflame",
                0.30f, 0.09f, 12, 14f, 0.08f, 0.20f), VfxLayerPriority.Important, VfxQualityTier.Performance) with
            { Beat = VfxBeatKind.Sustain, ThemeSlot = VfxThemeSlot.Primary },
            VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("fire.side.left", FlameEmitter("fire.side.left",
                new VfxVec3(-0.30f, 0.12f, -0.10f), 12, 9f, 0.10f, 0.34f) with
            { PositionJitter = new VfxVec3(0.05f, 0.14f, 0.05f) },
                VfxLayerPriority.Important, VfxQualityTier.Performance) with
            { Beat = VfxBeatKind.Sustain, ThemeSlot = VfxThemeSlot.Primary },
                VfxCatalogBuilders.Control("power", VfxControlTarget.ParticleCount | VfxControlTarget.ParticleVelocity,
                    0.55f, 0.45f, 1.8f)),
            VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("fire.side.right", FlameEmitter("fire.side.right",
                new VfxVec3(0.30f, 0.12f, 0.10f), 12, 8f, 0.09f, 0.32f) with
            { PositionJitter = new VfxVec3(0.05f, 0.14f, 0.05f) },
                VfxLayerPriority.Important, VfxQualityTier.Performance) with
            { Beat = VfxBeatKind.Sustain, ThemeSlot = VfxThemeSlot.Primary, MinLevel = 2 },
                VfxCatalogBuilders.Control("power", VfxControlTarget.ParticleCount | VfxControlTarget.ParticleVelocity,
                    0.55f, 0.45f, 1.8f)),
            VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("fire.coals", new ParticleEmitterSpec
            {
                Id = "fire.coals", Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.GlowOrb),
                MaskShape = VfxParticleMaskShape.GlowOrb, BlendMode = VfxBlendMode.Additive, AlphaAdditive = 1f,
                Looping = true, SpawnRate = 3f, Count = 6,
                LifetimeMinSeconds = 1.4f, LifetimeMaxSeconds = 2.4f,
                SizeMin = 0.30f, SizeMax = 0.50f,
                EmitShape = VfxParticleEmitShape.Disc, EmitRadius = 0.35f,
                SpawnOffset = new VfxVec3(0, 0.1f, 0), PositionJitter = new VfxVec3(0, 0.03f, 0),
                VelocityBase = new VfxVec3(0, 0.02f, 0), VelocitySpread = new VfxVec3(0.01f, 0.02f, 0.01f),
                ColorStops = { new VfxColorStop(0, new VfxColor(1, 0.45f, 0.1f, 0.5f)),
                    new VfxColorStop(1, new VfxColor(0.6f, 0.12f, 0.02f, 0f)) },
            }, VfxLayerPriority.Important, VfxQualityTier.Performance) with
            { Beat = VfxBeatKind.Sustain, ThemeSlot = VfxThemeSlot.Primary },
                VfxCatalogBuilders.Control("heat", VfxControlTarget.ParticleSize | VfxControlTarget.ParticleEmissionGain,
                    0.6f, 0.4f, 2f)),
            VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("fire.embers", ParticleEmitterPresets.Spark("fire.embers", 14) with
            {
                Looping = true, SpawnRate = 8f, SpawnOffset = new VfxVec3(0, 0.4f, 0),
                PositionJitter = new VfxVec3(0.26f, 0.1f, 0.26f), VelocityBase = new VfxVec3(0, 1.45f, 0),
                GravityY = 0.3f, TurbulenceStrength = 0.8f,
                ColorStops = VfxColorMath.TemperatureRamp(1.05f, 0.95f),
            }, VfxLayerPriority.Accent, VfxQualityTier.Performance) with
            { Beat = VfxBeatKind.EnvironmentResponse, ThemeSlot = VfxThemeSlot.Primary },
                VfxCatalogBuilders.Control("heat", VfxControlTarget.ParticleCount | VfxControlTarget.ParticleVelocity
                        | VfxControlTarget.ParticleEmissionGain, 0.65f, 0.35f, 2f)),
            VfxCatalogBuilders.ParticleLayer("fire.crown", LowFlameEmitter("fire.crown",
                0.20f, 0.62f, 8, 8f, 0.07f, 0.16f), VfxLayerPriority.Accent, VfxQualityTier.Performance) with
            { Beat = VfxBeatKind.Sustain, ThemeSlot = VfxThemeSlot.Primary, MinLevel = 3 },
            VfxCatalogBuilders.ParticleLayer("fire.embers.rich", ParticleEmitterPresets.Spark("fire.embers.rich", 10) with
            {
                Looping = true, SpawnRate = 6f, SpawnOffset = new VfxVec3(0, 0.45f, 0),
                PositionJitter = new VfxVec3(0.24f, 0.1f, 0.24f), VelocityBase = new VfxVec3(0, 1.55f, 0),
                GravityY = 0.3f, TurbulenceStrength = 0.95f, SpinDegreesPerSecond = 90f,
                ColorStops = VfxColorMath.TemperatureRamp(1.05f, 0.95f),
            }, VfxLayerPriority.Accent, VfxQualityTier.Performance) with
            { Beat = VfxBeatKind.EnvironmentResponse, ThemeSlot = VfxThemeSlot.Primary, MinLevel = 4 },
            VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("fire.smoke", ParticleEmitterPresets.Smoke("fire.smoke", 12) with
            {
                Looping = true, SpawnRate = 5f,
                LifetimeMinSeconds = 1.5f, LifetimeMaxSeconds = 2.8f,
                SizeMin = 0.35f, SizeMax = 1.10f,
                SpawnOffset = new VfxVec3(0, 0.9f, 0),
                PositionJitter = new VfxVec3(0.2f, 0.14f, 0.2f), VelocityBase = new VfxVec3(0, 0.7f, 0),
                SpeedVariance = 0.4f, Drag = 0.6f, BendStrength = 0.7f, BendFrequency = 0.55f, CurlStrength = 0.6f,
                ColorStops = new()
                {
                    new VfxColorStop(0, new VfxColor(0.27f, 0.24f, 0.22f, 0.30f)),
                    new VfxColorStop(0.6f, new VfxColor(0.22f, 0.20f, 0.19f, 0.24f)),
                    new VfxColorStop(1, VfxColor.Transparent),
                },
            }, VfxLayerPriority.Accent, VfxQualityTier.Balanced) with
            { Beat = VfxBeatKind.Residue },
                VfxCatalogBuilders.Control("smoke", VfxControlTarget.ParticleCount | VfxControlTarget.ParticleSize
                        | VfxControlTarget.ParticleEmissionGain, 1f, 0.1f, 2.2f)),
            VfxCatalogBuilders.ParticleLayer("fire.haze", VfxCatalogBuilders.HeatHaze(
                "fire.haze", new VfxVec3(0, 0.72f, 0), new VfxVec3(0.25f, 0.18f, 0.25f)),
                VfxLayerPriority.Accent, VfxQualityTier.Quality) with
            { Beat = VfxBeatKind.Residue },
            VfxCatalogBuilders.WithControls(
                VfxCatalogBuilders.LightLayer("fire.light", new VfxTimeline(0, 599, 0.5f, 0.5f),
                new VfxColor(1f, 0.58f, 0.22f, 1f), 3.2f, 8f, new VfxVec3(0, 0.5f, 0)) with
                { Beat = VfxBeatKind.Sustain,
                    Light = new LightLayerSpec { Color = new VfxColor(1f, 0.58f, 0.22f, 1f), PeakIntensity = 3.2f,
                        Radius = 8f, FlickerAmount = 0.16f, EndColor = new VfxColor(1f, 0.44f, 0.12f, 1f) } },
                VfxCatalogBuilders.Control("heat", VfxControlTarget.LightIntensity | VfxControlTarget.LightRadius,
                    0.55f, 0.45f, 2f), VfxCatalogBuilders.Control("power", VfxControlTarget.LightIntensity,
                    0.45f, 0.5f, 1.8f)),
        },
    };

    // ----------------------------------------------------- Burning Status
    private static VfxEffectSpec BurningStatus() => new()
    {
        Id = "aldeto.status.burning",
        Category = "status.fire",
        DurationSeconds = 3f,
        QualityTier = VfxQualityTier.Balanced,
        Budget = VfxBudgetSpec.CombatFeedback,
        PaletteId = "burning-body",
        PrimaryColor = new VfxColor(1f, 0.48f, 0.1f, 0.9f),
        SecondaryColor = new VfxColor(0.48f, 0.06f, 0.01f, 0f),
        Intent = new VfxEffectIntentSpec
        {
            Purpose = "Readable attached burning status", Importance = VfxImportanceTier.Skill,
            PrimaryShape = "body-clinging flame cluster", PeakSeconds = 0.15f,
        },
        Parameters =
        {
            VfxCatalogBuilders.PowerParam(1f, 0.1f, 3f),
            VfxCatalogBuilders.HeatParam(1f, 0.2f, 2.5f),
        },
        Levels = new VfxLevelSpec(),
        Layers =
        {
            VfxCatalogBuilders.MaterialLayer("burn.surface", "body",
                VfxCatalogBuilders.Shader("ForgeStatusSurfaceShader", "status-surface",
                    "Assets/Shaders/ForgeStatusSurfaceShader.sdsl", ("variant", "burn")),
                new VfxTimeline(0, 2.95f, 0.08f, 0.32f)) with
            { Beat = VfxBeatKind.Contact,
                Material = new MaterialLayerSpec { TargetTag = "body", SurfacePriority = 50,
                    Shader = VfxCatalogBuilders.Shader("ForgeStatusSurfaceShader", "status-surface",
                        "Assets/Shaders/ForgeStatusSurfaceShader.sdsl", ("variant", "burn")) } },
            VfxCatalogBuilders.ParticleLayer("burn.chest", FlameEmitter("burn.chest",
                new VfxVec3(0, 0.75f, 0), 20, 18f, 0.12f, 0.42f) with
            {
                LifetimeMaxSeconds = 0.72f, VelocityBase = new VfxVec3(0, 0.95f, 0),
                SizeCurve = new() { new VfxFloatKey(0, 0.18f), new VfxFloatKey(0.25f, 0.8f),
                    new VfxFloatKey(0.7f, 0.7f), new VfxFloatKey(1f, 0.05f) },
                PositionJitter = new VfxVec3(0.12f, 0.18f, 0.12f), ColorStops = VfxColorMath.TemperatureRamp(1.05f, 0.92f),
            }, VfxLayerPriority.Important, VfxQualityTier.Performance) with
            { Beat = VfxBeatKind.Sustain, AnchorKey = "chest", Priority = VfxLayerPriority.Core },
            Flame("burn.hand.left", VfxVec3.Zero, new VfxVec3(0.06f, 0.08f, 0.06f), 9, 7f, 0.07f, 0.22f) with
            { Beat = VfxBeatKind.Sustain, AnchorKey = "handL", MinLevel = 2 },
            Flame("burn.hand.right", VfxVec3.Zero, new VfxVec3(0.06f, 0.08f, 0.06f), 9, 7f, 0.07f, 0.22f) with
            { Beat = VfxBeatKind.Sustain, AnchorKey = "handR", MinLevel = 3 },
            VfxCatalogBuilders.ParticleLayer("burn.fullbody", FlameEmitter("burn.fullbody",
                new VfxVec3(0, 0.7f, 0), 14, BlinkMaxLength, 0.10f, 0.30f) with
            { PositionJitter = new VfxVec3(0.18f, 0.35f, 0.18f), ColorStops = VfxColorMath.TemperatureRamp(1.05f, 0.90f) },
                VfxLayerPriority.Important, VfxQualityTier.Performance) with
            { Beat = VfxBeatKind.Sustain, AnchorKey = "chest", MinLevel = 4 },
            VfxCatalogBuilders.ParticleLayer("burn.embers", ParticleEmitterPresets.Spark("burn.embers", 10) with
            {
                Looping = true, SpawnRate = 8f, SpawnOffset = new VfxVec3(0, 0.6f, 0), GravityY = 0.2f,
                TurbulenceStrength = 0.6f, AnchorSpace = VfxAnchorSpace.WorldTrail,
            }, VfxLayerPriority.Accent, VfxQualityTier.Performance) with
            { Beat = VfxBeatKind.DirectionalBurst, AnchorKey = "root" },
            VfxCatalogBuilders.ParticleLayer("burn.smoke", ParticleEmitterPresets.Smoke("burn.smoke", 8) with
            {
                Looping = true, SpawnRate = 3f, SpawnOffset = new VfxVec3(0, 1f, 0), CurlStrength = 0.5f,
                ColorStops = new() { new VfxColorStop(0, new VfxColor(0.25f, 0.22f, 0.20f, 0.22f)),
                    new VfxColorStop(1, VfxColor.Transparent) }, AnchorSpace = VfxAnchorSpace.LocalStick,
            }, VfxLayerPriority.Accent, VfxQualityTier.Balanced) with
            { Beat = VfxBeatKind.Residue, AnchorKey = "chest", MinLevel = 2 },
        },
    };

    // ------------------------------------------- Water Extinguish transition
    private static VfxEffectSpec WaterExtinguish() => new()
    {
        Id = "aldeto.status.water-extinguish",
        Category = "status.water",
        DurationSeconds = 1.15f,
        QualityTier = VfxQualityTier.Balanced,
        Budget = VfxBudgetSpec.CombatFeedback,
        PaletteId = "steam-blue",
        PrimaryColor = new VfxColor(0.72f, 0.9f, 1f, 0.75f),
        SecondaryColor = new VfxColor(0.22f, 0.48f, 0.68f, 0f),
        Intent = new VfxEffectIntentSpec
        {
            Purpose = "Immediate water extinguish transition", Importance = VfxImportanceTier.NormalHit,
            PrimaryShape = "steam plume and water ring", PeakSeconds = 0.08f,
        },
        Layers =
        {
            VfxCatalogBuilders.ParticleLayer("extinguish.steam", ParticleEmitterPresets.Smoke("extinguish.steam", 24) with
            {
                LifetimeMinSeconds = 0.6f, LifetimeMaxSeconds = 1.4f, SizeMin = 0.25f, SizeMax = 0.9f,
                VelocityBase = new VfxVec3(0, 0.9f, 0), CurlStrength = 0.8f,
                ColorStops = new() { new VfxColorStop(0, new VfxColor(0.82f, 0.92f, 0.96f, 0.65f)),
                    new VfxColorStop(1, VfxColor.Transparent) },
            }, VfxLayerPriority.Core, VfxQualityTier.Performance) with { Beat = VfxBeatKind.Contact },
            VfxCatalogBuilders.ParticleLayer("extinguish.droplets", ParticleEmitterPresets.Shard("extinguish.droplets", 16) with
            {
                MaskShape = VfxParticleMaskShape.GlowOrb, Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.GlowOrb),
                BlendMode = VfxBlendMode.AlphaPremultiplied, GravityY = -4.5f,
                ColorStops = new() { new VfxColorStop(0, new VfxColor(0.55f, 0.82f, 1f, 0.78f)),
                    new VfxColorStop(1, VfxColor.Transparent) },
            }, VfxLayerPriority.Important, VfxQualityTier.Performance) with { Beat = VfxBeatKind.DirectionalBurst },
            VfxCatalogBuilders.ParticleLayer("extinguish.splash", new ParticleEmitterSpec
            {
                Id = "extinguish.splash", MaskShape = VfxParticleMaskShape.GlowOrb,
                Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.GlowOrb),
                MotionPattern = ParticleMotionPattern.ShockwaveVector, BlendMode = VfxBlendMode.AlphaPremultiplied,
                Count = 14, LifetimeMinSeconds = 0.28f, LifetimeMaxSeconds = 0.5f, SizeMin = 0.05f, SizeMax = 0.12f,
                SpawnOffset = new VfxVec3(0, 0.06f, 0), EmitRadius = 0.35f, GravityY = -4f, Drag = 0.6f,
                ColorStops = new() { new VfxColorStop(0, new VfxColor(0.55f, 0.82f, 1f, 0.7f)),
                    new VfxColorStop(1, VfxColor.Transparent) },
            }, VfxLayerPriority.Important, VfxQualityTier.Performance) with { Beat = VfxBeatKind.EnvironmentResponse },
        },
    };

    // --------------------------------------------- Combat Hit
    private static VfxEffectSpec CombatHit() => new()
    {
        Id = "aldeto.combat.hit",
        Category = "combat.feedback",
        DurationSeconds = 1.25f,
        QualityTier = VfxQualityTier.Balanced,
        Budget = VfxBudgetSpec.CombatFeedback,
        PaletteId = "impact-theme",
        PrimaryColor = new VfxColor(1f, 0.76f, 0.30f, 0.92f),
        SecondaryColor = new VfxColor(0.62f, 0.10f, 0.025f, 0f),
        Intent = new VfxEffectIntentSpec
        {
            Purpose = "Directional destructive hit confirmation", Importance = VfxImportanceTier.CriticalHit,
            PrimaryShape = "contact crack and directional cone", PeakSeconds = 0.055f,
        },
        Parameters =
        {
            VfxCatalogBuilders.PowerParam(1f, 0.1f, 3f),
            VfxCatalogBuilders.ColorParam("impactColor", new VfxColor(1f, 0.68f, 0.22f, 1f)),
        },
        Levels = new VfxLevelSpec(),
        Layers =
        {
            VfxCatalogBuilders.MeshLayer("hit.contact", VfxMeshKind.ConePatch, new VfxTimeline(0, 0.18f, 0.012f, 0.12f),
                new VfxColor(1f, 0.95f, 0.72f, 0.95f), VfxColor.Transparent, VfxBlendMode.AlphaPremultiplied,
                scale: new VfxVec3(0.34f, 0.34f, 0.34f)) with
            { Beat = VfxBeatKind.Contact, Priority = VfxLayerPriority.Core },
            VfxCatalogBuilders.ParticleLayer("hit.sparks", ParticleEmitterPresets.Spark("hit.sparks", 20) with
            {
                VelocityBase = new VfxVec3(0, 1.8f, 0),
            }, VfxLayerPriority.Core, VfxQualityTier.Performance) with { Beat = VfxBeatKind.DirectionalBurst },
            VfxCatalogBuilders.ParticleLayer("hit.dust", ParticleEmitterPresets.Smoke("hit.dust", 9) with
            {
                LifetimeMinSeconds = 0.35f, LifetimeMaxSeconds = 0.9f, VelocityBase = new VfxVec3(0, 0.45f, 0),
            }, VfxLayerPriority.Accent, VfxQualityTier.Balanced) with
            { Beat = VfxBeatKind.Residue, MinLevel = 3 },
            VfxCatalogBuilders.LightLayer("hit.light", new VfxTimeline(0, 0.38f, 0.01f, 0.28f),
                new VfxColor(1f, 0.65f, 0.22f, 1f), 4.5f, 7f, new VfxVec3(0, 0.35f, 0)) with
            { Beat = VfxBeatKind.Contact, MinLevel = 3 },
            VfxCatalogBuilders.ParticleLayer("hit.flare", new ParticleEmitterSpec
            {
                Id = "hit.flare", MaskShape = VfxParticleMaskShape.Star,
                Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.Star),
                BlendMode = VfxBlendMode.Additive, AlphaAdditive = 1f, Count = 5,
                LifetimeMinSeconds = 0.2f, LifetimeMaxSeconds = 0.35f, SizeMin = 0.14f, SizeMax = 0.26f,
                PositionJitter = new VfxVec3(0.12f, 0.12f, 0.12f), VelocitySpread = new VfxVec3(0.3f, 0.3f, 0.3f),
                ColorStops = new() { new VfxColorStop(0, new VfxColor(1f, 0.95f, 0.8f, 0.95f)), new VfxColorStop(1, VfxColor.Transparent) },
            }, VfxLayerPriority.Important, VfxQualityTier.Performance) with { Beat = VfxBeatKind.Contact, MinLevel = 4 },
            VfxCatalogBuilders.ParticleLayer("hit.shards", ParticleEmitterPresets.Spark("hit.shards", 10) with
            {
                LifetimeMinSeconds = 0.25f, LifetimeMaxSeconds = 0.55f, VelocityBase = new VfxVec3(0, 1.2f, 0),
                VelocitySpread = new VfxVec3(1.8f, 1.4f, 1.8f), GravityY = -4f,
                ShapeKind = VfxParticleShapeKind.VelocityAligned, VelocityStretchFactor = 2.2f,
            }, VfxLayerPriority.Accent, VfxQualityTier.Performance) with
            { Beat = VfxBeatKind.DirectionalBurst, MinLevel = 4 },
        },
        Events = { new VfxTimedEventSpec { Id = "hit.camera", NormalizedTime = 0.04f,
            Action = VfxEventAction.CameraShake, Magnitude = 0.34f, MinLevel = 3 } },
    };
}
