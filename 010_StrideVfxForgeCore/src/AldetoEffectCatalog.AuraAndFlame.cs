/*
 * Builds the skill-hotbar aura loop effect and holds the flame emitter recipes for this catalog.
 * SkillAuraLoop fills one VfxEffectSpec with its metadata, a theme parameter and an "intensity"
 * parameter, then six layers made through VfxCatalogBuilders. Three of those layers tie a Control
 * to the intensity parameter. Flame wraps FlameEmitter in a particle layer with the caller's spawn
 * jitter, and LowFlameEmitter is a disc-based variant. Both flame recipes use the FlameColumn
 * motion pattern, so ParticleMotionPolicy.Resolve later raises their jitter, lift and spread to
 * the flame minimums.
 */
namespace StrideVfxForge.Core;

/// <summary>
/// Authored effects for the skill hotbar (durable JSON library entries).
/// </summary>
public static partial class AldetoEffectCatalog {
    /// <summary>
    /// Returns a new spec on every call, so callers can change it without touching other copies.
    /// The sigil, orbit and light layers each carry a Control on "intensity". The rise, runes and
    /// crest layers take no control.
    /// </summary>
    private static VfxEffectSpec SkillAuraLoop() {
        VfxEffectSpec effect = new() { Id = "aldeto.skill.aura-loop" };
        effect.Category = "skill.aura";
        effect.DurationSeconds = 600f;
        effect.QualityTier = VfxQualityTier.Balanced;
        effect.Budget = VfxBudgetSpec.AmbientLoop;
        effect.PaletteId = "skill-aura";
        effect.PrimaryColor = new VfxColor(1f, 0.92f, 0.6f, 0.9f);
        effect.SecondaryColor = new VfxColor(1f, 0.78f, 0.34f, 0.5f);
        effect.Intent = new VfxEffectIntentSpec {
            Purpose = "Persistent toggled aura on the caster",
            Importance = VfxImportanceTier.Ambient,
            PrimaryShape = "breathing rune circle",
            PeakSeconds = 1f
        };

        effect.Parameters.Add(ThemeParam(VfxTheme.Fire));
        // The Control entries below name this parameter by the same "intensity" string, so a
        // rename has to be made in all three places.
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("intensity", 1f, 0.2f, 2f));
        effect.Levels = new VfxLevelSpec();
        effect.Optimization = new VfxOptimizationProfile(0.4f, 0.7f, 1.0f, 1.3f, 10f, 35f, 0.3f);

