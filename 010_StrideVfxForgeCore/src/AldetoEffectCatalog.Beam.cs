/*
 * Builds the beam skill effect recipe. A single builder, `BeamSkill`, creates a `VfxEffectSpec`
 * and fills it in a set order: tunable parameters first, then mesh, particle and light layers,
 * then a timed camera-shake event. Most layers bind to the same "length" and "power" parameters
 * through controls, so the whole beam stretches and scales as one. The `jagged` flag swaps a few
 * values inside the one recipe (palette, shader role, particle shapes and counts, one timeline
 * value) rather than building a second recipe.
 */
namespace StrideVfxForge.Core;

/// <summary>
/// Built in effect recipes.
/// Each recipe composes reusable meshes, particles, lights, and shader graphs.
/// </summary>
public static partial class AldetoEffectCatalog
{
    /// <summary>
    /// Returns a fresh spec on every call, with `id` copied into `Id` unchanged; `jagged` picks the
    /// arc variant at each point where the two variants differ, and every other value is shared by
    /// both variants.
    /// </summary>
    private static VfxEffectSpec BeamSkill(string id, bool jagged)
    {
        // The core and afterglow shader roles, the streak count and the mask shapes also branch on
        // `jagged`, so the palette and purpose here are not the only places the two variants
        // differ.
        var spec = new VfxEffectSpec
        {
            Id = id,
            Category = "skill.beam",
            DurationSeconds = 0.58f,
            QualityTier = VfxQualityTier.Balanced,
            Budget = VfxBudgetSpec.CombatFeedback,
            PaletteId = jagged ? "skill-arcbeam" : "skill-beam",
            PrimaryColor = new VfxColor(0.7f, 0.85f, 1f, 0.95f),
            SecondaryColor = new VfxColor(0.25f, 0.4f, 0.9f, 0.4f),
            Intent = new VfxEffectIntentSpec
            {
                Purpose = jagged
                    ? "Jagged arc beam along the cast direction"
                    : "Directional energy beam",
                Importance = VfxImportanceTier.Skill,
                PrimaryShape = "directional energy beam",
                PeakSeconds = 0.05f,
            },
        };

        // The parameters are added before any layer, and the controls and forwarded shader values
        // below refer to them by name ("length", "power", "coreColor", "intensity", "hotMix"), so
        // renaming one here means renaming every matching string further down.
        spec.Parameters.Add(ThemeParam(VfxTheme.Fire));
        // The "length" parameter takes BlinkMaxLength, 0.5 and BeamMaxLength as its numbers. Every
        // "length" control below repeats the same 0.5 to BeamMaxLength range, so change those
        // controls together with this line to keep them in step.
        spec.Parameters.Add(VfxCatalogBuilders.FloatParam("length", BlinkMaxLength, 0.5f, BeamMaxLength));
        spec.Parameters.Add(VfxCatalogBuilders.PowerParam());
        // This default core color matches the color of the path light further down.
        spec.Parameters.Add(VfxCatalogBuilders.ColorParam("coreColor", new VfxColor(0.45f, 0.72f, 1f, 1f)));
        spec.Parameters.Add(VfxCatalogBuilders.FloatParam("intensity", 0.78f, 0.2f, 1.4f));
        // "coreColor", "intensity" and "hotMix" are read only by the beam shaders through
        // WithForwarded on the core and afterglow layers. No control uses them.
        spec.Parameters.Add(VfxCatalogBuilders.FloatParam("hotMix", 0.18f, 0f, 1f));
        // The levels come from the shared GeometryLockedLevels helper. Layers and events with a
        // MinLevel of 3 or 4 further down are gated against these levels.
        spec.Levels = GeometryLockedLevels();

        // The core beam mesh sits at height 1.1 and z 0.5, rotated 90 degrees about X. Its
        // "length" controls drive both ScaleY and PositionZ, so the mesh grows and its centre
        // moves forward together. "power" widens it on X and Z with factor 0.4, held between 0.5
        // and 1.8. With jagged set, the only timeline change is the third value, 0.005 instead of
        // 0.012.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(
            VfxCatalogBuilders.MeshLayer(
                "beam.core", VfxMeshKind.Beam,
                new VfxTimeline(0f, 0.46f, jagged ? 0.005f : 0.012f, 0.12f),
                new VfxColor(0.78f, 0.9f, 1f, 0.9f), VfxColor.Transparent,
                VfxBlendMode.Additive,
                shader: VfxCatalogBuilders.WithForwarded(
                    VfxCatalogBuilders.Shader("ForgeBeamCoreShader", "beam", "Assets/Shaders/ForgeBeamCoreShader.sdsl", ("role", jagged ? "aldeto-arc-core" : "aldeto-core")),
                    "coreColor", "intensity", "hotMix"),
                position: new VfxVec3(0f, 1.1f, 0.5f),
                rotation: new VfxVec3(90f, 0, 0),
                scale: new VfxVec3(0.26f, 1f, 0.26f)) with
            {
                Beat = VfxBeatKind.Contact,
                Priority = VfxLayerPriority.Core,
                ThemeSlot = VfxThemeSlot.Primary,
            },
            VfxCatalogBuilders.Control("length", VfxControlTarget.ScaleY, 1f, 0.5f, BeamMaxLength),
            VfxCatalogBuilders.Control("length", VfxControlTarget.PositionZ, 1f, 0.5f, BeamMaxLength),
            VfxCatalogBuilders.Control("power", VfxControlTarget.ScaleXz, 0.4f, 0.5f, 1.8f)));

        // A wider glow shell (scale 0.46 against the core's 0.26) with the same position, rotation
        // and length controls as the core, so the two stay aligned. It has no shader and no power
        // control, so "power" widens only the core inside it.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(
            VfxCatalogBuilders.MeshLayer(
                "beam.glow", VfxMeshKind.Beam,
                new VfxTimeline(0f, 0.48f, 0.025f, 0.23f),
                new VfxColor(0.2f, 0.48f, 1f, 0.27f), VfxColor.Transparent,
                VfxBlendMode.Additive,
                shader: null,
                position: new VfxVec3(0f, 1.1f, 0.5f),
                rotation: new VfxVec3(90f, 0, 0),
                scale: new VfxVec3(0.46f, 1f, 0.46f)) with
            {
                ThemeSlot = VfxThemeSlot.Primary,
            },
            VfxCatalogBuilders.Control("length", VfxControlTarget.ScaleY, 1f, 0.5f, BeamMaxLength),
            VfxCatalogBuilders.Control("length", VfxControlTarget.PositionZ, 1f, 0.5f, BeamMaxLength)));

        // The muzzle burst has no "length" control and uses LocalStick anchoring at height 1.1, so
        // it stays at the emitter origin however long the beam gets. Its color fades from near
        // white to transparent over each particle's life.
        spec.Layers.Add(VfxCatalogBuilders.ParticleLayer(
            "beam.muzzle",
            new ParticleEmitterSpec
            {
                Id = "beam.muzzle",
                MaskShape = VfxParticleMaskShape.GlowOrb,
                Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.GlowOrb),
                BlendMode = VfxBlendMode.Additive,
                Count = 6,
                LifetimeMinSeconds = 0.15f,
                LifetimeMaxSeconds = 0.3f,
                SizeMin = 0.12f,
                SizeMax = 0.24f,
                SpawnOffset = new VfxVec3(0f, 1.1f, 0f),
                PositionJitter = new VfxVec3(0.08f, 0.08f, 0.08f),
                VelocitySpread = new VfxVec3(0.4f, 0.4f, 0.4f),
                AnchorSpace = VfxAnchorSpace.LocalStick,
                ColorStops = new List<VfxColorStop>
                {
                    new(0f, new VfxColor(0.9f, 0.95f, 1f, 0.9f)),
                    new(1f, VfxColor.Transparent),
                },
            },
            VfxLayerPriority.Core) with
        { Beat = VfxBeatKind.Contact, ThemeSlot = VfxThemeSlot.Primary });

        // Impact stars are placed at z 1 by the layer transform, and the "length" control moves
        // only PositionZ. This keeps them at the beam tip, the same z used by the smoke, scorch,
        // impact light and end flare.
        spec.Layers.Add(
            VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer(
                "beam.impact",
                new ParticleEmitterSpec
                {
                    Id = "beam.impact",
                    MaskShape = VfxParticleMaskShape.Star,
                    Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.Star),
                    BlendMode = VfxBlendMode.Additive,
                    Count = 6,
                    LifetimeMinSeconds = 0.2f,
                    LifetimeMaxSeconds = 0.35f,
                    SizeMin = 0.15f,
                    SizeMax = 0.3f,
                    PositionJitter = new VfxVec3(0.1f, 0.1f, 0.1f),
                    VelocitySpread = new VfxVec3(0.6f, 0.6f, 0.6f),
                },
                VfxLayerPriority.Core) with
            { Beat = VfxBeatKind.Contact, ThemeSlot = VfxThemeSlot.Primary, Transform = new VfxTransformSpec(new VfxVec3(0f, 1.1f, 1f), VfxVec3.Zero, VfxVec3.One) },
            VfxCatalogBuilders.Control("length", VfxControlTarget.PositionZ, 1f, 0.5f, BeamMaxLength)));

        // Smoke at the tip is blended with premultiplied alpha and AlphaAdditive 0, and starts
        // 0.05 s after the layer. The first color stop has alpha 0, opacity rises to 0.34 by 30
        // percent of life and then fades out, while the size curve grows from 0.5 to 1.35. Upward
        // velocity of 0.85 with drag, curl and turbulence lifts the smoke off the impact point.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer(
            "beam.burn.smoke",
            new ParticleEmitterSpec
            {
                Id = "beam.burn.smoke",
                MaskShape = VfxParticleMaskShape.SmokeCurl,
                Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.SmokeCurl),
                BlendMode = VfxBlendMode.AlphaPremultiplied,
                AlphaAdditive = 0f,
                DelaySeconds = 0.05f,
                Count = 7,
                LifetimeMinSeconds = 0.3f,
                LifetimeMaxSeconds = 0.52f,
                SizeMin = 0.14f,
                SizeMax = 0.34f,
                PositionJitter = new VfxVec3(0.12f, 0.1f, 0.12f),
                VelocityBase = new VfxVec3(0f, 0.85f, 0f),
                VelocitySpread = new VfxVec3(0.35f, 0.3f, 0.35f),
                Drag = 1.2f,
                CurlStrength = 0.5f,
                TurbulenceStrength = 0.3f,
                ColorStops = new List<VfxColorStop>
                {
                    new(0f, new VfxColor(0.3f, 0.26f, 0.26f, 0f)),
                    new(0.3f, new VfxColor(0.24f, 0.21f, 0.21f, 0.34f)),
                    new(1f, VfxColor.Transparent),
                },
                SizeCurve =
                {
                    new(0f, 0.5f),
                    new(1f, 1.35f),
                },
            },
            VfxLayerPriority.Accent) with
        {
            Transform = new VfxTransformSpec(new VfxVec3(0f, 1.05f, 1f), VfxVec3.Zero, VfxVec3.One),
        }, VfxCatalogBuilders.Control("length", VfxControlTarget.PositionZ, 1f, 0.5f, BeamMaxLength)));

        // The scorch decal is a plane lying at y 0.02 under the tip, ground-conformed and
        // straight-alpha blended. It is drawn by the ground-sigil SDF shader with the "stormArcs"
        // shape and "scorch" palette values. "length" moves it along Z with the tip, and "power"
        // scales its footprint with factor 0.35, held between 0.7 and 1.6.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.MeshLayer(
            "beam.burn.scorch",
            VfxMeshKind.Plane,
            new VfxTimeline(0.04f, 0.5f, 0.05f, 0.3f),
            new VfxColor(0.32f, 0.22f, 0.16f, 0.55f),
            new VfxColor(0.7f, 0.62f, 0.55f, 0.15f),
            VfxBlendMode.AlphaStraight,
            shader: VfxCatalogBuilders.WithParams(
                VfxCatalogBuilders.Shader("ForgeGroundSigilSdfShader", "ground-sigil", "Assets/Shaders/ForgeGroundSigilSdfShader.sdsl", ("shape", "stormArcs"), ("palette", "scorch")),
                ("radius", 0.7f), ("edgeWidth", 0.2f), ("crackAmount", 0.8f), ("noiseAmount", 0.45f)),
            position: new VfxVec3(0f, 0.02f, 1f),
            scale: new VfxVec3(0.5f, 0.03f, 0.5f),
            groundConform: true),
            VfxCatalogBuilders.Control("length", VfxControlTarget.PositionZ, 1f, 0.5f, BeamMaxLength),
            VfxCatalogBuilders.Control("power", VfxControlTarget.ScaleXz, 0.35f, 0.7f, 1.6f)));

        // Streaks are emitted along a Z-axis line with radius 0.5 and fly forward at 9 units per
        // second, stretched along their velocity by a factor of 2. "length" shifts the emitter
        // forward and also drives ParticleJitter. The jagged variant uses SpikeBolt masks and 14
        // particles instead of Streak masks and 10.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(
            VfxCatalogBuilders.ParticleLayer(
                "beam.streaks",
                new ParticleEmitterSpec
                {
                    Id = "beam.streaks",
                    MaskShape = jagged ? VfxParticleMaskShape.SpikeBolt : VfxParticleMaskShape.Streak,
                    Shader = ParticleShaderPresets.ForMask(jagged ? VfxParticleMaskShape.SpikeBolt : VfxParticleMaskShape.Streak),
                    BlendMode = VfxBlendMode.Additive,
                    AlphaAdditive = 0.9f,
                    Count = jagged ? 14 : 10,
                    LifetimeMinSeconds = 0.15f,
                    LifetimeMaxSeconds = 0.3f,
                    SizeMin = 0.06f,
                    SizeMax = 0.14f,
                    EmitShape = VfxParticleEmitShape.Line,
                    EmitAxis = new VfxVec3(0f, 0f, 1f),
                    EmitRadius = 0.5f,
                    PositionJitter = new VfxVec3(0.01f, 0.01f, 0.01f),
                    RadialBias = 0.05f,
                    VelocityBase = new VfxVec3(0f, 0f, 9f),
                    VelocitySpread = new VfxVec3(0.2f, 0.2f, 1.5f),
                    ShapeKind = VfxParticleShapeKind.VelocityAligned,
                    VelocityStretchFactor = 2f,
                    ColorStops = new List<VfxColorStop>
                    {
                        new(0f, new VfxColor(0.85f, 0.92f, 1f, 0.85f)),
                        new(1f, VfxColor.Transparent),
                    },
                },
                VfxLayerPriority.Important) with
            {
                ThemeSlot = VfxThemeSlot.Primary,
                Transform = new VfxTransformSpec(new VfxVec3(0f, 1.1f, 0.5f), VfxVec3.Zero, VfxVec3.One),
            },
            VfxCatalogBuilders.Control("length", VfxControlTarget.PositionZ, 1f, 0.5f, BeamMaxLength),
            VfxCatalogBuilders.Control("length", VfxControlTarget.ParticleJitter, 1f, 0.5f, BeamMaxLength)));

        // Beam adds: a path light that stretches with the beam, an endpoint
        // glow, plus an afterglow that fades behind the beam.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(
            VfxCatalogBuilders.LightLayer(
                "beam.path-light",
                new VfxTimeline(0f, 0.36f, 0.01f, 0.18f),
                new VfxColor(0.45f, 0.72f, 1f, 1f), 1.05f, 1f, new VfxVec3(0f, 1.1f, 0f)) with
            {
                Beat = VfxBeatKind.Contact,
                ThemeSlot = VfxThemeSlot.Primary,
                Transform = new VfxTransformSpec(new VfxVec3(0f, 1.1f, 0f), new VfxVec3(-4f, 180f, 0f), VfxVec3.One),
                Light = new LightLayerSpec
                {
                    Kind = VfxLightKind.Spot,
                    Color = new VfxColor(0.45f, 0.72f, 1f, 1f),
                    PeakIntensity = 1.05f,
                    Radius = 1f,
                    SpotInnerAngleDegrees = 7f,
                    SpotOuterAngleDegrees = 15f,
                },
            },
            VfxCatalogBuilders.Control("length", VfxControlTarget.LightRadius, 1f, 0.5f, BeamMaxLength),
            VfxCatalogBuilders.Control("power", VfxControlTarget.LightIntensity, 0.4f, 0.5f, 1.6f)));

        // The impact light sits at z 1, height 1.2, and follows the tip through the same PositionZ
        // "length" control. Its Light spec repeats the color, intensity 1.6 and radius 2.4 passed
        // to LightLayer, so change both places together.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(
            VfxCatalogBuilders.LightLayer(
                "beam.impact-light",
                new VfxTimeline(0f, 0.34f, 0.01f, 0.18f),
                new VfxColor(0.55f, 0.78f, 1f, 1f), 1.6f, 2.4f, new VfxVec3(0f, 1.2f, 1f)) with
            {
                Beat = VfxBeatKind.Contact,
                ThemeSlot = VfxThemeSlot.Primary,
                Light = new LightLayerSpec
                {
                    Color = new VfxColor(0.55f, 0.78f, 1f, 1f),
                    PeakIntensity = 1.6f,
                    Radius = 2.4f,
                },
            },
            VfxCatalogBuilders.Control("length", VfxControlTarget.PositionZ, 1f, 0.5f, BeamMaxLength),
            VfxCatalogBuilders.Control("power", VfxControlTarget.LightIntensity, 0.5f, 0.5f, 1.6f)));

        // The afterglow reuses the core beam shader with the "aldeto-afterglow" role and forwards
        // the same three parameters. It is thinner (scale 0.12) and its timeline starts at 0.16.
        // It has the same length controls as the core so it lines up with it, and it appears only
        // from level 3.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.MeshLayer(
            "beam.afterglow",
            VfxMeshKind.Beam,
            new VfxTimeline(0.16f, 0.28f, 0.03f, 0.18f),
            new VfxColor(0.38f, 0.64f, 1f, 0.12f),
            VfxColor.Transparent,
            VfxBlendMode.Additive,
            shader: VfxCatalogBuilders.WithForwarded(
                VfxCatalogBuilders.Shader("ForgeBeamCoreShader", "beam", "Assets/Shaders/ForgeBeamCoreShader.sdsl", ("role", "aldeto-afterglow")),
                "coreColor", "intensity", "hotMix"),
            position: new VfxVec3(0f, 1.1f, 0.5f),
            rotation: new VfxVec3(90f, 0, 0),
            scale: new VfxVec3(0.12f, 1f, 0.12f),
            groundConform: false) with
        {
            ThemeSlot = VfxThemeSlot.Primary,
            MinLevel = 3,
        },
            VfxCatalogBuilders.Control("length", VfxControlTarget.ScaleY, 1f, 0.5f, BeamMaxLength),
            VfxCatalogBuilders.Control("length", VfxControlTarget.PositionZ, 1f, 0.5f, BeamMaxLength)));

        // Side arcs appear at high level to add visual variety and grandeur.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer(
            "beam.sidearcs",
            new ParticleEmitterSpec
            {
                Id = "beam.sidearcs",
                MaskShape = jagged ? VfxParticleMaskShape.ForkSpark : VfxParticleMaskShape.Ring,
                Shader = ParticleShaderPresets.ForMask(jagged ? VfxParticleMaskShape.ForkSpark : VfxParticleMaskShape.Ring),
                BlendMode = VfxBlendMode.Additive,
                Count = 8,
                LifetimeMinSeconds = 0.15f,
                LifetimeMaxSeconds = 0.25f,
                SizeMin = 0.1f,
                SizeMax = 0.2f,
                EmitShape = VfxParticleEmitShape.Line,
                EmitAxis = new VfxVec3(0f, 0f, 1f),
                EmitRadius = 0.5f,
                PositionJitter = new VfxVec3(0.01f, 0.01f, 0.01f),
                RadialBias = 0.05f,
                VelocitySpread = new VfxVec3(1.2f, 0.8f, 0.3f),
            },
            VfxLayerPriority.Accent) with
        {
            ThemeSlot = VfxThemeSlot.Secondary, MinLevel = 3,
            Transform = new VfxTransformSpec(new VfxVec3(0f, 1.1f, 0.5f), VfxVec3.Zero, VfxVec3.One),
        },
            VfxCatalogBuilders.Control("length", VfxControlTarget.PositionZ, 1f, 0.5f, BeamMaxLength),
            VfxCatalogBuilders.Control("length", VfxControlTarget.ParticleJitter, 1f, 0.5f, BeamMaxLength)));

        // The end flare uses AlphaAdditive 1 and four large stars (size 0.22 to 0.38) at the tip,
        // and it appears only from level 4. Like the other tip layers, only PositionZ follows
        // "length".
        spec.Layers.Add(VfxCatalogBuilders.WithControls(
            VfxCatalogBuilders.ParticleLayer(
                "beam.endflare",
                new ParticleEmitterSpec
                {
                    Id = "beam.endflare",
                    MaskShape = VfxParticleMaskShape.Star,
                    Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.Star),
                    BlendMode = VfxBlendMode.Additive,
                    AlphaAdditive = 1f,
                    Count = 4,
                    LifetimeMinSeconds = 0.12f,
                    LifetimeMaxSeconds = 0.22f,
                    SizeMin = 0.22f,
                    SizeMax = 0.38f,
                    PositionJitter = new VfxVec3(0.06f, 0.06f, 0.06f),
                    VelocitySpread = new VfxVec3(0.3f, 0.3f, 0.3f),
                },
                VfxLayerPriority.Important) with
            {
                Beat = VfxBeatKind.Contact,
                ThemeSlot = VfxThemeSlot.Primary,
                MinLevel = 4,
                Transform = new VfxTransformSpec(new VfxVec3(0f, 1.1f, 1f), VfxVec3.Zero, VfxVec3.One),
            },
            VfxCatalogBuilders.Control("length", VfxControlTarget.PositionZ, 1f, 0.5f, BeamMaxLength)));

        // From level 4 the beam triggers a subtle camera shake on the cast.
        spec.Events.Add(new VfxTimedEventSpec
        {
            Id = "beam.shake",
            NormalizedTime = 0.05f,
            Action = VfxEventAction.CameraShake,
            Magnitude = 0.25f,
            MinLevel = 4,
        });

        // Nothing is cached between calls: each call builds a new spec with its own layer,
        // parameter and event lists.
        return spec;
    }
}
