/*
 * Builds the botanical healing effect spec in one of two variants, a short one-shot burst or a
 * long loop, chosen by one flag. Create sets the shared palette, budget, level, optimization and
 * parameter settings. It then adds four foliage particle layers made by Foliage and a ground roots
 * mesh layer, and appends a light layer for the one-shot variant only. Foliage derives each
 * emitter's count, spawn height, motion kind and spiral direction from its level and winding
 * arguments, so the foliage layers differ mainly by those numbers.
 */
namespace StrideVfxForge.Core;

internal static class BotanicalEffectAuthoring
{
    /// <summary>
    /// Returns a new spec on each call. True selects the loop id, category, ambient budget and
    /// regeneration purpose; false selects the one-shot values and the extra light layer.
    /// </summary>
    internal static VfxEffectSpec Create(bool sustained)
    {
        // Duration also drives the roots timeline below, which ends 0.15 seconds before it: 4.25
        // seconds for the one-shot and 599.85 for the loop.
        var duration = sustained ? 600f : 4.4f;
        // Green and blush serve as the spec's primary and secondary colors and are reused as the
        // leaf and petal layer colors.
        var green = new VfxColor(0.30f, 0.82f, 0.24f, 0.92f);
        var blush = new VfxColor(0.95f, 0.58f, 0.68f, 0.85f);
        // Importance is Ambient in both variants, although the one-shot uses the combat budget.
        // The four foliage layers carry MinLevel 1 through 4 in the order listed, and sustained is
        // passed through so their emitters loop only in the loop variant.
        var spec = new VfxEffectSpec
        {
            Id = sustained ? "aldeto.skill.heal-loop" : "hero.verdant.bloom",
            Category = sustained ? "skill.heal" : "hero.heal",
            DurationSeconds = duration,
            PaletteId = "botanical-bloom",
            PrimaryColor = green,
            SecondaryColor = blush,
            Budget = sustained ? VfxBudgetSpec.AmbientLoop : VfxBudgetSpec.CombatOneShot,
            Levels = new VfxLevelSpec
            {
                Overrides =
                [
                    new VfxLevelMultipliers(0.8f, 0.85f, 0.9f, 0.8f, 1f),
                    new VfxLevelMultipliers(1f, 1f, 1f, 1f, 1f),
                    new VfxLevelMultipliers(1f, 1.15f, 1f, 1f, 1f),
                    new VfxLevelMultipliers(1f, 1.3f, 1f, 1f, 1f)
                ]
            },
            Optimization = new VfxOptimizationProfile(0.70f, 0.85f, 1.00f, 1.30f, 12f, 40f, 0.4f),
            Intent = new VfxEffectIntentSpec
            {
                Purpose = sustained ? "Anchored botanical regeneration" : "Botanical healing release",
                Importance = VfxImportanceTier.Ambient,
                PrimaryShape = "unfurling leaves and petal crown",
                PeakSeconds = 1.2f
            },
            Parameters =
            {
                VfxCatalogBuilders.IntParam("theme", 0, 0, VfxThemeRecolor.MaxThemeValue),
                VfxCatalogBuilders.FloatParam("vitality", 1f, 0.3f, 1.5f),
                VfxCatalogBuilders.FloatParam("intensity", 1f, 0.2f, 2f),
                VfxCatalogBuilders.FloatParam("scale", 1f, 0.5f, 2f)
            },
            Layers =
            {
                Foliage("heal.unfurl", VfxParticleMaskShape.Leaf, green, sustained, 1, 0.12f, 0.25f, 0.65f, 0.35f),
                Foliage("heal.paired-sweep", VfxParticleMaskShape.Leaf, green, sustained, 2, 0.32f, 0.65f, 0.9f, -0.35f),
                Foliage("heal.blossom", VfxParticleMaskShape.Petal, blush, sustained, 3, 0.6f, 0.9f, 1.05f, 0.28f),
                Foliage("heal.crown", VfxParticleMaskShape.Petal, new VfxColor(0.98f, 0.86f, 0.64f, 0.82f), sustained, 4, 0.95f, 1.2f, 1.35f, -0.25f),
                VfxCatalogBuilders.WithControls(VfxCatalogBuilders.MeshLayer(
                    "heal.roots", VfxMeshKind.Disc, new VfxTimeline(0.05f, duration - 0.15f, 0.35f, 0.7f),
                    new VfxColor(0.18f, 0.55f, 0.15f, 0.48f), VfxColor.Transparent, VfxBlendMode.AlphaPremultiplied,
                    VfxCatalogBuilders.Shader("ForgeGroundSigilSdfShader", "ground-sigil", "Assets/Shaders/ForgeGroundSigilSdfShader.sdsl", ("shape", "roots")),
                    new VfxVec3(0f, 0.035f, 0f), null, new VfxVec3(0.9f, 0.02f, 0.9f), groundConform: true) with
                    {
                        Priority = VfxLayerPriority.Core
                    },
                    VfxCatalogBuilders.Control("scale", VfxControlTarget.ScaleXz, 1f, 0.5f, 2f))
            }
        };
        // The breath light's timeline ends at 3.9 seconds, inside the 4.4 second one-shot
        // duration. It is marked Accent with a Balanced minimum quality tier, unlike the Core
        // roots and foliage layers.
        if (!sustained)
        {
            spec.Layers.Add(VfxCatalogBuilders.LightLayer(
                "heal.breath", new VfxTimeline(0.12f, 3.9f, 0.4f, 1.1f),
                new VfxColor(0.42f, 0.72f, 0.3f, 1f), 0.7f, 3f, new VfxVec3(0f, 0.8f, 0f)) with
                {
                    Priority = VfxLayerPriority.Accent,
                    MinQualityTier = VfxQualityTier.Balanced
                });
        }
        return spec;
    }