        // Glowing rune floor sigil — the ritual anchor of the cast.
        effect.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.MeshLayer(
                "aloop.sigil",
                VfxMeshKind.Plane,
                new VfxTimeline(0.05f, 599f, 0.5f, 0.6f),
                new VfxColor(1f, 0.94f, 0.6f, 0.7f),
                new VfxColor(0.6f, 0.45f, 0.12f, 0.12f),
                VfxBlendMode.Additive,
                VfxCatalogBuilders.WithParams(VfxCatalogBuilders.Shader(
                        "ForgeGroundSigilSdfShader",
                        "ground-sigil",
                        "Assets/Shaders/ForgeGroundSigilSdfShader.sdsl",
                        ("shape", "wardArcs"),
                        ("palette", "theme")),
                    ("radius", 0.82f),
                    ("innerRadius", 0.56f),
                    ("edgeWidth", 0.06f),
                    ("runeAmount", 12f),
                    ("noiseAmount", 0.22f)),
                new VfxVec3(0f, 0.05f, 0f),
                scale: new VfxVec3(0.9f, 0.04f, 0.9f),
                quality: VfxQualityTier.Performance,
                fadeStyle: VfxMeshFadeStyle.Alpha,
                groundConform: true) with {
                ThemeSlot = VfxThemeSlot.Primary
            },
            VfxCatalogBuilders.Control("intensity", VfxControlTarget.ScaleXz, 0.7f, 0.6f, 1.6f)));

        // The layer id and the emitter Id share the string "aloop.orbit". EmitShape is left unset
        // here, so Resolve starts from PositionJitter rather than the 0.55 EmitRadius (assuming
        // Disc is not the default shape). It then raises that jitter to the OrbitalCore minimums:
        // 0.22 times the radial bias across, and 0.18 upward. The single Control combines three
        // flag targets with |, so one intensity value drives particle count, emission gain and
        // Lissajous amplitude together.
        effect.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer(
                "aloop.orbit",
                new ParticleEmitterSpec {
                    Id = "aloop.orbit",
                    MaskShape = VfxParticleMaskShape.GlowOrb,
                    Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.GlowOrb),
                    MotionPattern = ParticleMotionPattern.OrbitalCore,
                    BlendMode = VfxBlendMode.Additive,
                    Looping = true,
                    SpawnRate = 6f,
                    Count = 12,
                    LifetimeMinSeconds = 1.2f,
                    LifetimeMaxSeconds = 2.2f,
                    SizeMin = 0.06f,
                    SizeMax = 0.13f,
                    EmitRadius = 0.55f,
                    SpawnOffset = new VfxVec3(0f, 0.9f, 0f),
                    Parametric = new ParametricMotionSpec {
                        Kind = VfxParametricKind.Lissajous,
                        Amplitude = 0.12f,
                        AmplitudeVector = new VfxVec3(0.14f, 0.08f, 0.14f),
                        FrequencyHz = 0.7f,
                        FrequencyRatio = 2f,
                        Phase = 1.5708f,
                        PhaseJitter = 1f
                    },
                    AnchorSpace = VfxAnchorSpace.LocalStick,
                    ColorStops = new List<VfxColorStop> {
                        new(0f, new VfxColor(1f, 0.95f, 0.7f, 0.5f)),
                        new(0.1f, new VfxColor(1f, 1f, 0.92f, 0.85f)),
                        new(0.78f, new VfxColor(0.45f, 0.27f, 0.06f, 0.3f)),
                        new(1f, VfxColor.Transparent)
                    }
                },
                VfxLayerPriority.Core,
                VfxQualityTier.Performance) with {
                Beat = VfxBeatKind.Sustain,
                ThemeSlot = VfxThemeSlot.Primary
            },
            VfxCatalogBuilders.Control(
                "intensity",
                VfxControlTarget.ParticleCount | VfxControlTarget.ParticleEmissionGain | VfxControlTarget.ParticleParametricAmplitude,
                0.6f, 0.4f, 2f)));

        // Mote("aloop.rise", 8) sets Count through BurstCount, giving 8*8/5 = 12. The with
        // expression then overrides looping, timing, offsets and velocity. Mote's size range, size
        // curve, wiggle, turbulence and soft-circle shader stay as they are. This is the only
        // layer on the Secondary theme slot.
        effect.Layers.Add(VfxCatalogBuilders.ParticleLayer(
                "aloop.rise",
                ParticleEmitterPresets.Mote("aloop.rise", 8) with {
                    Looping = true,
                    SpawnRate = 4f,
                    LifetimeMinSeconds = 1f,
                    LifetimeMaxSeconds = 1.8f,
                    SpawnOffset = new VfxVec3(0f, 0.3f, 0f),
                    PositionJitter = new VfxVec3(0.35f, 0.15f, 0.35f),
                    VelocityBase = new VfxVec3(0f, 0.55f, 0f),
                    AnchorSpace = VfxAnchorSpace.LocalStick,
                    ColorStops = new List<VfxColorStop> {
                        new(0f, new VfxColor(1f, 0.96f, 0.75f, 0.5f)),
                        new(0.12f, new VfxColor(1f, 1f, 0.9f, 0.8f)),
                        new(0.78f, new VfxColor(0.42f, 0.25f, 0.05f, 0.28f)),
                        new(1f, VfxColor.Transparent)
                    }
                },
                VfxLayerPriority.Accent,
                VfxQualityTier.Performance) with {
                Beat = VfxBeatKind.Sustain,
                ThemeSlot = VfxThemeSlot.Secondary
            });

        // The shell-placed disc of radius 0.8 puts the runes around the caster rather than at the
        // centre. If Disc is not the enum default, Resolve uses (0.8, 0.8, 0.8) as the starting
        // jitter instead of PositionJitter. Only this layer and the crest set MinLevel, at 3 and
        // 4. This is also the only particle layer authored at the Balanced tier.
        effect.Layers.Add(VfxCatalogBuilders.ParticleLayer(
                "aloop.runes",
                new ParticleEmitterSpec {
                    Id = "aloop.runes",
                    MaskShape = VfxParticleMaskShape.DitherMote,
                    Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.DitherMote),
                    BlendMode = VfxBlendMode.Additive,
                    Looping = true,
                    SpawnRate = 4f,
                    Count = 8,
                    LifetimeMinSeconds = 0.7f,
                    LifetimeMaxSeconds = 1.2f,
                    SizeMin = 0.06f,
                    SizeMax = 0.12f,
                    EmitShape = VfxParticleEmitShape.Disc,
                    EmitPlacement = VfxEmitPlacement.Shell,
                    EmitShellThickness = 0.25f,
                    EmitRadius = 0.8f,
                    PositionJitter = new VfxVec3(0f, 0.3f, 0f),
                    SpawnOffset = new VfxVec3(0f, 0.8f, 0f),
                    VelocityBase = new VfxVec3(0f, 0.2f, 0f),
                    AnchorSpace = VfxAnchorSpace.LocalStick,
                    ColorStops = new List<VfxColorStop> {
                        new(0f, new VfxColor(1f, 0.92f, 0.6f, 0.35f)),
                        new(0.1f, new VfxColor(1f, 1f, 0.9f, 0.6f)),
                        new(0.78f, new VfxColor(0.4f, 0.25f, 0.05f, 0.25f)),
                        new(1f, VfxColor.Transparent)
                    }
                },
                VfxLayerPriority.Accent,
                VfxQualityTier.Balanced) with {
                ThemeSlot = VfxThemeSlot.Primary,
                MinLevel = 3
            });

        // Same disc-shell recipe as the runes, but with a tighter 0.55 radius, a low 0.15 offset,
        // a faster 0.55 rise, larger particles and MinLevel 4.
        effect.Layers.Add(VfxCatalogBuilders.ParticleLayer(
                "aloop.crest",
                new ParticleEmitterSpec {
                    Id = "aloop.crest",
                    MaskShape = VfxParticleMaskShape.DitherMote,
                    Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.DitherMote),
                    BlendMode = VfxBlendMode.Additive,
                    Looping = true,
                    SpawnRate = 3f,
                    Count = 8,
                    LifetimeMinSeconds = 0.9f,
                    LifetimeMaxSeconds = 1.3f,
                    SizeMin = 0.09f,
                    SizeMax = 0.16f,
                    EmitShape = VfxParticleEmitShape.Disc,
                    EmitPlacement = VfxEmitPlacement.Shell,
                    EmitShellThickness = 0.3f,
                    EmitRadius = 0.55f,
                    SpawnOffset = new VfxVec3(0f, 0.15f, 0f),
                    VelocityBase = new VfxVec3(0f, 0.55f, 0f),
                    AnchorSpace = VfxAnchorSpace.LocalStick,
                    ColorStops = new List<VfxColorStop> {
                        new(0f, new VfxColor(1f, 0.9f, 0.55f, 0.35f)),
                        new(0.1f, new VfxColor(1f, 1f, 0.88f, 0.55f)),
                        new(0.78f, new VfxColor(0.4f, 0.24f, 0.05f, 0.22f)),
                        new(1f, VfxColor.Transparent)
                    }
                },
                VfxLayerPriority.Accent,
                VfxQualityTier.Performance) with {
                ThemeSlot = VfxThemeSlot.Primary,
                MinLevel = 4
            });

        // Warm pulsing glow (intensity control).
        effect.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.LightLayer(
                "aloop.light",
                new VfxTimeline(0.05f, 599f, 0.5f, 0.7f),
                new VfxColor(1f, 0.92f, 0.6f, 1f),
                2.2f,
                8f,
                new VfxVec3(0f, 1.2f, 0f)) with {
                ThemeSlot = VfxThemeSlot.Primary,
                Light = new LightLayerSpec {
                    Color = new VfxColor(1f, 0.92f, 0.6f, 1f),
                    PeakIntensity = 2.2f,
                    Radius = 8f,
                    PulseShape = VfxLightPulse.Sine,
                    PulseFrequencyHz = 0.4f,
                    PulseDepth = 0.35f
                }
            },
            VfxCatalogBuilders.Control("intensity", VfxControlTarget.LightIntensity, 0.7f, 0.4f, 2f)));

        // Layers keep the order they were added in: sigil, orbit, rise, runes, crest, light. The
        // light layer's with replaces Light as a whole, so its color, 2.2 peak and 8 radius are
        // restated next to the sine pulse fields.
        return effect;
    }

    /// <summary>Tall tongue flame particle layer with a custom spawn jitter.</summary>
    private static VfxLayerSpec Flame(string id, VfxVec3 offset, VfxVec3 jitter, int count, float spawnRate, float sizeMin, float sizeMax) {
        // The with discards FlameEmitter's own (0.05, 0.08, 0.05) jitter and uses the caller's
        // instead. Resolve's FlameColumn minimums then apply, so a passed (0.02, 0.3, 0.02)
        // becomes (0.08, 0.3, 0.08). The id names both the layer and its emitter.
        return VfxCatalogBuilders.ParticleLayer(id, FlameEmitter(id, offset, count, spawnRate, sizeMin, sizeMax) with { PositionJitter = jitter }, VfxLayerPriority.Important, VfxQualityTier.Performance);
    }

    /// <summary>
    /// The 0.5 upward velocity is below FlameLiftY, so Resolve raises it to 0.95. The spread (0.05,
    /// 0.2, 0.05) becomes (0.18, 0.58, 0.18). Because EmitShape is set, the starting jitter is
    /// discRadius on all three axes whenever Disc is not the enum default. SizeCurve uses a
    /// collection initializer, which adds its three points to the list the new spec already holds.
    /// </summary>
    private static ParticleEmitterSpec LowFlameEmitter(string id, float discRadius, float offsetY, int count, float spawnRate, float sizeMin, float sizeMax) {
        // Low core recipe: a disc emitter that births short-lived lick particles
        // with a gaussian spawn spread, slow rise and a small bend.
        return new ParticleEmitterSpec {
            Id = id,
            Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.FlameLick),
            MaskShape = VfxParticleMaskShape.FlameLick,
            MotionPattern = ParticleMotionPattern.FlameColumn,
            BlendMode = VfxBlendMode.AlphaPremultiplied,
            AlphaAdditive = 0.2f,
            Looping = true,
            SpawnRate = spawnRate,
            Count = count,
            LifetimeMinSeconds = 0.2f,
            LifetimeMaxSeconds = 0.45f,
            SizeMin = sizeMin,
            SizeMax = sizeMax,
            EmitShape = VfxParticleEmitShape.Disc,
            EmitRadius = discRadius,
            SpawnOffset = new VfxVec3(0f, offsetY, 0f),
            PositionJitter = new VfxVec3(0f, 0.05f, 0f),
            SpawnDistribution = VfxSpawnDistribution.Gaussian,
            RandomInitialAngle = false,
            VelocityBase = new VfxVec3(0f, 0.5f, 0f),
            VelocitySpread = new VfxVec3(0.05f, 0.2f, 0.05f),
            Drag = 1f,
            BendStrength = 0.4f,
            ColorStops = VfxColorMath.TemperatureRamp(1f, 0.9f, 5),
            SizeCurve = { new(0f, 0.5f), new(0.4f, 1f), new(1f, 0.3f) },
            AnchorSpace = VfxAnchorSpace.LocalStick
        };
    }

    /// <summary>
    /// With this recipe's values, Resolve changes velocity and vertical spread not at all, since
    /// 1.35 and 0.65 already exceed the flame minimums. It only widens the horizontal spread from
    /// 0.12 to 0.18. Used unchanged, the jitter would rise to (0.08, 0.10, 0.08). Through Flame,
    /// the jitter is replaced before that happens.
    /// </summary>
    private static ParticleEmitterSpec FlameEmitter(string id, VfxVec3 offset, int count, float spawnRate, float sizeMin, float sizeMax) {
        // High core recipe: a near-full tongue with gaussian spawn, bend and
        // turbulence for an in-motion flicker.
        return new ParticleEmitterSpec {
            Id = id,
            Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.FlameTongue),
            MaskShape = VfxParticleMaskShape.FlameTongue,
            MotionPattern = ParticleMotionPattern.FlameColumn,
            BlendMode = VfxBlendMode.AlphaPremultiplied,
            AlphaAdditive = 0.14f,
            Looping = true,
            SpawnRate = spawnRate,
            Count = count,
            LifetimeMinSeconds = 0.42f,
            LifetimeMaxSeconds = 1.0f,
            SizeMin = sizeMin,
            SizeMax = sizeMax,
            SpawnOffset = offset,
            PositionJitter = new VfxVec3(0.05f, 0.08f, 0.05f),
            SpawnDistribution = VfxSpawnDistribution.Gaussian,
            RandomInitialAngle = false,
            VelocityBase = new VfxVec3(0f, 1.35f, 0f),
            VelocitySpread = new VfxVec3(0.12f, 0.65f, 0.12f),
            SpeedVariance = 0.55f,
            Drag = 0.85f,
            BendStrength = 0.48f,
            BendFrequency = 0.9f,
            TurbulenceStrength = 0.24f,
            ColorStops = VfxColorMath.TemperatureRamp(1f, 0.96f, 5),
            SizeCurve = { new(0f, 0.28f), new(0.35f, 1f), new(1f, 0.18f) },
            AnchorSpace = VfxAnchorSpace.LocalStick
        };
    }
}
