/*
 * Builds the catalog entry for the blast area skill: a 1.25-second one-shot effect spec. It
 * combines a sphere proxy, ground and ring meshes, smoke, shard and grit particles, a light, a
 * fullscreen distortion layer and a timed camera-shake event. SkillOptimization returns a fresh
 * profile on each call, and SkillBlast plugs it in as its Optimization value. SkillBlast's theme,
 * radius and power parameters feed the per-layer controls, which scale meshes or change particle,
 * light and distortion values. Some layers and the shake have a MinLevel, so they appear only from
 * that level up.
 */
namespace StrideVfxForge.Core;

public static partial class AldetoEffectCatalog
{
    /// <summary>
    /// Shared by the area skills, like the explicit profiles in the other skill recipes: counts at
    /// 45/70/100/130 percent per tier and distance scaling from BlinkMaxLength (12) out to 45.
    /// </summary>
    private static VfxOptimizationProfile SkillOptimization() => new(0.45f, 0.7f, 1f, 1.3f, BlinkMaxLength, 45f, 0.35f);

    /// <summary>
    /// The proxy sphere scales from the same "radius" parameter as the ground layers, and Intent
    /// sets RequiresHitboxParity. So a change to the radius default (3) or its 0.3–9 range moves
    /// the proxy and the visible footprint together. The footprint, boundary rim and echo rim
    /// controls repeat that 0.3–9 range, while the shell and distortion controls use narrower ones.
    /// Only the distortion layer is Quality tier and needs depth; every other layer is Performance
    /// tier. Gating builds up by level: the echo rim starts at level 2, the grit at 3, and both the
    /// distortion and the camera shake at 4.
    /// </summary>
    private static VfxEffectSpec SkillBlast() => new()
    {
        Id = "aldeto.skill.blast",
        Category = "skill.area",
        DurationSeconds = 1.25f,
        QualityTier = VfxQualityTier.Quality,
        Budget = VfxBudgetSpec.CombatOneShot,
        PaletteId = "skill-blast",
        PrimaryColor = new(0.82f, 0.86f, 1f, 0.94f),
        SecondaryColor = new(0.34f, 0.4f, 0.82f, 0.42f),
        Intent = new() { Purpose = "Concussive point blast at the confirmed impact point", Importance = VfxImportanceTier.EliteSkill, PrimaryShape = "single-crack pressure wave", PeakSeconds = 0.05f, RequiresHitboxParity = true },
        Parameters =
        {
            ThemeParam(VfxTheme.Arcane),
            VfxCatalogBuilders.RadiusParam(3f, 0.3f, 9f),
            VfxCatalogBuilders.PowerParam(1f, 0.3f, 2.5f)
        },
        Levels = GeometryLockedLevels(),
        Optimization = SkillOptimization(),
        Proxies =
        {
            new() { Id = "blast.front", Kind = VfxProxyBodyKind.Sphere, Radius = 1f, LocalOffset = new(0f, 0.4f, 0f), StartSeconds = 0.01f, EndSeconds = 0.44f, ScaleCurve = { new(0f, 0.12f), new(1f, 1f) }, ScaleCurveEase = VfxCurveEase.EaseOut, ScaleParameter = "radius" }
        },
        Layers =
        {
            VfxCatalogBuilders.WithControls(VfxCatalogBuilders.MeshLayer("blast.crack", VfxMeshKind.Ring, new(0f, 0.14f, 0.006f, 0.075f), new(1.5f, 1.55f, 1.7f, 0.96f), VfxColor.Transparent, VfxBlendMode.Additive, null, new VfxVec3(0f, 0.4f, 0f), null, new VfxVec3(0.52f, 0.52f, 0.52f), VfxQualityTier.Performance, VfxGrowthEase.EaseOutExpo, 0, VfxMeshFadeStyle.Scale, false) with { Beat = VfxBeatKind.Contact, Priority = VfxLayerPriority.Core, ThemeSlot = VfxThemeSlot.Primary }, new VfxLayerControlSpec[] {
                VfxCatalogBuilders.Control("power", VfxControlTarget.ScaleXz, 0.40f, 0.5f, 1.8f)
            }),
            VfxCatalogBuilders.WithControls(VfxCatalogBuilders.MeshLayer("blast.footprint", VfxMeshKind.Disc, new(0f, 0.62f, 0.03f, 0.38f), new(0.62f, 0.68f, 0.92f, 0.16f), VfxColor.Transparent, VfxBlendMode.Additive, VfxCatalogBuilders.WithParams(VfxCatalogBuilders.Shader("ForgeGroundSigilSdfShader", "ground-sigil", "Assets/Shaders/ForgeGroundSigilSdfShader.sdsl", ("shape", "wardArcs")), ("radius", 0.88f), ("edgeWidth", 0.05f), ("crackAmount", 0.35f), ("noiseAmount", 0.22f)), new VfxVec3(0f, 0.05f, 0f), null, new VfxVec3(1f, 0.04f, 1f), VfxQualityTier.Performance, VfxGrowthEase.EaseOutExpo, 0, VfxMeshFadeStyle.Alpha, true), new VfxLayerControlSpec[] {
                VfxCatalogBuilders.Control("radius", VfxControlTarget.ScaleXz, 1f, 0.3f, 9f)
            }),
            VfxCatalogBuilders.WithControls(VfxCatalogBuilders.MeshLayer("blast.boundary.rim", VfxMeshKind.Ring, new(0f, 0.44f, 0.012f, 0.30f), new(0.88f, 0.92f, 1f, 0.86f), VfxColor.Transparent, VfxBlendMode.Additive, null, new VfxVec3(0f, 0.07f, 0f), null, new VfxVec3(1f, 0.022f, 1f), VfxQualityTier.Performance, VfxGrowthEase.EaseOutExpo, 0, VfxMeshFadeStyle.Scale, false) with { Beat = VfxBeatKind.Contact, Priority = VfxLayerPriority.Important, ThemeSlot = VfxThemeSlot.Primary }, new VfxLayerControlSpec[] {
                VfxCatalogBuilders.Control("radius", VfxControlTarget.ScaleXz, 1f, 0.3f, 9f)
            }),
            VfxCatalogBuilders.WithControls(VfxCatalogBuilders.MeshLayer("blast.shell", VfxMeshKind.Ring, new(0.008f, 0.30f, 0.012f, 0.20f), new(0.72f, 0.8f, 1f, 0.22f), VfxColor.Transparent, VfxBlendMode.Additive, null, new VfxVec3(0f, 0.32f, 0f), null, new VfxVec3(0.9f, 0.62f, 0.9f), VfxQualityTier.Performance, VfxGrowthEase.EaseOutExpo, 0, VfxMeshFadeStyle.Scale, false) with { Beat = VfxBeatKind.Contact, ThemeSlot = VfxThemeSlot.Primary }, new VfxLayerControlSpec[] {
                VfxCatalogBuilders.Control("radius", VfxControlTarget.ScaleXz, 0.62f, 0.4f, 4.5f)
            }),
            VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("blast.dustfront", new() { Id = "blast.dustfront", MaskShape = VfxParticleMaskShape.SmokeCurl, Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.SmokeCurl), MotionPattern = ParticleMotionPattern.ShockwaveVector, BlendMode = VfxBlendMode.AlphaPremultiplied, DelaySeconds = 0.02f, Count = 18, LifetimeMinSeconds = 0.32f, LifetimeMaxSeconds = 0.62f, SizeMin = 0.26f, SizeMax = 0.58f, SpawnOffset = new(0f, 0.1f, 0f), EmitRadius = 0.45f, Drag = 1.5f, ColorStops = { new(0f, new(0.7f, 0.7f, 0.72f, 0.34f)), new(0.55f, new(0.46f, 0.46f, 0.5f, 0.14f)), new(1f, VfxColor.Transparent) }, SizeCurve = { new(0f, 0.55f), new(0.4f, 1f), new(1f, 1.2f) } }, VfxLayerPriority.Important, VfxQualityTier.Performance) with { Beat = VfxBeatKind.EnvironmentResponse }, new VfxLayerControlSpec[] {
                VfxCatalogBuilders.Control("radius", VfxControlTarget.ParticleSize | VfxControlTarget.ParticleVelocity | VfxControlTarget.ParticleJitter, 1f, 0.5f, 7f)
            }),
            VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("blast.soot.puff", new ParticleEmitterSpec { Id = "blast.soot.puff", MaskShape = VfxParticleMaskShape.SmokeCurl, Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.SmokeCurl), BlendMode = VfxBlendMode.AlphaPremultiplied, AlphaAdditive = 0f, DelaySeconds = 0.06f, Count = 8, LifetimeMinSeconds = 0.35f, LifetimeMaxSeconds = 0.75f, SizeMin = 0.28f, SizeMax = 0.55f, SpawnOffset = new(0f, 0.4f, 0f), PositionJitter = new(0.2f, 0.15f, 0.2f), VelocitySpread = new(1f, 0.8f, 1f), Drag = 1.8f, ColorStops = new() { new(0f, new(0.05f, 0.05f, 0.06f, 0f)), new(0.3f, new(0.055f, 0.055f, 0.065f, 0.5f)), new(1f, VfxColor.Transparent) } }, VfxLayerPriority.Accent, VfxQualityTier.Performance), new VfxLayerControlSpec[] {
                VfxCatalogBuilders.Control("radius", VfxControlTarget.ParticleJitter, 0.7f, 0.4f, 3f),
                VfxCatalogBuilders.Control("power", VfxControlTarget.ParticleCount, 0.5f, 0.4f, 1.8f)
            }),
            VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("blast.shards", new ParticleEmitterSpec { Id = "blast.shards", MaskShape = VfxParticleMaskShape.Shard, Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.Shard), MotionPattern = ParticleMotionPattern.RadialBurst, BlendMode = VfxBlendMode.Additive, Count = 20, LifetimeMinSeconds = 0.16f, LifetimeMaxSeconds = 0.34f, SizeMin = 0.14f, SizeMax = 0.30f, SpawnOffset = new(0f, 0.28f, 0f), EmitRadius = 0.3f, VelocityBase = new(0f, 0.5f, 0f), VelocitySpread = new(3.1f, 0.9f, 3.1f), SpeedVariance = 0.5f, Drag = 2.1f, ShapeKind = VfxParticleShapeKind.VelocityAligned, VelocityStretchFactor = 2.8f, ColorStops = { new(0f, new(0.96f, 0.98f, 1f, 0.92f)), new(1f, new(0.36f, 0.42f, 0.86f, 0f)) } }, VfxLayerPriority.Core, VfxQualityTier.Performance) with { Beat = VfxBeatKind.DirectionalBurst, ThemeSlot = VfxThemeSlot.Primary }, new VfxLayerControlSpec[] {
                VfxCatalogBuilders.Control("radius", VfxControlTarget.ParticleVelocity | VfxControlTarget.ParticleJitter, 0.9f, 0.4f, 6f),
                VfxCatalogBuilders.Control("power", VfxControlTarget.ParticleCount | VfxControlTarget.ParticleSize | VfxControlTarget.ParticleEmissionGain, 0.7f, 0.35f, 2.4f)
            }),
            VfxCatalogBuilders.WithControls(VfxCatalogBuilders.LightLayer("blast.light", new(0f, 0.42f, 0.01f, 0.28f), new(0.76f, 0.82f, 1f, 1f), 5.2f, 6f, new(0f, 0.6f, 0f)) with { Beat = VfxBeatKind.Contact, ThemeSlot = VfxThemeSlot.Primary, Light = new() { Color = new(0.76f, 0.82f, 1f, 1f), PeakIntensity = 5.2f, Radius = 6f, IntensityCurve = { new(0f, 1.6f), new(0.14f, 0.5f), new(1f, 0f) } } }, new VfxLayerControlSpec[] {
                VfxCatalogBuilders.Control("power", VfxControlTarget.LightIntensity, 0.7f, 0.4f, 2.2f)
            }),
            VfxCatalogBuilders.WithControls(VfxCatalogBuilders.MeshLayer("blast.rim.echo", VfxMeshKind.Ring, new(0.07f, 0.34f, 0.014f, 0.24f), new(0.66f, 0.74f, 1f, 0.42f), VfxColor.Transparent, VfxBlendMode.Additive, null, new VfxVec3(0f, 0.06f, 0f), null, new VfxVec3(1f, 0.016f, 1f), VfxQualityTier.Performance, VfxGrowthEase.EaseOutExpo, 0, VfxMeshFadeStyle.Scale, false) with { Beat = VfxBeatKind.DirectionalBurst, ThemeSlot = VfxThemeSlot.Secondary, MinLevel = 2 }, new VfxLayerControlSpec[] {
                VfxCatalogBuilders.Control("radius", VfxControlTarget.ScaleXz, 1f, 0.3f, 9f)
            }),
            VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("blast.grit", ParticleEmitterPresets.Spark("blast.grit", 12) with { MotionPattern = ParticleMotionPattern.ShockwaveVector, DelaySeconds = 0.05f, LifetimeMinSeconds = 0.2f, LifetimeMaxSeconds = 0.42f, SpawnOffset = new(0f, 0.1f, 0f), EmitRadius = 0.55f, GravityY = -4.5f }, VfxLayerPriority.Accent, VfxQualityTier.Performance) with { Beat = VfxBeatKind.DirectionalBurst, ThemeSlot = VfxThemeSlot.Secondary, MinLevel = 3 }, new VfxLayerControlSpec[] {
                VfxCatalogBuilders.Control("radius", VfxControlTarget.ParticleVelocity | VfxControlTarget.ParticleJitter, 0.8f, 0.5f, 6f)
            }),
            VfxCatalogBuilders.WithControls(VfxCatalogBuilders.FullscreenLayer("blast.distortion", VfxCatalogBuilders.Shader("ForgeExplosiveImpulseShader", "distortion", "Assets/Shaders/ForgeExplosiveImpulseShader.sdsl", ("recipe", "aldeto-nova")), requiresDepth: true, new VfxTimeline(0f, 0.3f, 0.012f, 0.2f), VfxQualityTier.Quality, VfxMeshKind.Sphere, VfxBlendMode.Additive, 0.05f) with { Beat = VfxBeatKind.Contact, MinLevel = 4 }, new VfxLayerControlSpec[] {
                VfxCatalogBuilders.Control("radius", VfxControlTarget.ScaleXz, 0.40f, 0.5f, 2.2f)
            })
        },
        Events = { new VfxTimedEventSpec { Id = "blast.shake", NormalizedTime = 0.02f, Action = VfxEventAction.CameraShake, Magnitude = 0.85f, MinLevel = 4 } }
    };
}
