/*
 * Holds the AegisWard factory and the private emitter builders that the Inferno part calls. The
 * four Supernova builders each return a complete ParticleEmitterSpec with its own Id, with
 * PhaseOffset stepping 0.12, 0.32, 0.48 and 0.64. The four generic helpers start from a
 * ParticleEmitterPresets result and use with to swap in the spawn offset, jitter, color stops and,
 * for motes, the mask and its matching shader. AegisWard drives its dome's impactStrength with
 * three SetParameter events and spawns child.shatter.shards near its end.
 */
namespace StrideVfxForge.Core;

public static partial class BuiltInEffectCatalog
{
    /// <summary>
    /// Shield dome with forwarded rimColor and impactStrength, an activation ring, idle motes and a
    /// light. CreateDefaultEffects passes this result through SkillVisualAuthoring.Orchestrate with
    /// the Ward family instead of listing it directly.
    /// </summary>
    private static VfxEffectSpec AegisWard()
    {
        // Levels is a new VfxLevelSpec rather than EscalatingLevels(). No Budget or IntensityScale
        // is set.
        var effect = new VfxEffectSpec
        {
            Id = "hero.aegis.ward",
            Levels = new VfxLevelSpec(),
            Category = "hero.shield",
            DurationSeconds = 5.5f,
            QualityTier = VfxQualityTier.Quality,
            PaletteId = "aegis-azure",
            PrimaryColor = new VfxColor(0.30f, 0.70f, 1f, 0.9f),
            SecondaryColor = new VfxColor(0.10f, 0.25f, 0.8f, 0.5f)
        };
        effect.Parameters.Add(VfxCatalogBuilders.ColorParam("rimColor", new VfxColor(0.30f, 0.70f, 1f, 1f)));
        // impactStrength starts at 0 within 0 to 1. The events below raise it to 1 at 0.34 and
        // bring it back to 0 by 0.52.
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("impactStrength", 0f, 0f, 1f));

        // Dome sphere on the shield shader with role ward, scale 2.3 at y 1.05 and growth ease
        // EaseOutExpo. It forwards exactly the two declared parameters.
        effect.Layers.Add(VfxCatalogBuilders.MeshLayer(
            "aegis.dome",
            VfxMeshKind.Sphere,
            new VfxTimeline(0.15f, 5.1f, 0.35f, 0.55f),
            new VfxColor(0.34f, 0.74f, 1f, 1f),
            new VfxColor(0.24f, 0.52f, 1f, 0.55f),
            VfxBlendMode.Additive,
            VfxCatalogBuilders.WithForwarded(
                VfxCatalogBuilders.Shader(
                    "ForgeShieldHexShader",
                    "shield",
                    "Assets/Shaders/ForgeShieldHexShader.sdsl",
                    ("role", "ward")),
                "rimColor",
                "impactStrength"),
            new VfxVec3(0, 1.05f, 0),
            scale: new VfxVec3(2.3f, 2.3f, 2.3f),
            quality: VfxQualityTier.Performance,
            easing: VfxGrowthEase.EaseOutExpo));

