/*
 * Defines three earth-themed one-shot combat effects for the catalog. Each comes from a private
 * factory that builds a new VfxEffectSpec on every call. Every spec is built the same way:
 * identity and palette fields, an intent block, parameters, and levels from GeometryLockedLevels.
 * Its layers come from VfxCatalogBuilders helpers and are then adjusted with record
 * with-expressions for beat, priority and MinLevel. WithControls binds the named radius or power
 * parameter to a layer target such as ScaleXz, particle velocity or light radius. GroundSlam and
 * EarthRupture also carry camera-shake events and a sphere proxy whose scale follows the radius
 * parameter.
 */
namespace StrideVfxForge.Core;

public static partial class AldetoEffectCatalog
{
    /// <summary>
    /// Ground slam lasting 1.8 s, built around a contact moment near 0.30 s. The warning disc opens
    /// at 0.0. The contact disc and light timelines open at 0.30, as do the debris delay and the
    /// proxy; rocks follow at 0.32, dust at 0.38 and scorch at 0.40. The first camera event sits at
    /// 0.18 of the 1.8 s duration, about 0.32 s, which matches PeakSeconds; the aftershock at 0.50
    /// is near 0.9 s. Disc controls reuse the 0.5 and 8 bounds of the radius parameter, so change
    /// both together. Debris launched at 1.5 up under -5.5 gravity reaches its apex after about
    /// 0.27 s, ignoring spread and drag.
    /// </summary>
    private static VfxEffectSpec GroundSlam() => new()
    {
        Id = "aldeto.skill.ground-slam",
        Category = "skill.earth",
        DurationSeconds = 1.8f,
        QualityTier = VfxQualityTier.Balanced,
        Budget = VfxBudgetSpec.CombatOneShot,
        PaletteId = "ground-slam",
        PrimaryColor = new VfxColor(1.0f, 0.56f, 0.18f, 0.86f),
        SecondaryColor = new VfxColor(0.22f, 0.07f, 0.02f, 0.0f),
        Intent = new VfxEffectIntentSpec
        {
            Purpose = "Shared creature and player ground slam",
            Importance = VfxImportanceTier.EliteSkill,
            PrimaryShape = "authoritative radial disc",
            PeakSeconds = 0.32f,
            RequiresHitboxParity = true
        },
        Parameters = { VfxCatalogBuilders.RadiusParam(2.5f, 0.5f, 8.0f), VfxCatalogBuilders.PowerParam() },
        Levels = GeometryLockedLevels(),
        Proxies =
        {
            new VfxProxyBodySpec
            {
                // Sphere proxy that goes with RequiresHitboxParity in the intent. It is active
                // from 0.30 to 0.86 s and raised 0.3 above the origin. Over that window its scale
                // eases out from 0.25 to 1, and ScaleParameter ties its size to the radius
                // parameter. If the contact timing of the layers moves without StartSeconds moving
                // with it, the visible disc and the proxy fall out of step.
                Id = "slam.front",
                Kind = VfxProxyBodyKind.Sphere,
                Radius = 1.0f,
                LocalOffset = new VfxVec3(0f, 0.3f, 0f),
                StartSeconds = 0.30f,
                EndSeconds = 0.86f,
                ScaleCurve = { new VfxFloatKey(0f, 0.25f), new VfxFloatKey(1f, 1f) },
                ScaleCurveEase = VfxCurveEase.EaseOut,
                ScaleParameter = "radius",
            }
        },
        Layers =
        {
            VfxCatalogBuilders.WithControls(VfxCatalogBuilders.MeshLayer(
                "slam.warning",
                VfxMeshKind.Disc,
                new VfxTimeline(0.0f, 0.32f, 0.04f, 0.12f),
                new VfxColor(0.45f, 0.12f, 0.025f, 0.28f),
                VfxColor.Transparent,
                VfxBlendMode.AlphaPremultiplied,
                VfxCatalogBuilders.WithParams(
                    VfxCatalogBuilders.Shader("ForgeGroundSigilSdfShader", "ground-sigil", "Assets/Shaders/ForgeGroundSigilSdfShader.sdsl", ("shape","fracturedEarth")),
                    ("radius",0.88f),("edgeWidth",0.10f),("crackAmount",0.55f),("noiseAmount",0.22f),("pulse",0.6f)),
                scale: new VfxVec3(1f, 0.03f, 1f)) with
            {
                Beat = VfxBeatKind.Anticipation
            }, VfxCatalogBuilders.Control("radius", VfxControlTarget.ScaleXz, 1.0f, 0.5f, 8.0f)),
            VfxCatalogBuilders.WithControls(VfxCatalogBuilders.MeshLayer(
                "slam.contact",
                VfxMeshKind.Disc,
                new VfxTimeline(0.30f, 0.44f, 0.015f, 0.28f),
                new VfxColor(1.0f, 0.68f, 0.24f, 0.72f),
                VfxColor.Transparent,
                VfxBlendMode.Additive,
                null,
                null,
                null,
                new VfxVec3(1.08f, 0.035f, 1.08f),
                VfxQualityTier.Performance,
                VfxGrowthEase.EaseOutExpo,
                0f,
                VfxMeshFadeStyle.Scale,
                false) with
            {
                Beat = VfxBeatKind.Contact,
                Priority = VfxLayerPriority.Core
            }, VfxCatalogBuilders.Control("radius", VfxControlTarget.ScaleXz, 1.0f, 0.5f, 8.0f)),
            VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("slam.debris", ParticleEmitterPresets.Shard("slam.debris", 24) with
            {
                DelaySeconds = 0.30f,
                VelocityBase = new VfxVec3(0f, 1.5f, 0f),
                VelocitySpread = new VfxVec3(3.0f, 1.6f, 3.0f),
                GravityY = -5.5f,
            }) with { Beat = VfxBeatKind.DirectionalBurst },
                VfxCatalogBuilders.Control("radius", VfxControlTarget.ParticleVelocity | VfxControlTarget.ParticleJitter, 0.8f, 0.5f, 5f)),
            VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("slam.dust", ParticleEmitterPresets.Smoke("slam.dust", 20) with
            {
                DelaySeconds = 0.38f,
                VelocityBase = new VfxVec3(0f, 0.50f, 0f),
                VelocitySpread = new VfxVec3(2.6f, 0.35f, 2.6f),
                LifetimeMinSeconds = 0.55f,
                LifetimeMaxSeconds = 1.4f,
            }) with { Beat = VfxBeatKind.EnvironmentResponse },
                VfxCatalogBuilders.Control("radius", VfxControlTarget.ParticleVelocity | VfxControlTarget.ParticleJitter, 0.8f, 0.5f, 5f)),
            VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("slam.rocks", ParticleEmitterPresets.Shard("slam.rocks", 14) with
            {
                DelaySeconds = 0.32f,
                LifetimeMinSeconds = 0.5f,
                LifetimeMaxSeconds = 1.0f,
                VelocityBase = new VfxVec3(0f, 1.2f, 0f),
                VelocitySpread = new VfxVec3(3.2f, 2.2f, 3.2f),
                GravityY = -6.0f,
                Drag = 0.7f,
                ShapeKind = VfxParticleShapeKind.VelocityAligned,
                VelocityStretchFactor = 1.8f,
                ColorStops =
                [
                    new VfxColorStop(0f, new VfxColor(0.55f, 0.42f, 0.32f, 0.9f)),
                    new VfxColorStop(1f, new VfxColor(0.3f, 0.2f, 0.14f, 0f)),
                ],
            }) with { Beat = VfxBeatKind.DirectionalBurst, MinLevel = 3 },
                VfxCatalogBuilders.Control("radius", VfxControlTarget.ParticleVelocity | VfxControlTarget.ParticleJitter, 0.8f, 0.5f, 5f)),
            VfxCatalogBuilders.WithControls(VfxCatalogBuilders.MeshLayer(
                "slam.scorch",
                VfxMeshKind.Disc,
                new VfxTimeline(0.40f, 1.30f, 0.10f, 0.60f),
                new VfxColor(0.12f, 0.08f, 0.05f, 0.24f),
                new VfxColor(0.4f, 0.2f, 0.08f, 0.08f),
                VfxBlendMode.AlphaPremultiplied,
                VfxCatalogBuilders.WithParams(
                    VfxCatalogBuilders.Shader("ForgeGroundSigilSdfShader", "ground-sigil", "Assets/Shaders/ForgeGroundSigilSdfShader.sdsl", ("shape","fracturedEarth")),
                    ("radius",0.84f),("edgeWidth",0.05f),("crackAmount",0.95f),("noiseAmount",0.32f)),
                new VfxVec3(0f, 0.04f, 0f),
                scale: new VfxVec3(0.95f, 0.03f, 0.95f)) with
            {
                Beat = VfxBeatKind.Residue,
                MinLevel = 4
            }, VfxCatalogBuilders.Control("radius", VfxControlTarget.ScaleXz, 1.0f, 0.5f, 8.0f)),
            VfxCatalogBuilders.WithControls(VfxCatalogBuilders.LightLayer("slam.light", new VfxTimeline(0.30f, 0.62f, 0.015f, 0.48f), new VfxColor(1f, 0.48f, 0.12f, 1f), 6f, BlinkMaxLength, new VfxVec3(0f, 0.5f, 0f)) with
            {
                Beat = VfxBeatKind.Contact
            }, VfxCatalogBuilders.Control("radius", VfxControlTarget.LightRadius, 0.5f, 0.6f, 2.5f))
        },
        Events =
        {
            new VfxTimedEventSpec { Id = "slam.camera", NormalizedTime = 0.18f, Action = VfxEventAction.CameraShake, Magnitude = 1.1f },
            new VfxTimedEventSpec { Id = "slam.aftershock", NormalizedTime = 0.50f, Action = VfxEventAction.CameraShake, Magnitude = 0.5f, MinLevel = 4 }
        }
    };

    /// <summary>
    /// Earth rupture lasting 2.2 s with its impact at the very start. PeakSeconds is 0.08, both
    /// decal timelines open at 0, and the first shake at 0.01 of the duration lands near 0.02 s.
    /// The settle shake at 0.28 lands near 0.62 s. The decal radius controls share
    /// EarthRuptureMaxRadius with the radius parameter. The slab layer instead binds power to
    /// particle count and size. Slabs launched at 5.2 up under -13 gravity reach their apex after
    /// roughly 0.4 s. The throw and dustfront layers use ShockwaveVector motion. The plume, delayed
    /// 0.22 s, has no control binding it to radius or power.
    /// </summary>
    private static VfxEffectSpec EarthRupture() => new()
    {
        Id = "aldeto.skill.earth-rupture",
        Category = "skill.earth",
        DurationSeconds = 2.2f,
        QualityTier = VfxQualityTier.Quality,
        Budget = VfxBudgetSpec.CombatOneShot,
        PaletteId = "earth-rupture",
        PrimaryColor = new VfxColor(0.58f, 0.47f, 0.36f, 0.9f),
        SecondaryColor = new VfxColor(0.26f, 0.20f, 0.15f, 0.0f),
        Intent = new VfxEffectIntentSpec
        {
            Purpose = "Seismic-charged plunge landing",
            Importance = VfxImportanceTier.EliteSkill,
            PrimaryShape = "fractured ground and thrown slabs",
            PeakSeconds = 0.08f,
            RequiresHitboxParity = true
        },
        Parameters = { VfxCatalogBuilders.RadiusParam(2.5f, 0.5f, EarthRuptureMaxRadius), VfxCatalogBuilders.PowerParam() },
        Levels = GeometryLockedLevels(),
        Optimization = new VfxOptimizationProfile(0.45f, 0.72f, 1.0f, 1.3f, BlinkMaxLength, 45f, 0.35f),
        Proxies =
        {
            new VfxProxyBodySpec
            {
                // Proxy for the immediate impact. It is active from 0 to 0.42 s, sits 0.22 above
                // the origin, and eases out from 0.2 to 1 of the radius-driven size. Its early
                // window lines up with PeakSeconds 0.08 and with the decals opening at 0, so the
                // proxy and the decals grow over the same opening moments.
                Id = "rupture.front",
                Kind = VfxProxyBodyKind.Sphere,
                Radius = 1f,
                LocalOffset = new VfxVec3(0f,0.22f,0f),
                StartSeconds = 0f,
                EndSeconds = 0.42f,
                ScaleCurve = { new VfxFloatKey(0f, 0.2f), new VfxFloatKey(1f, 1f) },
                ScaleCurveEase = VfxCurveEase.EaseOut,
                ScaleParameter = "radius",
            }
        },
        Layers =
        {
            VfxCatalogBuilders.WithControls(VfxCatalogBuilders.GroundDecalLayer("rupture.scar", new VfxTimeline(0f, 1.9f, 0.03f, 0.9f),
                new VfxColor(0.14f,0.11f,0.08f,0.20f), new VfxColor(0.34f,0.27f,0.19f,0.05f), VfxBlendMode.Multiply,
                VfxCatalogBuilders.WithParams(VfxCatalogBuilders.Shader("ForgeGroundSigilSdfShader","ground-sigil","Assets/Shaders/ForgeGroundSigilSdfShader.sdsl",("shape","fracturedEarth")),("radius",0.86f),("edgeWidth",0.04f),("crackAmount",1f),("noiseAmount",0.42f)),
                new VfxVec3(0f,0.04f,0f), new VfxVec3(1f,0.03f,1f), growthEase:VfxGrowthEase.EaseOutExpo) with { Beat = VfxBeatKind.Contact, Priority = VfxLayerPriority.Core }, VfxCatalogBuilders.Control("radius", VfxControlTarget.ScaleXz, 1.0f, 0.5f, EarthRuptureMaxRadius)),
            VfxCatalogBuilders.WithControls(VfxCatalogBuilders.GroundDecalLayer("rupture.rim", new VfxTimeline(0f,0.70f,0.02f,0.42f),
                new VfxColor(0.10f,0.08f,0.06f,0.34f), VfxColor.Transparent, VfxBlendMode.Multiply,
                VfxCatalogBuilders.WithParams(VfxCatalogBuilders.Shader("ForgeGroundSigilSdfShader","ground-sigil","Assets/Shaders/ForgeGroundSigilSdfShader.sdsl",("shape","ring")),("radius",0.88f),("innerRadius",0.78f),("edgeWidth",0.05f),("noiseAmount",0.30f)),
                new VfxVec3(0f,0.045f,0f), new VfxVec3(1f,0.03f,1f), growthEase:VfxGrowthEase.EaseOutExpo) with { Beat = VfxBeatKind.Contact }, VfxCatalogBuilders.Control("radius", VfxControlTarget.ScaleXz, 1.0f, 0.5f, EarthRuptureMaxRadius)),
            VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("rupture.slabs", ParticleEmitterPresets.Shard("rupture.slabs", 18) with
            {
                BlendMode = VfxBlendMode.AlphaPremultiplied, AlphaAdditive = 0f,
                LifetimeMinSeconds = 0.55f, LifetimeMaxSeconds = 1.25f,
                SizeMin = 0.14f, SizeMax = 0.44f, EmitRadius = 0.35f,
                VelocityBase = new VfxVec3(0f, 5.2f, 0f), VelocitySpread = new VfxVec3(1.6f, 1.8f, 1.6f), GravityY = -13f,
                Drag = 0.25f, SpinDegreesPerSecond = 300f, SpinSpeedJitter = 0.9f,
                ColorStops = [new VfxColorStop(0f, new VfxColor(0.52f,0.44f,0.36f,1f)), new VfxColorStop(0.75f,new VfxColor(0.34f,0.28f,0.22f,0.9f)), new VfxColorStop(1f,new VfxColor(0.22f,0.18f,0.14f,0f))],
                SizeCurve = [new VfxFloatKey(0f,0.7f),new VfxFloatKey(0.2f,1f),new VfxFloatKey(1f,0.85f)]
            }, VfxLayerPriority.Core) with { Beat = VfxBeatKind.Contact }, VfxCatalogBuilders.Control("power", VfxControlTarget.ParticleCount | VfxControlTarget.ParticleSize, 0.7f, 0.4f, 2.2f)),
            VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("rupture.throw", ParticleEmitterPresets.Shard("rupture.throw", 20) with
            {
                BlendMode = VfxBlendMode.AlphaPremultiplied, AlphaAdditive = 0f, MotionPattern = ParticleMotionPattern.ShockwaveVector,
                LifetimeMinSeconds = 0.35f, LifetimeMaxSeconds = 0.8f, SizeMin = 0.06f, SizeMax = 0.16f,
                SpawnOffset = new VfxVec3(0f,0.1f,0f), EmitRadius = 0.4f,
                VelocityBase = new VfxVec3(0f,0.9f,0f), VelocitySpread = new VfxVec3(3.4f,0.7f,3.4f), GravityY = -7f, Drag = 0.9f,
                ShapeKind = VfxParticleShapeKind.VelocityAligned, VelocityStretchFactor = 1.15f,
                ColorStops = [new VfxColorStop(0f,new VfxColor(0.38f,0.29f,0.21f,0.95f)),new VfxColorStop(1f,new VfxColor(0.17f,0.12f,0.08f,0f))]
            }) with { Beat = VfxBeatKind.DirectionalBurst }, VfxCatalogBuilders.Control("radius", VfxControlTarget.ParticleVelocity | VfxControlTarget.ParticleJitter, 0.9f, 0.5f, 6f)),
            VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("rupture.dustfront", ParticleEmitterPresets.Smoke("rupture.dustfront", 22) with
            {
                MaskShape = VfxParticleMaskShape.SmokeCurl, Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.SmokeCurl),
                MotionPattern = ParticleMotionPattern.ShockwaveVector,
                LifetimeMinSeconds = 0.5f, LifetimeMaxSeconds = 1.1f, SizeMin = 0.34f, SizeMax = 0.8f,
                SpawnOffset = new VfxVec3(0f,0.12f,0f), EmitRadius = 0.5f,
                VelocityBase = new VfxVec3(0f,0.35f,0f), VelocitySpread = new VfxVec3(2.4f,0.3f,2.4f), Drag = 1.35f,
                ColorStops = [new VfxColorStop(0f,new VfxColor(0.66f,0.56f,0.44f,0.42f)),new VfxColorStop(0.6f,new VfxColor(0.42f,0.35f,0.28f,0.18f)),new VfxColorStop(1f,VfxColor.Transparent)]
            }) with { Beat = VfxBeatKind.EnvironmentResponse }, VfxCatalogBuilders.Control("radius", VfxControlTarget.ParticleSize | VfxControlTarget.ParticleVelocity | VfxControlTarget.ParticleJitter, 1f, 0.5f, 7f)),
            VfxCatalogBuilders.ParticleLayer("rupture.plume", ParticleEmitterPresets.Smoke("rupture.plume", 12) with
            {
                DelaySeconds = 0.22f, LifetimeMinSeconds = 1.1f, LifetimeMaxSeconds = 2f, SizeMin = 0.45f, SizeMax = 1.3f,
                EmitRadius = 0.55f, VelocityBase = new VfxVec3(0f,0.85f,0f), VelocitySpread = new VfxVec3(0.5f,0.3f,0.5f),
                ColorStops = [new VfxColorStop(0f,new VfxColor(0.6f,0.52f,0.42f,0.3f)),new VfxColorStop(1f,VfxColor.Transparent)]
            }, VfxLayerPriority.Accent) with { Beat = VfxBeatKind.Residue, MinLevel = 3 }
        },
        Events =
        {
            new VfxTimedEventSpec { Id = "rupture.camera", NormalizedTime = 0.01f, Action = VfxEventAction.CameraShake, Magnitude = 1.15f },
            new VfxTimedEventSpec { Id = "rupture.settle", NormalizedTime = 0.28f, Action = VfxEventAction.CameraShake, Magnitude = 0.42f, MinLevel = 3 }
        }
    };

    /// <summary>
    /// Small 1.3 s burst for one summoned body rising from the ground. Unlike the other two, it
    /// exposes only the power parameter and has no proxy, events or layer controls, and it does not
    /// set RequiresHitboxParity. Soil shards rise at 3.2 under -11 gravity, about 0.29 s to apex.
    /// Dust starts at once, while the exhale waits 0.1 s, matching PeakSeconds. Its optimization
    /// profile passes a literal 8 in the position where EarthRupture passes BlinkMaxLength. Soil is
    /// marked Core priority and the green-tinted exhale Accent priority.
    /// </summary>
    private static VfxEffectSpec GraveBurst() => new()
    {
        Id = "aldeto.skill.grave-burst", Category = "skill.earth", DurationSeconds = 1.3f, QualityTier = VfxQualityTier.Balanced,
        Budget = VfxBudgetSpec.CombatOneShot, PaletteId = "grave-burst",
        PrimaryColor = new VfxColor(0.46f, 0.40f, 0.32f, 0.9f), SecondaryColor = new VfxColor(0.20f, 0.24f, 0.20f, 0f),
        Intent = new VfxEffectIntentSpec { Purpose = "One summoned body rising from the ground", Importance = VfxImportanceTier.Skill, PrimaryShape = "soil thrown from a small hole", PeakSeconds = 0.10f },
        Parameters = { VfxCatalogBuilders.PowerParam() }, Levels = GeometryLockedLevels(),
        Optimization = new VfxOptimizationProfile(0.35f, 0.60f, 1f, 1.3f, 8f, 30f, 0.25f),
        Layers =
        {
            VfxCatalogBuilders.ParticleLayer("grave.soil", ParticleEmitterPresets.Shard("grave.soil", 12) with
            {
                BlendMode = VfxBlendMode.AlphaPremultiplied, AlphaAdditive = 0f,
                LifetimeMinSeconds = 0.4f, LifetimeMaxSeconds = 0.85f, SizeMin = 0.05f, SizeMax = 0.15f,
                EmitRadius = 0.22f, VelocityBase = new VfxVec3(0f, 3.2f, 0f), VelocitySpread = new VfxVec3(1.5f, 1.1f, 1.5f),
                GravityY = -11f, Drag = 0.35f, SpinDegreesPerSecond = 260f,
                ColorStops = [new VfxColorStop(0f,new VfxColor(0.42f,0.35f,0.26f,1f)),new VfxColorStop(1f,new VfxColor(0.22f,0.18f,0.13f,0f))]
            }, VfxLayerPriority.Core) with { Beat = VfxBeatKind.Contact },
            VfxCatalogBuilders.ParticleLayer("grave.dust", ParticleEmitterPresets.Smoke("grave.dust", 9) with
            {
                LifetimeMinSeconds = 0.5f, LifetimeMaxSeconds = 1f, SizeMin = 0.22f, SizeMax = 0.5f,
                SpawnOffset = new VfxVec3(0f,0.08f,0f), EmitRadius = 0.30f,
                VelocityBase = new VfxVec3(0f,0.40f,0f), VelocitySpread = new VfxVec3(0.9f,0.2f,0.9f), Drag = 1.2f,
                ColorStops = [new VfxColorStop(0f,new VfxColor(0.58f,0.52f,0.42f,0.34f)),new VfxColorStop(1f,VfxColor.Transparent)]
            }) with { Beat = VfxBeatKind.EnvironmentResponse },
            VfxCatalogBuilders.ParticleLayer("grave.exhale", ParticleEmitterPresets.Smoke("grave.exhale", 6) with
            {
                DelaySeconds = 0.1f, LifetimeMinSeconds = 0.7f, LifetimeMaxSeconds = 1.2f, SizeMin = 0.18f, SizeMax = 0.42f,
                SpawnOffset = new VfxVec3(0f,0.2f,0f), EmitRadius = 0.24f,
                VelocityBase = new VfxVec3(0f,0.75f,0f), VelocitySpread = new VfxVec3(0.3f,0.25f,0.3f),
                ColorStops = [new VfxColorStop(0f,new VfxColor(0.32f,0.58f,0.35f,0.42f)),new VfxColorStop(0.6f,new VfxColor(0.18f,0.34f,0.21f,0.17f)),new VfxColorStop(1f,VfxColor.Transparent)]
            }, VfxLayerPriority.Accent) with { Beat = VfxBeatKind.Residue }
        }
    };
}
