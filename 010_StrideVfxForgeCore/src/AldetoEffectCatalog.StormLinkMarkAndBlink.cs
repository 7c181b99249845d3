/*
 * Builds two lightning and shadow skill effects as VfxEffectSpec values: a long-lived mark shown
 * on an enemy and a brief Blink teleport. Each method returns a new object graph when called and
 * keeps no state between calls. Layers are made through the VfxCatalogBuilders helpers and then
 * adjusted with `with` expressions that set beat, priority and theme slot. WithControls ties each
 * layer to a named entry in Parameters ("power" or "length"), so a control's name has to match a
 * parameter declared in the same spec. Blink also uses the class members BlinkMaxLength,
 * ThemeParam and GeometryLockedLevels.
 */
using System.Collections.Generic;

namespace StrideVfxForge.Core;

/// <summary>
/// Authored Aldeto library pieces and skills.
/// </summary>
public static partial class AldetoEffectCatalog
{
    /// <summary>
    /// Returns the Storm Link mark as a looping sustain effect with DurationSeconds 60. The ring
    /// and light timelines have 59 as their second argument, so they stay up for nearly the whole
    /// window. The impact sphere's timeline reaches only 0.26, close to the intent's PeakSeconds of
    /// 0.35, which gives a short flash on application followed by a steady presence. The spec uses
    /// a plain new VfxLevelSpec() and the AmbientLoop budget, unlike the geometry-locked levels and
    /// CombatFeedback budget that Blink uses.
    /// </summary>
    static VfxEffectSpec SkillStormLinkMark()
    {
        // Three Core layers make up the mark: impact sphere, ground ring and orbiting SparkCross
        // arcs. The static sparks are an Accent layer at Balanced tier, so they are the first
        // piece a lower quality tier can drop. Both particle layers use LocalStick anchoring, with
        // spawn offsets of 1.05 and 0.9 on Y, so they follow the marked enemy around its upper
        // body. The only "power" controls are on the sphere and ring Xz scale and on the arcs'
        // count and emission gain. The light repeats its colour, 1.1 peak and 3.2 radius inside
        // LightLayerSpec and adds a 2.6 Hz pulse at depth 0.35, so edit both places together.
        return new VfxEffectSpec
        {
            Id = "aldeto.skill.stormlink-mark", Category = "skill.lightning", DurationSeconds = 60f,
            QualityTier = VfxQualityTier.Balanced, Budget = VfxBudgetSpec.AmbientLoop, PaletteId = "skill-lightning",
            PrimaryColor = new VfxColor(0.72f, 0.96f, 1f, 0.95f), SecondaryColor = new VfxColor(0.18f, 0.72f, 1f, 0.65f),
            Intent = new VfxEffectIntentSpec { Purpose = "Enemy carrying an unconsumed Storm Link mark", Importance = VfxImportanceTier.Skill,
                PrimaryShape = "crackling shoulder halo", PeakSeconds = 0.35f },
            Parameters = { ThemeParam(VfxTheme.Lightning), VfxCatalogBuilders.PowerParam(1f, 0.3f, 2f) },
            Levels = new VfxLevelSpec(), Optimization = new VfxOptimizationProfile(0.4f, 0.7f, 1f, 1.3f, 14f, 44f, 0.35f),
            Layers =
            {
                VfxCatalogBuilders.WithControls(VfxCatalogBuilders.MeshLayer("mark.impact", VfxMeshKind.Sphere, new VfxTimeline(0f, 0.26f, 0.01f, 0.17f),
                    new VfxColor(0.85f, 0.98f, 1f, 0.9f), VfxColor.Transparent, VfxBlendMode.Additive, null,
                    new VfxVec3(0f, 1.05f, 0f), null, new VfxVec3(0.42f, 0.42f, 0.42f), VfxQualityTier.Performance, VfxGrowthEase.EaseOutExpo,
                    fadeStyle: VfxMeshFadeStyle.Scale) with { Beat = VfxBeatKind.Contact, Priority = VfxLayerPriority.Core, ThemeSlot = VfxThemeSlot.Primary },
                    VfxCatalogBuilders.Control("power", VfxControlTarget.ScaleXz, 0.35f, 0.6f, 1.6f)),
                VfxCatalogBuilders.WithControls(VfxCatalogBuilders.MeshLayer("mark.ring", VfxMeshKind.Ring, new VfxTimeline(0f, 59f, 0.14f, 0.22f),
                    new VfxColor(0.72f, 0.96f, 1f, 0.52f), new VfxColor(0.18f, 0.72f, 1f, 0.24f), VfxBlendMode.Additive, null,
                    new VfxVec3(0f, 0.06f, 0f), null, new VfxVec3(0.62f, 0.03f, 0.62f), VfxQualityTier.Performance, VfxGrowthEase.Linear, 0.18f) with
                { Beat = VfxBeatKind.Sustain, Priority = VfxLayerPriority.Core, ThemeSlot = VfxThemeSlot.Primary },
                    VfxCatalogBuilders.Control("power", VfxControlTarget.ScaleXz, 0.3f, 0.7f, 1.5f)),
                VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("mark.arcs", new ParticleEmitterSpec
                {
                    Id = "mark.arcs", MaskShape = VfxParticleMaskShape.SparkCross, Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.SparkCross),
                    MotionPattern = ParticleMotionPattern.OrbitalCore, BlendMode = VfxBlendMode.Additive, AlphaAdditive = 0.9f, Looping = true,
                    SpawnRate = 7f, Count = 10, LifetimeMinSeconds = 0.22f, LifetimeMaxSeconds = 0.45f, SizeMin = 0.07f, SizeMax = 0.15f,
                    EmitRadius = 0.5f, SpawnOffset = new VfxVec3(0f, 1.05f, 0f), AnchorSpace = VfxAnchorSpace.LocalStick,
                    Parametric = new ParametricMotionSpec { Kind = VfxParametricKind.Orbit, Amplitude = 0.14f, FrequencyHz = 0.9f, PhaseJitter = 1f },
                    ColorStops = new List<VfxColorStop> { new VfxColorStop(0f, new VfxColor(0.82f, 0.97f, 1f, 0.85f)), new VfxColorStop(1f, VfxColor.Transparent) }
                }, VfxLayerPriority.Core, VfxQualityTier.Performance) with { Beat = VfxBeatKind.Sustain, ThemeSlot = VfxThemeSlot.Primary },
                    VfxCatalogBuilders.Control("power", VfxControlTarget.ParticleCount | VfxControlTarget.ParticleEmissionGain, 0.5f, 0.4f, 1.8f)),
                VfxCatalogBuilders.ParticleLayer("mark.static", ParticleEmitterPresets.Spark("mark.static", 6) with
                {
                    Looping = true, SpawnRate = 3f, LifetimeMinSeconds = 0.18f, LifetimeMaxSeconds = 0.36f,
                    SizeMin = 0.04f, SizeMax = 0.09f, SpawnOffset = new VfxVec3(0f, 0.9f, 0f), PositionJitter = new VfxVec3(0.32f, 0.45f, 0.32f),
                    VelocityBase = new VfxVec3(0f, 0.35f, 0f), AnchorSpace = VfxAnchorSpace.LocalStick,
                    ColorStops = new List<VfxColorStop> { new VfxColorStop(0f, new VfxColor(0.6f, 0.9f, 1f, 0.6f)), new VfxColorStop(1f, VfxColor.Transparent) }
                }, VfxLayerPriority.Accent, VfxQualityTier.Balanced) with { Beat = VfxBeatKind.Sustain, ThemeSlot = VfxThemeSlot.Secondary },
                VfxCatalogBuilders.LightLayer("mark.light", new VfxTimeline(0f, 59f, 0.2f, 0.3f), new VfxColor(0.45f, 0.82f, 1f, 1f), 1.1f, 3.2f, new VfxVec3(0f, 1.1f, 0f)) with
                {
                    Beat = VfxBeatKind.Sustain, ThemeSlot = VfxThemeSlot.Primary,
                    Light = new LightLayerSpec { Color = new VfxColor(0.45f, 0.82f, 1f, 1f), PeakIntensity = 1.1f, Radius = 3.2f, PulseFrequencyHz = 2.6f, PulseDepth = 0.35f }
                }
            }
        };
    }

    /// <summary>
    /// Lays out the Blink on a unit path along local +Z, and the "length" controls act on the Z
    /// positions and Y scales of that path. Beams are rotated 90 degrees about X, have Y scale 1
    /// and are centred at z 0.5, so they cover 0 to 1. Arrival shell, burst, light and ring sit at
    /// z 1, and line emitters along Z with radius 0.5 are centred at 0.5. Beats run Anticipation,
    /// DirectionalBurst, Contact, Residue. The echo beam, filaments and arrival ring carry MinLevel
    /// 2, 3 and 4. Source shell, motes and light have no controls, so they always stay at the
    /// caster.
    /// </summary>
    static VfxEffectSpec SkillBlink()
    {
        // Every length control takes BlinkMaxLength as its last argument, and the "length"
        // parameter is capped by it too. If the two drift apart, a parameter value could reach
        // past what the controls were authored for. So change BlinkMaxLength itself rather than
        // any single control.
        // The effect lasts 0.36 s and every layer timeline is kept short enough to finish inside
        // that window. If you add a longer layer, raise DurationSeconds as well.
        return new VfxEffectSpec
        {
            Id = "aldeto.skill.blink", Category = "skill.mobility", DurationSeconds = 0.36f,
            QualityTier = VfxQualityTier.Quality, Budget = VfxBudgetSpec.CombatFeedback, PaletteId = "skill-shadow",
            PrimaryColor = new VfxColor(0.84f, 0.58f, 1f, 0.96f), SecondaryColor = new VfxColor(0.44f, 0.16f, 0.82f, 0.72f),
            Intent = new VfxEffectIntentSpec { Purpose = "Authoritative Blink displacement presentation",
                Importance = VfxImportanceTier.Skill, PrimaryShape = "source dissolve, linear path streak, destination burst", PeakSeconds = 0.08f },
            Parameters =
            {
                ThemeParam(VfxTheme.Shadow),
                VfxCatalogBuilders.FloatParam("length", 6f, 1f, BlinkMaxLength), VfxCatalogBuilders.PowerParam(1f, 0.3f, 2.5f)
            },
            Levels = GeometryLockedLevels(),
            Optimization = new VfxOptimizationProfile(0.5f, 0.75f, 1f, 1.3f, 14f, 45f, 0.4f),
            Layers =
            {
                // Source vanishing: dark shell implodes on the caster, existing motes scatter upward, a small light blooms.
                VfxCatalogBuilders.MeshLayer("blink.source-shell", VfxMeshKind.Sphere, new VfxTimeline(0f, 0.2f, 0.008f, 0.16f),
                    new VfxColor(0.58f, 0.22f, 0.92f, 0.44f), VfxColor.Transparent, VfxBlendMode.Additive, null,
                    new VfxVec3(0f, 0.95f, 0f), null, new VfxVec3(0.22f, 0.38f, 0.22f), VfxQualityTier.Performance,
                    VfxGrowthEase.EaseOutExpo, 0.025f, VfxMeshFadeStyle.Scale) with
                { Beat = VfxBeatKind.Anticipation, Priority = VfxLayerPriority.Core, ThemeSlot = VfxThemeSlot.Primary },
                VfxCatalogBuilders.ParticleLayer("blink.source-motes", new ParticleEmitterSpec
                {
                    Id = "blink.source-motes", MaskShape = VfxParticleMaskShape.DitherMote, Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.DitherMote),
                    BlendMode = VfxBlendMode.Additive, Count = 18, LifetimeMinSeconds = 0.1f, LifetimeMaxSeconds = 0.22f,
                    SizeMin = 0.13f, SizeMax = 0.25f, SpawnOffset = new VfxVec3(0f, 0.85f, 0f), PositionJitter = new VfxVec3(0.35f, 0.65f, 0.35f),
                    VelocityBase = new VfxVec3(0f, 0.6f, 0f), VelocitySpread = new VfxVec3(0.25f, 0.35f, 0.25f),
                    ColorStops = { new VfxColorStop(0f, new VfxColor(0.88f, 0.64f, 1f, 0.92f)), new VfxColorStop(1f, VfxColor.Transparent) }
                }, VfxLayerPriority.Important) with { Beat = VfxBeatKind.Anticipation, ThemeSlot = VfxThemeSlot.Primary },
                VfxCatalogBuilders.LightLayer("blink.source-light", new VfxTimeline(0f, 0.2f, 0.006f, 0.15f), new VfxColor(0.66f, 0.34f, 1f, 1f),
                    1.3f, 2f, new VfxVec3(0f, 0.95f, 0f)) with { Beat = VfxBeatKind.Anticipation, ThemeSlot = VfxThemeSlot.Primary,
                    Light = new LightLayerSpec { Color = new VfxColor(0.66f, 0.34f, 1f, 1f), PeakIntensity = 1.3f, Radius = 2f } },
                // Travel path expands from the source.
                VfxCatalogBuilders.WithControls(VfxCatalogBuilders.MeshLayer("blink.path-core", VfxMeshKind.Beam, new VfxTimeline(0f, 0.12f, 0.004f, 0.095f),
                    new VfxColor(0.66f, 0.3f, 1f, 0.84f), VfxColor.Transparent, VfxBlendMode.Additive, null,
                    new VfxVec3(0f, 0.95f, 0.5f), new VfxVec3(90f, 0f, 0f), new VfxVec3(0.18f, 1f, 0.18f), VfxQualityTier.Performance,
                    VfxGrowthEase.Linear, 0.012f) with
                { Beat = VfxBeatKind.DirectionalBurst, Priority = VfxLayerPriority.Core, ThemeSlot = VfxThemeSlot.Primary },
                    VfxCatalogBuilders.Control("length", VfxControlTarget.ScaleY, 1f, 1f, BlinkMaxLength),
                    VfxCatalogBuilders.Control("length", VfxControlTarget.PositionZ, 1f, 1f, BlinkMaxLength)),
                VfxCatalogBuilders.WithControls(VfxCatalogBuilders.MeshLayer("blink.path-glow", VfxMeshKind.Beam, new VfxTimeline(0f, 0.16f, 0.006f, 0.13f),
                    new VfxColor(0.42f, 0.12f, 0.86f, 0.48f), VfxColor.Transparent, VfxBlendMode.Additive, null,
                    new VfxVec3(0f, 0.95f, 0.5f), new VfxVec3(90f, 0f, 0f), new VfxVec3(0.32f, 1f, 0.32f), VfxQualityTier.Performance, VfxGrowthEase.Linear,
                    0.012f) with { Beat = VfxBeatKind.DirectionalBurst, ThemeSlot = VfxThemeSlot.Secondary },
                    VfxCatalogBuilders.Control("length", VfxControlTarget.ScaleY, 1f, 1f, BlinkMaxLength),
                    VfxCatalogBuilders.Control("length", VfxControlTarget.PositionZ, 1f, 1f, BlinkMaxLength)),
                VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("blink.path-streak", new ParticleEmitterSpec
                {
                    Id = "blink.path-streak", MaskShape = VfxParticleMaskShape.GlowOrb, Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.GlowOrb),
                    BlendMode = VfxBlendMode.Additive, Count = 24, LifetimeMinSeconds = 0.1f, LifetimeMaxSeconds = 0.22f, SizeMin = 0.1f, SizeMax = 0.2f,
                    EmitShape = VfxParticleEmitShape.Line, EmitAxis = new VfxVec3(0f, 0f, 1f), EmitRadius = 0.5f,
                    VelocitySpread = new VfxVec3(0.18f, 0.18f, 0.18f),
                    ColorStops = { new VfxColorStop(0f, new VfxColor(0.84f, 0.58f, 1f, 0.86f)), new VfxColorStop(1f, VfxColor.Transparent) },
                    SizeCurve = { new VfxFloatKey(0f, 0.8f), new VfxFloatKey(0.35f, 1f), new VfxFloatKey(1f, 0.15f) }
                }, VfxLayerPriority.Important) with
                { Beat = VfxBeatKind.DirectionalBurst, ThemeSlot = VfxThemeSlot.Secondary,
                  Transform = new VfxTransformSpec(new VfxVec3(0f, 0.95f, 0.5f)) },
                    VfxCatalogBuilders.Control("length", VfxControlTarget.PositionZ, 1f, 1f, BlinkMaxLength),
                    VfxCatalogBuilders.Control("length", VfxControlTarget.ParticleJitter, 1f, 1f, BlinkMaxLength),
                    VfxCatalogBuilders.Control("power", VfxControlTarget.ParticleCount | VfxControlTarget.ParticleEmissionGain, 0.45f, 0.6f, 1.8f)),
                // Destination materialization on the final path anchor.
                VfxCatalogBuilders.WithControls(VfxCatalogBuilders.MeshLayer("blink.arrival-shell", VfxMeshKind.Sphere, new VfxTimeline(0f, 0.3f, 0.008f, 0.24f),
                    new VfxColor(0.62f, 0.28f, 0.96f, 0.48f), VfxColor.Transparent, VfxBlendMode.Additive, null,
                    new VfxVec3(0f, 0.9f, 1f), null, new VfxVec3(0.18f, 0.28f, 0.18f), VfxQualityTier.Performance,
                    VfxGrowthEase.EaseOutExpo, 0.045f) with
                { Beat = VfxBeatKind.Contact, Priority = VfxLayerPriority.Core, ThemeSlot = VfxThemeSlot.Primary },
                    VfxCatalogBuilders.Control("length", VfxControlTarget.PositionZ, 1f, 1f, BlinkMaxLength),
                    VfxCatalogBuilders.Control("power", VfxControlTarget.ScaleXz, 0.2f, 0.7f, 1.5f)),
                VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("blink.arrival", new ParticleEmitterSpec
                {
                    Id = "blink.arrival", MaskShape = VfxParticleMaskShape.PlasmaLobe,
                    Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.PlasmaLobe), MotionPattern = ParticleMotionPattern.RadialBurst, BlendMode = VfxBlendMode.Additive,
                    Count = 24, LifetimeMinSeconds = 0.18f, LifetimeMaxSeconds = 0.3f, SizeMin = 0.24f, SizeMax = 0.52f,
                    PositionJitter = new VfxVec3(0.18f, 0.45f, 0.18f), VelocityBase = new VfxVec3(0f, 0.7f, 0f), VelocitySpread = new VfxVec3(0.9f, 0.8f, 0.9f),
                    Drag = 1.4f,
                    ColorStops = { new VfxColorStop(0f, new VfxColor(0.9f, 0.74f, 1f, 0.9f)), new VfxColorStop(0.5f, new VfxColor(0.56f, 0.28f, 0.88f, 0.55f)), new VfxColorStop(1f, VfxColor.Transparent) }
                }, VfxLayerPriority.Core) with
                { Beat = VfxBeatKind.Contact, ThemeSlot = VfxThemeSlot.Primary,
                  Transform = new VfxTransformSpec(new VfxVec3(0f, 0.85f, 1f)) },
                    VfxCatalogBuilders.Control("length", VfxControlTarget.PositionZ, 1f, 1f, BlinkMaxLength),
                    VfxCatalogBuilders.Control("power", VfxControlTarget.ParticleCount | VfxControlTarget.ParticleSize, 0.45f, 0.6f, 1.8f)),
                VfxCatalogBuilders.WithControls(VfxCatalogBuilders.LightLayer("blink.arrival-light", new VfxTimeline(0f, 0.3f, 0.008f, 0.24f),
                    new VfxColor(0.72f, 0.46f, 1f, 1f), 2.6f, 2.8f, new VfxVec3(0f, 0.95f, 1f)) with { Beat = VfxBeatKind.Contact, ThemeSlot = VfxThemeSlot.Primary,
                    Light = new LightLayerSpec { Color = new VfxColor(0.72f, 0.46f, 1f, 1f), PeakIntensity = 2.6f, Radius = 2.8f } },
                    VfxCatalogBuilders.Control("length", VfxControlTarget.PositionZ, 1f, 1f, BlinkMaxLength),
                    VfxCatalogBuilders.Control("power", VfxControlTarget.LightIntensity, 0.4f, 0.6f, 1.7f)),
                VfxCatalogBuilders.WithControls(VfxCatalogBuilders.MeshLayer("blink.path-echo", VfxMeshKind.Beam, new VfxTimeline(0.025f, 0.15f, 0.008f, 0.12f),
                    new VfxColor(0.42f, 0.2f, 0.74f, 0.28f), VfxColor.Transparent, VfxBlendMode.Additive, null,
                    new VfxVec3(-0.07f, 1.01f, 0.5f), new VfxVec3(90f, 0f, -2f), new VfxVec3(0.075f, 1f, 0.075f), VfxQualityTier.Balanced,
                    VfxGrowthEase.Linear, 0.012f) with { Beat = VfxBeatKind.DirectionalBurst, ThemeSlot = VfxThemeSlot.Secondary, MinLevel = 2 },
                    VfxCatalogBuilders.Control("length", VfxControlTarget.ScaleY, 1f, 1f, BlinkMaxLength),
                    VfxCatalogBuilders.Control("length", VfxControlTarget.PositionZ, 1f, 1f, BlinkMaxLength)),
                VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("blink.filaments", ParticleEmitterPresets.Spark("blink.filaments", 10) with
                {
                    EmitShape = VfxParticleEmitShape.Line, EmitAxis = new VfxVec3(0f, 0f, 1f), EmitRadius = 0.5f, LifetimeMinSeconds = 0.12f, LifetimeMaxSeconds = 0.25f,
                    SizeMin = 0.04f, SizeMax = 0.1f, VelocitySpread = new VfxVec3(0.35f, 0.3f, 0.2f),
                    ColorStops = new List<VfxColorStop> { new VfxColorStop(0f, new VfxColor(0.74f, 0.5f, 1f, 0.64f)), new VfxColorStop(1f, VfxColor.Transparent) }
                }, VfxLayerPriority.Accent, VfxQualityTier.Balanced) with { Beat = VfxBeatKind.Residue, ThemeSlot = VfxThemeSlot.Secondary, MinLevel = 3,
                  Transform = new VfxTransformSpec(new VfxVec3(0f, 0.95f, 0.5f)) },
                    VfxCatalogBuilders.Control("length", VfxControlTarget.PositionZ, 1f, 1f, BlinkMaxLength),
                    VfxCatalogBuilders.Control("length", VfxControlTarget.ParticleJitter, 1f, 1f, BlinkMaxLength)),
                VfxCatalogBuilders.WithControls(VfxCatalogBuilders.MeshLayer("blink.arrival-echo", VfxMeshKind.Ring, new VfxTimeline(0.05f, 0.3f, 0.02f, 0.24f),
                    new VfxColor(0.54f, 0.3f, 0.86f, 0.32f), VfxColor.Transparent, VfxBlendMode.Additive, null,
                    new VfxVec3(0f, 0.055f, 1f), null, new VfxVec3(0.9f, 0.025f, 0.9f), VfxQualityTier.Quality,
                    VfxGrowthEase.EaseOutExpo, 0.08f) with { Beat = VfxBeatKind.Residue, ThemeSlot = VfxThemeSlot.Primary, MinLevel = 4 },
                    VfxCatalogBuilders.Control("length", VfxControlTarget.PositionZ, 1f, 1f, BlinkMaxLength),
                    VfxCatalogBuilders.Control("power", VfxControlTarget.ScaleXz, 0.25f, 0.7f, 1.5f))
            }
        };
    }
}