    /// <summary>
    /// Builds one leaf or petal particle layer; level sets count, spawn rate, spawn height, motion
    /// kind and MinLevel, while the sign of winding sets the spiral direction.
    /// </summary>
    private static VfxLayerSpec Foliage(
        string id, VfxParticleMaskShape shape, VfxColor color, bool sustained,
        int level, float delay, float radius, float height, float winding)
    {
        // Level 1 spawns 7 particles at rate 3, other levels 6 at rate 2. Levels 3 and up spawn at
        // 0.65 of height and use a torus path; lower levels spawn at 0.15 and use a helix. For
        // heal.blossom, 1.05 × 0.65 gives a 0.6825 spawn height. For heal.paired-sweep, winding
        // -0.35 gives 0.35 Hz about a downward axis with amplitude 0.65 × 0.45 = 0.2925. Colors
        // fade in from zero alpha and darken by 0.65 or 0.7 per channel at 0.7 of lifetime.
        var emitter = new ParticleEmitterSpec
        {
            Id = id,
            MaskShape = shape,
            Count = level == 1 ? 7 : 6,
            Looping = sustained,
            SpawnRate = level == 1 ? 3 : 2,
            DelaySeconds = delay,
            LifetimeMinSeconds = 1.5f,
            LifetimeMaxSeconds = 2.4f,
            SizeMin = 0.28f,
            SizeMax = 0.48f,
            EmissionGain = 1f,
            EmitShape = VfxParticleEmitShape.Disc,
            EmitPlacement = VfxEmitPlacement.Shell,
            EmitRadius = radius,
            MotionPattern = ParticleMotionPattern.OrbitalCore,
            AnchorSpace = VfxAnchorSpace.LocalStick,
            SpawnOffset = new VfxVec3(0f, level >= 3 ? height * 0.65f : 0.15f, 0f),
            PositionJitter = new VfxVec3(0.04f, 0.03f, 0.04f),
            VelocityBase = new VfxVec3(0f, 0.18f, 0f),
            VelocitySpread = new VfxVec3(0.08f, 0.04f, 0.08f),
            Parametric = new ParametricMotionSpec
            {
                Kind = level >= 3 ? VfxParametricKind.Torus : VfxParametricKind.Helix,
                Amplitude = radius * 0.45f,
                FrequencyHz = MathF.Abs(winding),
                Axis = winding < 0f ? new VfxVec3(0f, -1f, 0f) : VfxVec3.Up,
                FrequencyRatio = 3f,
                AxialRise = height * 0.2f,
                PhaseJitter = 0.25f
            },
            WiggleAmplitude = 0.06f,
            WiggleFrequency = 2.4f,
            SpinDegreesPerSecond = 32f,
            SpinSpeedJitter = 0.35f,
            Shader = ParticleShaderPresets.ForMask(shape),
            BlendMode = VfxBlendMode.AlphaPremultiplied,
            AlphaAdditive = 0f,
            SizeCurve = [new VfxFloatKey(0f, 0.15f), new VfxFloatKey(0.2f, 1f), new VfxFloatKey(0.65f, 0.85f), new VfxFloatKey(1f, 0.2f)],
            ColorStops =
            [
                new VfxColorStop(0f, color with { A = 0f }),
                new VfxColorStop(0.15f, color),
                new VfxColorStop(0.7f, color with { R = color.R * 0.65f, G = color.G * 0.7f, B = color.B * 0.7f }),
                new VfxColorStop(1f, VfxColor.Transparent)
            ]
        };
        // Leaf layers take the Primary theme slot and petal layers Secondary. The three controls
        // bind the intensity, vitality and scale parameters declared in Create to emission gain,
        // particle size, and size plus parametric amplitude.
        return VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer(
            id, emitter, VfxLayerPriority.Core, VfxQualityTier.Performance) with
            {
                ThemeSlot = shape == VfxParticleMaskShape.Leaf ? VfxThemeSlot.Primary : VfxThemeSlot.Secondary,
                MinLevel = level,
                Beat = VfxBeatKind.Sustain
            },
            VfxCatalogBuilders.Control("intensity", VfxControlTarget.ParticleEmissionGain, 0.5f, 0.6f, 1.4f),
            VfxCatalogBuilders.Control("vitality", VfxControlTarget.ParticleSize, 0.5f, 0.65f, 1.25f),
            VfxCatalogBuilders.Control("scale", VfxControlTarget.ParticleSize | VfxControlTarget.ParticleParametricAmplitude, 1f, 0.5f, 2f));
    }
}