        // Activation ring of 14 DitherMote particles on ShockwaveVector motion, spawned flat with
        // y jitter 0.03 against 0.8 in x and z.
        effect.Layers.Add(VfxCatalogBuilders.ParticleLayer("aegis.activation.ring", new ParticleEmitterSpec
        {
            Id = "aegis.activation.ring",
            Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.DitherMote),
            MaskShape = VfxParticleMaskShape.DitherMote,
            MotionPattern = ParticleMotionPattern.ShockwaveVector,
            Count = 14,
            LifetimeMinSeconds = 0.5f,
            LifetimeMaxSeconds = 0.9f,
            SizeMin = 0.1f,
            SizeMax = 0.2f,
            BlendMode = VfxBlendMode.Additive,
            AlphaAdditive = 0.6f,
            SpawnOffset = new VfxVec3(0f, 0.05f, 0),
            PositionJitter = new VfxVec3(0.8f, 0.03f, 0.8f),
            ColorStops = VfxColorMath.HsvGradient(new VfxColor(0.5f, 0.8f, 1f, 0.7f), new VfxColor(0.15f, 0.3f, 0.9f, 0), 3)
        }, VfxLayerPriority.Important, VfxQualityTier.Performance));

        // Idle motes looping at 5 per second around y 1, with x and z jitter 1.9, close to the
        // dome's 2.3 scale.
        effect.Layers.Add(VfxCatalogBuilders.ParticleLayer("aegis.idle.motes", ParticleEmitterPresets.Mote("aegis.idle.motes", 12) with
        {
            Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.GlowOrb),
            MaskShape = VfxParticleMaskShape.GlowOrb,
            Looping = true,
            SpawnRate = 5f,
            LifetimeMinSeconds = 1.0f,
            LifetimeMaxSeconds = 2.0f,
            SpawnOffset = new VfxVec3(0, 1, 0),
            PositionJitter = new VfxVec3(1.9f, 1, 1.9f),
            SwirlStrength = 0.8f,
            ColorStops = VfxColorMath.HsvGradient(new VfxColor(0.45f, 0.75f, 1f, 0.5f), new VfxColor(0.2f, 0.4f, 1f, 0), 3)
        }, VfxLayerPriority.Accent, VfxQualityTier.Balanced));

        // The curve starts at 1.4, stays between 0.8 and 0.7 from key 0.12 to 0.9, and drops to 0
        // at the end, with flicker 0.06.
        effect.Layers.Add(VfxCatalogBuilders.LightLayer("aegis.light", new VfxTimeline(0.1f, 5.2f, 0.4f, 0.7f), new VfxColor(0.35f, 0.7f, 1f, 1f), 2.8f, 10f, new VfxVec3(0, 1.4f, 0)) with
        {
            Light = new LightLayerSpec { Color = new VfxColor(0.35f, 0.7f, 1f, 1f), PeakIntensity = 2.8f, Radius = 10f, IntensityCurve = { new VfxFloatKey(0f, 1.4f), new VfxFloatKey(0.12f, 0.8f), new VfxFloatKey(0.9f, 0.7f), new VfxFloatKey(1f, 0f) }, FlickerAmount = 0.06f }
        });

        // Hit envelope on impactStrength: one step up to 1 at 0.34, then down to 0.35 at 0.42 and
        // to 0 at 0.52.
        effect.Events.Add(new VfxTimedEventSpec { Id = "aegis.hit", NormalizedTime = 0.34f, Action = VfxEventAction.SetParameter, Parameters = { ["impactStrength"] = VfxParameterValue.Float(1f) } });
        effect.Events.Add(new VfxTimedEventSpec { Id = "aegis.hit.decay", NormalizedTime = 0.42f, Action = VfxEventAction.SetParameter, Parameters = { ["impactStrength"] = VfxParameterValue.Float(0.35f) } });
        effect.Events.Add(new VfxTimedEventSpec { Id = "aegis.hit.off", NormalizedTime = 0.52f, Action = VfxEventAction.SetParameter, Parameters = { ["impactStrength"] = VfxParameterValue.Float(0f) } });
        // Spawns child.shatter.shards at the dome's height y 1.05, at 0.93.
        effect.Events.Add(new VfxTimedEventSpec { Id = "aegis.shatter", NormalizedTime = 0.93f, Action = VfxEventAction.SpawnEffect, TargetEffectId = "child.shatter.shards", Offset = new VfxVec3(0, 1.05f, 0) });
        return effect;
    }

    /// <summary>
    /// Plasma core: 20 PlasmaLobe particles on OrbitalCore motion, additive with AlphaAdditive 1,
    /// EmissionGain 1.8 and RadialBias 0.75. The last stop keeps alpha 0.14 rather than 0.
    /// </summary>
    private static ParticleEmitterSpec SupernovaPlasmaCoreEmitter()
    {
        return new ParticleEmitterSpec
        {
            Id = "supernova.plasmaCore",
            Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.PlasmaLobe),
            MotionPattern = ParticleMotionPattern.OrbitalCore,
            Count = 20,
            LifetimeMinSeconds = 0.68f,
            LifetimeMaxSeconds = 1.65f,
            SizeMin = 0.30f,
            SizeMax = 0.64f,
            MaskShape = VfxParticleMaskShape.PlasmaLobe,
            BlendMode = VfxBlendMode.Additive,
            AlphaAdditive = 1f,
            PositionJitter = new VfxVec3(0.20f, 0.18f, 0.20f),
            VelocityBase = new VfxVec3(0, 0.25f, 0),
            VelocitySpread = new VfxVec3(0.32f, 0.28f, 0.32f),
            RadialBias = 0.75f,
            Stretch = 1.15f,
            NoiseScale = 1.4f,
            EmissionGain = 1.8f,
            PhaseOffset = 0.12f,
            ColorStops =
            {
                new VfxColorStop(0f, new VfxColor(1f, 0.88f, 0.34f, 1f)),
                new VfxColorStop(0.6f, new VfxColor(1f, 0.36f, 0.08f, 0.74f)),
                new VfxColorStop(1f, new VfxColor(1f, 0.18f, 0.04f, 0.14f))
            },
            SizeCurve =
            {
                new VfxFloatKey(0f, 0.65f),
                new VfxFloatKey(0.28f, 1.15f),
                new VfxFloatKey(1f, 0.38f)
            }
        };
    }

    /// <summary>
    /// Radial streaks: 28 EmberStreak particles in DirectionalStreak motion with base velocity 2.5
    /// along x, Stretch 2.7 and slight gravity -0.32.
    /// </summary>
    private static ParticleEmitterSpec SupernovaRadialSparkEmitter()
    {
        return new ParticleEmitterSpec
        {
            Id = "supernova.radialStreaks",
            Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.EmberStreak),
            MotionPattern = ParticleMotionPattern.DirectionalStreak,
            Count = 28,
            LifetimeMinSeconds = 0.38f,
            LifetimeMaxSeconds = 1.18f,
            SizeMin = 0.09f,
            SizeMax = 0.24f,
            MaskShape = VfxParticleMaskShape.EmberStreak,
            BlendMode = VfxBlendMode.Additive,
            AlphaAdditive = 1f,
            PositionJitter = new VfxVec3(0.55f, 0.08f, 0.55f),
            VelocityBase = new VfxVec3(2.5f, 0.25f, 0f),
            VelocitySpread = new VfxVec3(1.25f, 0.22f, 1.25f),
            GravityY = -0.32f,
            RadialBias = 1.65f,
            Stretch = 2.7f,
            NoiseScale = 1f,
            EmissionGain = 1.45f,
            PhaseOffset = 0.32f,
            ColorStops =
            {
                new VfxColorStop(0f, new VfxColor(1f, 0.92f, 0.34f, 1f)),
                new VfxColorStop(0.42f, new VfxColor(1f, 0.32f, 0.08f, 0.78f)),
                new VfxColorStop(1f, new VfxColor(1f, 0.12f, 0.03f, 0.08f))
            },
            SizeCurve =
            {
                new VfxFloatKey(0f, 0.45f),
                new VfxFloatKey(0.18f, 1.20f),
                new VfxFloatKey(1f, 0.16f)
            }
        };
    }

    /// <summary>
    /// Smoke curl: 26 SmokeCurl particles in RisingSmoke motion with lives of 1.35 to 2.65, a
    /// SizeCurve growing to 1.5 and turbulence 0.5.
    /// </summary>
    private static ParticleEmitterSpec SupernovaSmokeCurlEmitter()
    {
        return new ParticleEmitterSpec
        {
            Id = "supernova.smokeCurl",
            Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.SmokeCurl),
            MotionPattern = ParticleMotionPattern.RisingSmoke,
            Count = 26,
            LifetimeMinSeconds = 1.35f,
            LifetimeMaxSeconds = 2.65f,
            SizeMin = 0.46f,
            SizeMax = 1.34f,
            MaskShape = VfxParticleMaskShape.SmokeCurl,
            BlendMode = VfxBlendMode.AlphaPremultiplied,
            AlphaAdditive = 0.15f,
            SpawnOffset = new VfxVec3(0, 0.05f, 0),
            PositionJitter = new VfxVec3(0.65f, 0.15f, 0.65f),
            VelocityBase = new VfxVec3(0, 0.5f, 0),
            VelocitySpread = new VfxVec3(0.38f, 0.18f, 0.38f),
            RadialBias = 1.15f,
            Stretch = 1.35f,
            NoiseScale = 2f,
            EmissionGain = 0.95f,
            PhaseOffset = 0.48f,
            TurbulenceStrength = 0.5f,
            ColorStops =
            {
                new VfxColorStop(0f, new VfxColor(0.48f, 0.34f, 0.24f, 0.48f)),
                new VfxColorStop(0.58f, new VfxColor(0.32f, 0.24f, 0.20f, 0.32f)),
                new VfxColorStop(1f, new VfxColor(0.18f, 0.14f, 0.12f, 0.10f))
            },
            SizeCurve =
            {
                new VfxFloatKey(0f, 0.34f),
                new VfxFloatKey(0.50f, 1.00f),
                new VfxFloatKey(1f, 1.50f)
            }
        };
    }

    /// <summary>
    /// Shockwave vectors: 18 SmokeCurl particles with zero base velocity and spread 1.6 in x and z
    /// against 0.05 in y. RadialBias 1.85 is the highest of the four builders.
    /// </summary>
    private static ParticleEmitterSpec SupernovaShockwaveVectorEmitter()
    {
        return new ParticleEmitterSpec
        {
            Id = "supernova.shockwaveVectors",
            Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.SmokeCurl),
            MotionPattern = ParticleMotionPattern.ShockwaveVector,
            Count = 18,
            LifetimeMinSeconds = 0.55f,
            LifetimeMaxSeconds = 1.55f,
            SizeMin = 0.42f,
            SizeMax = 0.92f,
            MaskShape = VfxParticleMaskShape.SmokeCurl,
            BlendMode = VfxBlendMode.AlphaPremultiplied,
            AlphaAdditive = 0.40f,
            SpawnOffset = new VfxVec3(0, 0.02f, 0),
            PositionJitter = new VfxVec3(0.75f, 0.02f, 0.75f),
            VelocityBase = VfxVec3.Zero,
            VelocitySpread = new VfxVec3(1.6f, 0.05f, 1.6f),
            RadialBias = 1.85f,
            Stretch = 2.25f,
            NoiseScale = 0.8f,
            EmissionGain = 0.95f,
            PhaseOffset = 0.64f,
            ColorStops =
            {
                new VfxColorStop(0f, new VfxColor(1f, 0.9f, 0.58f, 0.58f)),
                new VfxColorStop(1f, new VfxColor(1f, 0.42f, 0.14f, 0.10f))
            },
            SizeCurve =
            {
                new VfxFloatKey(0f, 0.45f),
                new VfxFloatKey(0.35f, 1.20f),
                new VfxFloatKey(1f, 0.24f)
            }
        };
    }

    /// <summary>
    /// Copies the Spark preset for count particles and sets the spawn offset, jitter and base
    /// velocity. It then replaces the color stops with an HsvGradient that runs from Tone(color,
    /// 1.2, color.A) to tail, or to a tail derived from color when tail is null.
    /// </summary>
    private static ParticleEmitterSpec SparkEmitter(
        string id,
        VfxColor color,
        int count,
        VfxVec3 spawnOffset,
        VfxVec3 jitter,
        VfxVec3 velocityBase,
        VfxColor? tail = null)
    {
        var emitter = ParticleEmitterPresets.Spark(id, count) with
        {
            SpawnOffset = spawnOffset,
            PositionJitter = jitter,
            VelocityBase = velocityBase
        };
        // The ?? builds the default tail only when tail is null: red times 0.85, green times 0.3,
        // blue times 0.15, alpha 0. For color (1, 0.38, 0.10) that gives (0.85, 0.114, 0.015, 0).
        emitter.ColorStops = VfxColorMath.HsvGradient(VfxColorMath.Tone(color, 1.2f, color.A), tail ?? new VfxColor(color.R * 0.85f, color.G * 0.3f, color.B * 0.15f, 0f), 4);
        return emitter;
    }

    /// <summary>
    /// Copy of the Shard preset with a two-stop fade from color to transparent.
    /// </summary>
    private static ParticleEmitterSpec ShardEmitter(
        string id,
        VfxColor color,
        int count,
        VfxVec3 spawnOffset,
        VfxVec3 jitter)
    {
        return ParticleEmitterPresets.Shard(id, count) with
        {
            SpawnOffset = spawnOffset,
            PositionJitter = jitter,
            ColorStops = [new VfxColorStop(0f, color), new VfxColorStop(1f, VfxColor.Transparent)]
        };
    }

    /// <summary>
    /// Copy of the Mote preset whose MaskShape and Shader are both set from the one mask argument,
    /// so the two always match. The stops run from color to the same RGB at alpha 0, with a
    /// trailing 4.
    /// </summary>
    private static ParticleEmitterSpec MoteEmitter(
        string id,
        VfxParticleMaskShape mask,
        VfxColor color,
        int count,
        VfxVec3 spawnOffset,
        VfxVec3 jitter,
        float swirl)
    {
        return ParticleEmitterPresets.Mote(id, count) with
        {
            MaskShape = mask,
            Shader = ParticleShaderPresets.ForMask(mask),
            SpawnOffset = spawnOffset,
            PositionJitter = jitter,
            SwirlStrength = swirl,
            ColorStops = VfxColorMath.HsvGradient(color, new VfxColor(color.R, color.G, color.B, 0f), 4)
        };
    }

    /// <summary>
    /// Copy of the Smoke preset with the same two-stop fade as ShardEmitter.
    /// </summary>
    private static ParticleEmitterSpec SmokeEmitter(
        string id,
        VfxColor color,
        int count,
        VfxVec3 spawnOffset,
        VfxVec3 jitter)
    {
        return ParticleEmitterPresets.Smoke(id, count) with
        {
            SpawnOffset = spawnOffset,
            PositionJitter = jitter,
            ColorStops = [new VfxColorStop(0f, color), new VfxColorStop(1f, VfxColor.Transparent)]
        };
    }
}
