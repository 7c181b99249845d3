/*
 * Eight more factories each build a new VfxEffectSpec and return it, in the same pattern as the
 * rest of the catalog: identity and colors, named parameters, layers in order, then timed events.
 * Several layers get their emitters from SparkEmitter, ShardEmitter, MoteEmitter, SmokeEmitter and
 * the four Supernova emitter builders in the Ward part of this partial class. Events either shake
 * the camera or spawn child.impact.spark, child.blast.core or child.shatter.shards by Id string;
 * those Ids are assigned in the Families part.
 */
namespace StrideVfxForge.Core;

public static partial class BuiltInEffectCatalog
{
    /// <summary>
    /// Weapon enchant: a material under the target name blade, two ribbon slashes tilted in
    /// opposite directions, sparks, dark motes and a plain light. It sets no QualityTier or Budget
    /// and declares attackPhase, pulse and rimColor. The two ribbons forward pulse and rimColor.
    /// </summary>
    private static VfxEffectSpec ArcbladeEnchantSlash()
    {
        var effect = new VfxEffectSpec
        {
            Id = "hero.arcblade.enchant-slash",
            Category = "hero.weapon",
            DurationSeconds = 2.8f,
            PaletteId = "arcblade-hot-steel",
            PrimaryColor = new VfxColor(1f, 0.94f, 0.82f, 0.92f),
            SecondaryColor = new VfxColor(1f, 0.52f, 0.14f, 0.65f),
            IntensityScale = 1.25f
        };

        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("attackPhase", 0f, 0f, 1f));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("pulse", 1.2f, 0f, 2f));
        effect.Parameters.Add(VfxCatalogBuilders.ColorParam("rimColor", new VfxColor(1f, 0.90f, 0.74f, 1f)));

        // Enchant material with the tuples quality hero and palette solar-core. The position and
        // the sixth argument are both null, and the timeline's second value 2.8 equals
        // DurationSeconds.
        effect.Layers.Add(VfxCatalogBuilders.MaterialLayer(
            "arcblade.enchant.material",
            "blade",
            VfxCatalogBuilders.Shader(
                "ForgeEnchantPulseShader",
                "enchant",
                "Assets/Shaders/ForgeEnchantPulseShader.sdsl",
                ("quality", "hero"),
                ("palette", "solar-core")),
            new VfxTimeline(0f, 2.8f, 0.06f, 0.35f),
            null,
            null,
            new VfxVec3(0.82f, 0.82f, 0.82f)));

        // Primary slash ribbon with color channels up to 1.55, a rotation of -8 about z, and a
        // scale 2.75 long and 0.03 thin. The positional arguments at the end are the quality tier,
        // Linear growth, 0, the Scale fade style and groundConform false. Its timeline starts at
        // 0.22, before the afterimage's 0.34.
        effect.Layers.Add(VfxCatalogBuilders.MeshLayer(
            "arcblade.slash.primary",
        VfxMeshKind.Ribbon,
            new VfxTimeline(0.22f, 0.42f, 0.025f, 0.22f),
            new VfxColor(1.55f, 1.4f, 1.1f, 0.92f),
            new VfxColor(0.24f, 0.14f, 0.08f, 0.0f),
            VfxBlendMode.Additive,
            VfxCatalogBuilders.WithForwarded(VfxCatalogBuilders.Shader(
                    "ForgeEnchantPulseShader",
                    "trail",
                    "Assets/Shaders/ForgeEnchantPulseShader.sdsl",
                    ("mode", "primary-slash")),
                "pulse",
                "rimColor"),
            new VfxVec3(0.35f, 0.05f, 0),
            new VfxVec3(0, 0, -8),
            new VfxVec3(2.75f, 0.03f, 0.82f),
            VfxQualityTier.Performance,
            VfxGrowthEase.Linear,
            0f,
            VfxMeshFadeStyle.Scale,
            false));

        // Afterimage ribbon tilted +7 about z, against the primary's -8. It sits behind at x -0.15
        // and z -0.08, is shorter at 2.15, and its second color is VfxColor.Transparent.
        effect.Layers.Add(VfxCatalogBuilders.MeshLayer(
            "arcblade.slash.afterimage",
        VfxMeshKind.Ribbon,
            new VfxTimeline(0.34f, 0.58f, 0.02f, 0.42f),
            new VfxColor(0.72f, 0.56f, 0.42f, 0.48f),
            VfxColor.Transparent,
            VfxBlendMode.Additive,
            VfxCatalogBuilders.WithForwarded(VfxCatalogBuilders.Shader(
                    "ForgeEnchantPulseShader",
                    "trail",
                    "Assets/Shaders/ForgeEnchantPulseShader.sdsl",
                    ("mode", "afterimage")),
                "pulse",
                "rimColor"),
            new VfxVec3(-0.15f, -0.03f, -0.08f),
            new VfxVec3(0, 0, 7),
            new VfxVec3(2.15f, 0.025f, 0.62f),
            VfxQualityTier.Performance,
            VfxGrowthEase.Linear,
            0f,
            VfxMeshFadeStyle.Scale,
            false));

        // 24 sparks from SparkEmitter with an explicit tail color, so the helper's derived tail is
        // not built. VelocityBase x 2.4 sends them along x, the axis the slash is offset on.
        effect.Layers.Add(VfxCatalogBuilders.ParticleLayer(
            "arcblade.edge.sparks",
            SparkEmitter(
                "arcblade.edge.sparks",
                new VfxColor(1.25f, 1.1f, 0.86f, 0.94f),
                24,
                new VfxVec3(0.75f, 0.15f, 0),
                new VfxVec3(0.65f, 0.20f, 0.16f),
                new VfxVec3(2.4f, 0.25f, 0),
                new VfxColor(0.45f, 0.11f, 0.02f, 0f)),
            VfxLayerPriority.Important,
            VfxQualityTier.Performance));

        // 16 GlowOrb motes from MoteEmitter with a dark color at alpha 0.50 and swirl 0.65. The
        // helper fades them to the same RGB at alpha 0.
        effect.Layers.Add(VfxCatalogBuilders.ParticleLayer(
            "arcblade.echo.motes",
            MoteEmitter(
                "arcblade.echo.motes",
                VfxParticleMaskShape.GlowOrb,
                new VfxColor(0.16f, 0.11f, 0.09f, 0.50f),
                16,
                new VfxVec3(-0.15f, 0.05f, 0),
                new VfxVec3(0.95f, 0.18f, 0.22f),
                0.65f),
            VfxLayerPriority.Important,
            VfxQualityTier.Performance));

        // Plain light with no with, so nothing here replaces its Light: peak 3.2 and radius 8 at
        // (0.25, 0.65, 0.4).
        effect.Layers.Add(VfxCatalogBuilders.LightLayer(
            "arcblade.light.pulse",
            new VfxTimeline(0.12f, 0.72f, 0.04f, 0.42f),
            new VfxColor(1f, 0.84f, 0.62f, 1f),
            3.2f,
            8f,
            new VfxVec3(0.25f, 0.65f, 0.4f)));

        return effect;
    }

    /// <summary>
    /// Three dissolve subjects side by side at x -1.45, 0 and 1.45, each a sphere material with
    /// palette burn, freeze or arc, and each paired with a particle layer and a light at the same
    /// x. The subjects' timelines start at 0, 0.18 and 0.36, and a shared mist spans all three. No
    /// events.
    /// </summary>
    private static VfxEffectSpec ElementalDissolveTriad()
    {
        var effect = new VfxEffectSpec
        {
            Id = "hero.elemental.dissolve-triad",
            Category = "hero.status",
            DurationSeconds = 3.4f,
            QualityTier = VfxQualityTier.Quality,
            PaletteId = "elemental-triad",
            PrimaryColor = new VfxColor(1f, 0.42f, 0.12f, 0.9f),
            SecondaryColor = new VfxColor(0.46f, 0.85f, 1f, 0.72f),
            IntensityScale = 1.1f
        };

        // threshold 0.05 and edgeWidth 0.22 are forwarded to all three materials, so one value of
        // each reaches every subject.
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("threshold", 0.05f, 0f, 1f));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("edgeWidth", 0.22f, 0.01f, 0.6f));
        effect.Parameters.Add(VfxCatalogBuilders.ColorParam("burnEdge", new VfxColor(1f, 0.38f, 0.12f, 1f)));
        effect.Parameters.Add(VfxCatalogBuilders.ColorParam("freezeEdge", new VfxColor(0.58f, 0.9f, 1f, 1f)));

        // Burn subject, using MaterialLayer's longer form: after the scale come mesh kind Sphere,
        // AlphaPremultiplied blend and 0.85, identical for all three subjects. Only the palette,
        // timeline, position and scale differ between them.
        effect.Layers.Add(VfxCatalogBuilders.MaterialLayer(
            "triad.burn.material",
            "burn-subject",
            VfxCatalogBuilders.WithForwarded(VfxCatalogBuilders.Shader(
                    "ForgeDissolveFamilyShader",
                    "dissolve",
                    "Assets/Shaders/ForgeDissolveFamilyShader.sdsl",
                    ("palette", "burn")),
                "threshold",
                "edgeWidth"),
            new VfxTimeline(0f, 2.2f, 0.12f, 0.35f),
            new VfxVec3(-1.45f, 0.05f, 0),
            null,
            new VfxVec3(0.62f, 0.62f, 0.62f),
            VfxMeshKind.Sphere,
            VfxBlendMode.AlphaPremultiplied,
            0.85f));

        // Freeze subject in the centre at y 0.12. It is larger, at scale 0.72, than the side
        // subjects' 0.62 and starts at 0.18.
        effect.Layers.Add(VfxCatalogBuilders.MaterialLayer(
            "triad.freeze.material",
            "freeze-subject",
            VfxCatalogBuilders.WithForwarded(VfxCatalogBuilders.Shader(
                    "ForgeDissolveFamilyShader",
                    "dissolve",
                    "Assets/Shaders/ForgeDissolveFamilyShader.sdsl",
                    ("palette", "freeze")),
                "threshold",
                "edgeWidth"),
            new VfxTimeline(0.18f, 2.25f, 0.12f, 0.40f),
            new VfxVec3(0, 0.12f, 0),
            null,
            new VfxVec3(0.72f, 0.72f, 0.72f),
            VfxMeshKind.Sphere,
            VfxBlendMode.AlphaPremultiplied,
            0.85f));

        // Arc subject, mirroring the burn subject at x 1.45 with the same 0.62 scale. It starts
        // last, at 0.36.
        effect.Layers.Add(VfxCatalogBuilders.MaterialLayer(
            "triad.arc.material",
            "arc-subject",
            VfxCatalogBuilders.WithForwarded(VfxCatalogBuilders.Shader(
                    "ForgeDissolveFamilyShader",
                    "dissolve",
                    "Assets/Shaders/ForgeDissolveFamilyShader.sdsl",
                    ("palette", "arc")),
                "threshold",
                "edgeWidth"),
            new VfxTimeline(0.36f, 2.1f, 0.1f, 0.5f),
            new VfxVec3(1.45f, 0.05f, 0),
            null,
            new VfxVec3(0.62f, 0.62f, 0.62f),
            VfxMeshKind.Sphere,
            VfxBlendMode.AlphaPremultiplied,
            0.85f));

        // SparkEmitter is called without a tail, so the helper derives one from the color. (1,
        // 0.38, 0.10) becomes red 0.85, green 0.38 times 0.3 = 0.114 and blue 0.10 times 0.15 =
        // 0.015, at alpha 0.
        effect.Layers.Add(VfxCatalogBuilders.ParticleLayer(
            "triad.burn.embers",
            SparkEmitter(
                "triad.burn.embers",
                new VfxColor(1f, 0.38f, 0.10f, 0.86f),
                22,
                new VfxVec3(-1.45f, 0.1f, 0),
                new VfxVec3(0.32f, 0.52f, 0.32f),
                new VfxVec3(0.15f, 1.1f, 0.05f)),
            VfxLayerPriority.Important,
            VfxQualityTier.Performance));

        // 18 shards from ShardEmitter at the centre subject's x 0, fading from the freeze color to
        // transparent.
        effect.Layers.Add(VfxCatalogBuilders.ParticleLayer(
            "triad.freeze.shards",
            ShardEmitter(
                "triad.freeze.shards",
                new VfxColor(0.58f, 0.9f, 1f, 0.82f),
                18,
                new VfxVec3(0, 0.15f, 0),
                new VfxVec3(0.36f, 0.42f, 0.36f)),
            VfxLayerPriority.Important,
            VfxQualityTier.Performance));

        // 20 GlowOrb motes from MoteEmitter at x 1.45 with swirl 1, fading to (0.55, 0.42, 1) at
        // alpha 0.
        effect.Layers.Add(VfxCatalogBuilders.ParticleLayer(
            "triad.arc.motes",
            MoteEmitter(
                "triad.arc.motes",
                VfxParticleMaskShape.GlowOrb,
                new VfxColor(0.55f, 0.42f, 1f, 0.74f),
                20,
                new VfxVec3(1.45f, 0.1f, 0),
                new VfxVec3(0.38f, 0.44f, 0.38f),
                1f),
            VfxLayerPriority.Important,
            VfxQualityTier.Performance));

        // Shared mist centred at x 0 with x jitter 1.7, wider than the side subjects' 1.45
        // offsets. It starts at alpha 0.20 and fades to transparent.
        effect.Layers.Add(VfxCatalogBuilders.ParticleLayer(
            "triad.shared.mist",
            SmokeEmitter("triad.shared.mist", new VfxColor(0.42f, 0.62f, 0.72f, 0.20f), 20, new VfxVec3(0, 0.05f, -0.12f), new VfxVec3(1.7f, 0.22f, 0.42f)),
            VfxLayerPriority.Accent,
            VfxQualityTier.Balanced));

        // Three plain lights at the subjects' x positions, each with radius 7. Their timelines
        // start at 0, 0.15 and 0.3, close to the materials' 0, 0.18 and 0.36.
        effect.Layers.Add(VfxCatalogBuilders.LightLayer("triad.burn.light", new VfxTimeline(0f, 1.3f, 0.08f, 0.55f), new VfxColor(1f, 0.34f, 0.12f, 1f), 2.6f, 7f, new VfxVec3(-1.45f, 0.65f, 0.45f)));
        effect.Layers.Add(VfxCatalogBuilders.LightLayer("triad.freeze.light", new VfxTimeline(0.15f, 1.4f, 0.10f, 0.5f), new VfxColor(0.46f, 0.86f, 1f, 1f), 2.2f, 7f, new VfxVec3(0, 0.72f, 0.42f)));
        effect.Layers.Add(VfxCatalogBuilders.LightLayer("triad.arc.light", new VfxTimeline(0.3f, 1.2f, 0.08f, 0.48f), new VfxColor(0.45f, 0.35f, 1f, 1f), 2.4f, 7f, new VfxVec3(1.45f, 0.65f, 0.45f)));
        return effect;
    }

    /// <summary>
    /// Boss shockwave: a core material, ground and mid rings, bloom and implosion spheres, four
    /// prebuilt emitters, a fullscreen distortion and a keyed light, with one spawn-and-shake pair
    /// at 0.13. Levels escalate, and only the distortion layer carries a control.
    /// </summary>
    private static VfxEffectSpec SupernovaShockwave()
    {
        var effect = new VfxEffectSpec
        {
            Id = "hero.supernova.shockwave",
            Category = "hero.boss",
            DurationSeconds = 3.2f,
            QualityTier = VfxQualityTier.Cinematic,
            Budget = VfxBudgetSpec.Cinematic,
            PaletteId = "solar-shockwave",
            PrimaryColor = new VfxColor(1f, 0.78f, 0.24f, 0.95f),
            SecondaryColor = new VfxColor(1f, 0.12f, 0.06f, 0.68f),
            IntensityScale = 1.55f
        };

        // Narrow ranges here: strength is 0.022 within 0 to 0.08, and chromaticAmount is 0.004
        // within 0 to 0.02.
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("radius", 0.34f, 0.05f, 1.2f));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("strength", 0.022f, 0f, 0.08f));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("blurAmount", 1.8f, 0f, 4f));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("chromaticAmount", 0.004f, 0f, 0.02f));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("vignetteAmount", 0.12f, 0f, 0.35f));
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("heatShimmer", 0.35f, 0f, 1f));
        effect.Parameters.Add(VfxCatalogBuilders.ShockwaveParam(1f, 0f, 2.5f));
        effect.Parameters.Add(VfxCatalogBuilders.ColorParam("coreColor", new VfxColor(1f, 0.78f, 0.24f, 1f)));
        // Levels is replaced with EscalatingLevels(), as in InfernoDetonation and ChildBlastCore.
        effect.Levels = VfxCatalogBuilders.EscalatingLevels();

        // Core material under the target name core, using the enchant shader with palette
        // solar-core, the palette ArcbladeEnchantSlash's material also uses.
        effect.Layers.Add(VfxCatalogBuilders.MaterialLayer(
            "supernova.core.material",
            "core",
            VfxCatalogBuilders.Shader("ForgeEnchantPulseShader", "enchant", "Assets/Shaders/ForgeEnchantPulseShader.sdsl", ("palette", "solar-core")),
            new VfxTimeline(0f, 3.0f, 0.05f, 0.8f),
            null,
            null,
            new VfxVec3(0.9f, 0.9f, 0.9f)));

        // Ground ring of 24 SmokeCurl particles on ShockwaveVector motion from EmitRadius 0.7.
        // They grow through the SizeCurve to 1.3 and fade to transparent.
        effect.Layers.Add(VfxCatalogBuilders.ParticleLayer("supernova.ground.ring", new ParticleEmitterSpec
        {
            Id = "supernova.ground.ring",
            MaskShape = VfxParticleMaskShape.SmokeCurl,
            Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.SmokeCurl),
            MotionPattern = ParticleMotionPattern.ShockwaveVector,
            BlendMode = VfxBlendMode.AlphaPremultiplied,
            Count = 24,
            LifetimeMinSeconds = 0.6f,
            LifetimeMaxSeconds = 1.1f,
            SizeMin = 0.5f,
            SizeMax = 1.0f,
            SpawnOffset = new VfxVec3(0f, 0.14f, 0f),
            EmitRadius = 0.7f,
            Drag = 1.1f,
            ColorStops =
            {
                new VfxColorStop(0f, new VfxColor(1f, 0.72f, 0.40f, 0.40f)),
                new VfxColorStop(0.6f, new VfxColor(0.5f, 0.3f, 0.2f, 0.15f)),
                new VfxColorStop(1f, VfxColor.Transparent)
            },
            SizeCurve =
            {
                new VfxFloatKey(0f, 0.6f),
                new VfxFloatKey(0.4f, 1.0f),
                new VfxFloatKey(1f, 1.3f)
            }
        }, VfxLayerPriority.Important, VfxQualityTier.Performance));

        // Disc with no shader and no position argument, so MeshLayer's defaults fill both. Its
        // timeline starts at 0.20.
        effect.Layers.Add(VfxCatalogBuilders.MeshLayer(
            "supernova.inner.disc",
        VfxMeshKind.Plane,
            new VfxTimeline(0.20f, 1.45f, 0.04f, 0.46f),
            new VfxColor(1f, 0.5f, 0.12f, 0.74f),
            new VfxColor(1f, 0.22f, 0.05f, 0.1f),
            VfxBlendMode.Additive,
            scale: new VfxVec3(1.25f, 0.04f, 1.25f),
            quality: VfxQualityTier.Performance,
            fadeStyle: VfxMeshFadeStyle.Scale,
            groundConform: false));

        // Mid shockfront: 16 EmberStreak particles on ShockwaveVector motion from EmitRadius 0.9,
        // wider than the ground ring's 0.7. They are velocity-aligned with stretch 2.6 under
        // gravity -4.
        effect.Layers.Add(VfxCatalogBuilders.ParticleLayer("supernova.mid.shockfront", new ParticleEmitterSpec
        {
            Id = "supernova.mid.shockfront",
            MaskShape = VfxParticleMaskShape.EmberStreak,
            Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.EmberStreak),
            MotionPattern = ParticleMotionPattern.ShockwaveVector,
            BlendMode = VfxBlendMode.Additive,
            Count = 16,
            LifetimeMinSeconds = 0.4f,
            LifetimeMaxSeconds = 0.75f,
            SizeMin = 0.08f,
            SizeMax = 0.18f,
            SpawnOffset = new VfxVec3(0f, 0.12f, 0f),
            EmitRadius = 0.9f,
            GravityY = -4f,
            ShapeKind = VfxParticleShapeKind.VelocityAligned,
            VelocityStretchFactor = 2.6f,
            ColorStops =
            {
                new VfxColorStop(0f, new VfxColor(0.95f, 0.82f, 1f, 0.82f)),
                new VfxColorStop(1f, new VfxColor(0.25f, 0.18f, 1f, 0f))
            },
            Drag = 0.8f
        }, VfxLayerPriority.Important, VfxQualityTier.Performance));

        // Bloom sphere starting at 0.38 at y 0.36, with an orange first color and a violet second
        // color at alpha 0.12.
        effect.Layers.Add(VfxCatalogBuilders.MeshLayer(
            "supernova.mid.bloom",
 VfxMeshKind.Sphere,
            new VfxTimeline(0.38f, 1.2f, 0.035f, 0.46f),
            new VfxColor(1f, 0.62f, 0.22f, 0.62f),
            new VfxColor(0.45f, 0.18f, 1f, 0.12f),
            VfxBlendMode.Additive,
            position: new VfxVec3(0f, 0.36f, 0f),
            scale: new VfxVec3(1.25f, 1.25f, 1.25f),
            quality: VfxQualityTier.Performance,
            fadeStyle: VfxMeshFadeStyle.Scale,
            groundConform: false));

        // Implosion sphere starting last, at 0.92. It is larger (1.75) and higher (y 0.55) than
        // the bloom.
        effect.Layers.Add(VfxCatalogBuilders.MeshLayer(
            "supernova.phase.implosion",
        VfxMeshKind.Sphere,
            new VfxTimeline(0.92f, 1.45f, 0.08f, 0.58f),
            new VfxColor(0.65f, 0.4f, 1f, 0.72f),
            new VfxColor(1f, 0.24f, 0.08f, 0.08f),
            VfxBlendMode.Additive,
            position: new VfxVec3(0f, 0.55f, 0f),
            scale: new VfxVec3(1.75f, 1.75f, 1.75f),
            quality: VfxQualityTier.Performance,
            fadeStyle: VfxMeshFadeStyle.Scale,
            groundConform: false));

        // The emitters for this layer and the three below come from the Supernova builders in the
        // Ward part. Each layer id differs from its emitter's Id: supernova.shader.plasmaCore here
        // against supernova.plasmaCore.
        effect.Layers.Add(VfxCatalogBuilders.ParticleLayer(
            "supernova.shader.plasmaCore",
            SupernovaPlasmaCoreEmitter(),
            VfxLayerPriority.Important,
            VfxQualityTier.Performance));

        effect.Layers.Add(VfxCatalogBuilders.ParticleLayer(
            "supernova.shader.radialStreaks",
            SupernovaRadialSparkEmitter(),
            VfxLayerPriority.Important,
            VfxQualityTier.Performance));

        // Smoke curl layer with Accent priority and the Balanced tier.
        effect.Layers.Add(VfxCatalogBuilders.ParticleLayer(
            "supernova.shader.smokeCurl",
            SupernovaSmokeCurlEmitter(),
            VfxLayerPriority.Accent,
            VfxQualityTier.Balanced));

        // Shockwave vectors, tagged Quality, the highest tier among the four builder layers.
        effect.Layers.Add(VfxCatalogBuilders.ParticleLayer(
            "supernova.shader.shockwaveVectors",
            SupernovaShockwaveVectorEmitter(),
            VfxLayerPriority.Accent,
            VfxQualityTier.Quality));

        // Fullscreen distortion with recipe hero-supernova and Additive blend, where the inferno
        // and blast impulses use Screen. shockwaveStrength scales it in XZ.
        effect.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.FullscreenLayer(
            "supernova.distortion.composite",
            VfxCatalogBuilders.Shader("ForgeExplosiveImpulseShader", "distortion", "Assets/Shaders/ForgeExplosiveImpulseShader.sdsl", ("recipe", "hero-supernova")),
            requiresDepth: true,
            new VfxTimeline(0.04f, 2.0f, 0.03f, 0.62f),
            VfxQualityTier.Quality,
            VfxMeshKind.Sphere,
            VfxBlendMode.Additive,
            0.05f), VfxCatalogBuilders.Control("shockwaveStrength", VfxControlTarget.ScaleXz, 0.7f, 0.35f, 2.4f)));

        // The curve dips to 0.08 at key 0.26, peaks at 1.75 at 0.33 and falls to 0. The color,
        // peak 7.2 and radius 22 repeat LightLayer's arguments.
        effect.Layers.Add(VfxCatalogBuilders.LightLayer("supernova.light.flash", new VfxTimeline(0f, 1.35f, 0.04f, 0.62f), new VfxColor(1f, 0.65f, 0.24f, 1f), 7.2f, 22f, new VfxVec3(0f, 0.72f, 0.35f)) with
        {
            Light = new LightLayerSpec
            {
                Color = new VfxColor(1f, 0.65f, 0.24f, 1f),
                PeakIntensity = 7.2f,
                Radius = 22f,
                IntensityCurve =
                {
                    new VfxFloatKey(0f, 0.22f),
                    new VfxFloatKey(0.26f, 0.08f),
                    new VfxFloatKey(0.33f, 1.75f),
                    new VfxFloatKey(0.52f, 0.62f),
                    new VfxFloatKey(1f, 0f)
                },
                FlickerAmount = 0.10f,
                EndColor = new VfxColor(1f, 0.25f, 0.08f, 1f)
            }
        });

        // Spawns child.impact.spark, the Id ChildImpactSpark assigns, at an offset with y 0.55.
        effect.Events.Add(new VfxTimedEventSpec
        {
            Id = "supernova.impact.spark",
            NormalizedTime = 0.13f,
            Action = VfxEventAction.SpawnEffect,
            TargetEffectId = "child.impact.spark",
            Offset = new VfxVec3(0f, 0.55f, 0f)
        });
        // Shake at the same 0.13 with magnitude 2.8, the largest shake magnitude among these
        // factories' events.
        effect.Events.Add(new VfxTimedEventSpec { Id = "supernova.impact.shake", NormalizedTime = 0.13f, Action = VfxEventAction.CameraShake, Magnitude = 2.8f });
        return effect;
    }

    /// <summary>
    /// Detonation lead-in: aerial haze, gathering motes, a ground warning, a compression core, an
    /// impulse blur and a light. The blast layers come from child.blast.core, spawned at 0.07 with
    /// magnitude 1.0 and again at 0.155 with 0.45.
    /// </summary>
    private static VfxEffectSpec InfernoDetonation()
    {
        var effect = new VfxEffectSpec
        {
            Id = "hero.inferno.detonation",
            Category = "hero.explosion",
            DurationSeconds = 4.2f,
            QualityTier = VfxQualityTier.Cinematic,
            Budget = VfxBudgetSpec.Cinematic,
            PaletteId = "inferno-ember",
            PrimaryColor = new VfxColor(1f, 0.52f, 0.1f, 0.95f),
            SecondaryColor = new VfxColor(0.35f, 0.05f, 0.02f, 0.6f),
            IntensityScale = 1.6f
        };
        // The same five parameter builders with the same arguments as ChildBlastCore, so parent
        // and child declare the same parameter set.
        effect.Parameters.Add(VfxCatalogBuilders.PowerParam(1f, 0.1f, 3f));
        effect.Parameters.Add(VfxCatalogBuilders.RadiusParam(1f, 0.3f, 3f));
        effect.Parameters.Add(VfxCatalogBuilders.SmokeParam(1f, 0f, 2.5f));
        effect.Parameters.Add(VfxCatalogBuilders.HeatParam(1f, 0.2f, 2.5f));
        effect.Parameters.Add(VfxCatalogBuilders.ShockwaveParam(1f, 0f, 2.5f));
        effect.Levels = VfxCatalogBuilders.EscalatingLevels();

        // AerialHazeLayer builds this layer from an id and 6. It is added first and takes no
        // controls.
        effect.Layers.Add(VfxCatalogBuilders.AerialHazeLayer("inferno.aerial-haze", 6));

        // 18 DitherMote motes with zero base velocity, swirl 2.4 and lives of 0.30 to 0.60. Four
        // explicit stops fade to alpha 0, and power, radius and heat controls apply.
        effect.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("inferno.gather.motes", ParticleEmitterPresets.Mote("inferno.gather.motes", 18) with
        {
            Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.DitherMote),
            MaskShape = VfxParticleMaskShape.DitherMote,
            LifetimeMinSeconds = 0.30f,
            LifetimeMaxSeconds = 0.60f,
            SpawnOffset = new VfxVec3(0, 0.55f, 0),
            PositionJitter = new VfxVec3(0.85f, 0.45f, 0.85f),
            VelocityBase = VfxVec3.Zero,
            VelocitySpread = new VfxVec3(0.15f, 0.15f, 0.15f),
            SwirlStrength = 2.4f,
            ColorStops =
            [
                new VfxColorStop(0.0f, new VfxColor(1f, 0.8f, 0.34f, 0.85f)),
                new VfxColorStop(0.4f, new VfxColor(1f, 0.44f, 0.1f, 0.78f)),
                new VfxColorStop(0.74f, new VfxColor(0.46f, 0.09f, 0.02f, 0.52f)),
                new VfxColorStop(1.0f, new VfxColor(0.1f, 0.02f, 0.01f, 0f))
            ]
        }, VfxLayerPriority.Important, VfxQualityTier.Performance), VfxCatalogBuilders.Control("power", VfxControlTarget.ParticleCount | VfxControlTarget.ParticleSize | VfxControlTarget.ParticleEmissionGain, 0.65f, 0.30f, 2.2f), VfxCatalogBuilders.Control("radius", VfxControlTarget.ParticleJitter, 0.75f, 0.35f, 2.4f), VfxCatalogBuilders.Control("heat", VfxControlTarget.ParticleEmissionGain, 0.55f, 0.40f, 2.1f)));

        // Ground warning in Multiply blend. It passes no position argument, so the named scale
        // follows the shader directly. It uses a burn-palette crackDisc with four fixed values,
        // and radius and power scale it in XZ.
        effect.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.MeshLayer(
            "inferno.warning.pressure",
        VfxMeshKind.Plane,
            new VfxTimeline(0f, 0.62f, 0.08f, 0.28f),
            new VfxColor(0.24f, 0.07f, 0.025f, 0.34f),
            new VfxColor(0.045f, 0.012f, 0.006f, 0.08f),
            VfxBlendMode.Multiply,
            VfxCatalogBuilders.WithParams(VfxCatalogBuilders.Shader(
                    "ForgeGroundSigilSdfShader",
                    "ground-sigil",
                    "Assets/Shaders/ForgeGroundSigilSdfShader.sdsl",
                    ("shape", "crackDisc"),
                    ("palette", "burn")),
                ("radius", 0.84f),
                ("edgeWidth", 0.10f),
                ("crackAmount", 0.80f),
                ("noiseAmount", 0.34f)),
            scale: new VfxVec3(1.9f, 0.05f, 1.9f),
            quality: VfxQualityTier.Performance,
            fadeStyle: VfxMeshFadeStyle.Alpha,
            groundConform: true), VfxCatalogBuilders.Control("radius", VfxControlTarget.ScaleXz, 1f, 0.35f, 2.8f), VfxCatalogBuilders.Control("power", VfxControlTarget.ScaleXz, 0.25f, 0.7f, 1.6f)));
        // Compression sphere on a short timeline starting at 0.16, at y 0.58 with scale 0.58.
        // power scales it in XZ and Y; heat scales it in Y only.
        effect.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.MeshLayer(
            "inferno.compression.core",
        VfxMeshKind.Sphere,
            new VfxTimeline(0.16f, 0.36f, 0.04f, 0.18f),
            new VfxColor(1f, 0.7f, 0.26f, 0.5f),
            new VfxColor(0.55f, 0.08f, 0.01f, 0.04f),
            VfxBlendMode.Additive,
            position: new VfxVec3(0, 0.58f, 0),
            scale: new VfxVec3(0.58f, 0.58f, 0.58f),
            quality: VfxQualityTier.Performance,
            fadeStyle: VfxMeshFadeStyle.Scale,
            groundConform: false), VfxCatalogBuilders.Control("power", VfxControlTarget.ScaleXz | VfxControlTarget.ScaleY, 0.55f, 0.4f, 2f), VfxCatalogBuilders.Control("heat", VfxControlTarget.ScaleY, 0.25f, 0.8f, 1.5f)));

        // Impulse blur with recipe inferno-detonation and Screen blend. Its timeline's first value
        // 0.26 is after the compression core's 0.16.
        effect.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.FullscreenLayer(
            "inferno.impulse.blur",
            VfxCatalogBuilders.Shader("ForgeExplosiveImpulseShader", "distortion", "Assets/Shaders/ForgeExplosiveImpulseShader.sdsl", ("recipe", "inferno-detonation")),
            requiresDepth: true,
            new VfxTimeline(0.26f, 0.16f, 0.012f, 0.10f),
            VfxQualityTier.Quality,
            VfxMeshKind.Sphere,
            VfxBlendMode.Screen,
            0.035f), VfxCatalogBuilders.Control("shockwaveStrength", VfxControlTarget.ScaleXz | VfxControlTarget.ScaleY, 0.85f, 0.25f, 2.4f), VfxCatalogBuilders.Control("radius", VfxControlTarget.ScaleXz, 0.7f, 0.35f, 2.5f)));

        // The light dips to 0.08 at key 0.24, then peaks at 1.6 at 0.30, with flicker 0.18 and an
        // EndColor. power drives intensity and radius, radius drives only the light radius, and
        // heat drives only intensity.
        effect.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.LightLayer("inferno.light.arc", new VfxTimeline(0f, 4.0f, 0.02f, 0.9f), new VfxColor(1f, 0.55f, 0.16f, 1f), 6.5f, 18f, new VfxVec3(0, 0.9f, 0)) with
        {
            Light = new LightLayerSpec
            {
                Color = new VfxColor(1f, 0.55f, 0.16f, 1f),
                PeakIntensity = 6.5f,
                Radius = 18f,
                IntensityCurve =
                {
                    new VfxFloatKey(0f, 0.35f),
                    new VfxFloatKey(0.24f, 0.08f),
                    new VfxFloatKey(0.30f, 1.6f),
                    new VfxFloatKey(0.45f, 0.7f),
                    new VfxFloatKey(1f, 0f)
                },
                FlickerAmount = 0.18f,
                EndColor = new VfxColor(0.7f, 0.16f, 0.04f, 1f)
            }
        }, VfxCatalogBuilders.Control("power", VfxControlTarget.LightIntensity | VfxControlTarget.LightRadius, 0.7f, 0.25f, 2.4f), VfxCatalogBuilders.Control("radius", VfxControlTarget.LightRadius, 0.75f, 0.35f, 2.6f), VfxCatalogBuilders.Control("heat", VfxControlTarget.LightIntensity, 0.45f, 0.4f, 2f)));

        // Main blast: spawns child.blast.core, the Id ChildBlastCore assigns, with Magnitude 1.0.
        // The shake below shares time 0.07.
        effect.Events.Add(new VfxTimedEventSpec { Id = "inferno.blast", NormalizedTime = 0.07f, Action = VfxEventAction.SpawnEffect, TargetEffectId = "child.blast.core", Magnitude = 1.0f });
        effect.Events.Add(new VfxTimedEventSpec { Id = "inferno.shake", NormalizedTime = 0.07f, Action = VfxEventAction.CameraShake, Magnitude = 2.6f });
        // Aftershock at 0.155. It spawns the same child again at an offset of y 0.1 with Magnitude
        // 0.45, under half the first spawn's 1.0.
        effect.Events.Add(new VfxTimedEventSpec { Id = "inferno.aftershock", NormalizedTime = 0.155f, Action = VfxEventAction.SpawnEffect, TargetEffectId = "child.blast.core", Offset = new VfxVec3(0, 0.1f, 0), Magnitude = 0.45f });
        return effect;
    }

    /// <summary>
    /// Nine-second looping flame: flame body, core glow, smoke, embers, haze and light, each bound
    /// by controls to some of heat, power, radius and smoke. The only events are two small
    /// child.blast.core spawns at 0.33 and 0.71.
    /// </summary>
    private static VfxEffectSpec BrazierEternalFlame()
    {
        var e = new VfxEffectSpec
        {
            Id = "hero.brazier.eternal-flame",
            Category = "hero.fire",
            DurationSeconds = 9.0f,
            QualityTier = VfxQualityTier.Balanced,
            Budget = VfxBudgetSpec.AmbientLoop,
            PaletteId = "brazier-warm",
            PrimaryColor = new VfxColor(1f, 0.58f, 0.16f, 0.95f),
            SecondaryColor = new VfxColor(0.55f, 0.14f, 0.03f, 0.5f)
        };
        // Narrower ranges than in the blast effects: power 0.3 to 2 and heat 0.3 to 1.8.
        e.Parameters.Add(VfxCatalogBuilders.PowerParam(1f, 0.3f, 2f));
        e.Parameters.Add(VfxCatalogBuilders.RadiusParam(1f, 0.5f, 2f));
        e.Parameters.Add(VfxCatalogBuilders.SmokeParam(1f, 0f, 2f));
        e.Parameters.Add(VfxCatalogBuilders.HeatParam(1f, 0.3f, 1.8f));

        // Flame body of 32 FlameTongue particles in a FlameColumn pattern at 26 per second; 26
        // times the longest life 1.05 is 27.3, below Count 32. Gaussian spawn, drag with jitter,
        // wiggle, bend and turbulence are all set, and TemperatureRamp supplies the stops.
        e.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("brazier.flame.body", new ParticleEmitterSpec
        {
            Id = "brazier.flame.body",
            Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.FlameTongue),
            MaskShape = VfxParticleMaskShape.FlameTongue,
            MotionPattern = ParticleMotionPattern.FlameColumn,
            BlendMode = VfxBlendMode.AlphaPremultiplied,
            AlphaAdditive = 0.12f,
            Looping = true,
            SpawnRate = 26f,
            Count = 32,
            LifetimeMinSeconds = 0.45f,
            LifetimeMaxSeconds = 1.05f,
            SizeMin = 0.16f,
            SizeMax = 0.50f,
            SpawnOffset = new VfxVec3(0, 0.34f, 0),
            SpawnDistribution = VfxSpawnDistribution.Gaussian,
            PositionJitter = new VfxVec3(0.12f, 0.25f, 0.12f),
            VelocityBase = new VfxVec3(0, 1.45f, 0),
            VelocitySpread = new VfxVec3(0.10f, 0.7f, 0.10f),
            SpeedVariance = 0.55f,
            Drag = 0.9f,
            DragJitter = 0.6f,
            RandomInitialAngle = false,
            WiggleAmplitude = 0.04f,
            WiggleFrequency = 5f,
            BendStrength = 0.5f,
            BendFrequency = 0.9f,
            TurbulenceStrength = 0.22f,
            ColorStops = VfxColorMath.TemperatureRamp(1.0f, 0.95f, 5),
            SizeCurve = { new VfxFloatKey(0, 0.3f), new VfxFloatKey(0.35f, 1.05f), new VfxFloatKey(1, 0.2f) }
        }, VfxLayerPriority.Important, VfxQualityTier.Performance), VfxCatalogBuilders.Control("heat", VfxControlTarget.ParticleCount | VfxControlTarget.ParticleSize | VfxControlTarget.ParticleEmissionGain, 0.75f, 0.35f, 2f), VfxCatalogBuilders.Control("power", VfxControlTarget.ParticleCount | VfxControlTarget.ParticleVelocity, 0.45f, 0.5f, 1.8f), VfxCatalogBuilders.Control("radius", VfxControlTarget.ParticleJitter, 0.75f, 0.55f, 2f)));

        // Core glow of 8 GlowOrb particles, additive with AlphaAdditive 1. They spawn at 6 per
        // second from y 0.42, just above the flame's 0.34.
        e.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("brazier.core.glow", new ParticleEmitterSpec
        {
            Id = "brazier.core.glow",
            Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.GlowOrb),
            MaskShape = VfxParticleMaskShape.GlowOrb,
            Looping = true,
            SpawnRate = 6f,
            Count = 8,
            LifetimeMinSeconds = 0.8f,
            LifetimeMaxSeconds = 1.4f,
            SizeMin = 0.30f,
            SizeMax = 0.55f,
            BlendMode = VfxBlendMode.Additive,
            AlphaAdditive = 1f,
            SpawnOffset = new VfxVec3(0, 0.42f, 0),
            PositionJitter = new VfxVec3(0.1f, 0.08f, 0.1f),
            VelocityBase = new VfxVec3(0, 0.15f, 0),
            VelocitySpread = new VfxVec3(0.05f, 0.08f, 0.05f),
            ColorStops = VfxColorMath.HsvGradient(new VfxColor(1f, 0.62f, 0.22f, 0.55f), new VfxColor(1f, 0.35f, 0.06f, 0f), 3)
        }, VfxLayerPriority.Core, VfxQualityTier.Performance), VfxCatalogBuilders.Control("heat", VfxControlTarget.ParticleSize | VfxControlTarget.ParticleEmissionGain, 0.7f, 0.4f, 2f), VfxCatalogBuilders.Control("power", VfxControlTarget.ParticleEmissionGain, 0.45f, 0.5f, 1.8f)));

        // Smoke from the 12-particle Smoke preset, switched to FlameColumn. It spawns at y 0.85,
        // above the flame body's 0.34. smoke, heat and radius controls apply.
        e.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("brazier.smoke",
            ParticleEmitterPresets.Smoke("brazier.smoke", 12) with
            {
                MotionPattern = ParticleMotionPattern.FlameColumn,
                Looping = true,
                SpawnRate = 5f,
                LifetimeMinSeconds = 1.1f,
                LifetimeMaxSeconds = 2.4f,
                SpawnOffset = new VfxVec3(0, 0.85f, 0),
                PositionJitter = new VfxVec3(0.14f, 0.12f, 0.14f),
                VelocityBase = new VfxVec3(0, 0.85f, 0),
                VelocitySpread = new VfxVec3(0.12f, 0.35f, 0.12f),
                SpeedVariance = 0.4f,
                Drag = 0.6f,
                BendStrength = 0.7f,
                BendFrequency = 0.6f,
                ColorStops =
                [
                    new VfxColorStop(0f, new VfxColor(0.32f, 0.29f, 0.27f, 0.34f)),
                    new VfxColorStop(0.5f, new VfxColor(0.24f, 0.22f, 0.21f, 0.24f)),
                    new VfxColorStop(1f, VfxColor.Transparent)
                ]
            }, VfxLayerPriority.Accent, VfxQualityTier.Balanced),
            VfxCatalogBuilders.Control("smoke", VfxControlTarget.ParticleCount | VfxControlTarget.ParticleSize | VfxControlTarget.ParticleEmissionGain, 1f, 0.1f, 2.2f),
            VfxCatalogBuilders.Control("heat", VfxControlTarget.ParticleVelocity, 0.35f, 0.5f, 1.6f),
            VfxCatalogBuilders.Control("radius", VfxControlTarget.ParticleJitter, 0.55f, 0.55f, 2f)));

        // Embers with GravityY +0.35, the only positive gravity in this part, and upward speed
        // 1.6. heat drives count, velocity and emission gain.
        e.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("brazier.embers",
            ParticleEmitterPresets.Spark("brazier.embers", 10) with
            {
                Looping = true,
                SpawnRate = 7f,
                GravityY = 0.35f,
                SpawnOffset = new VfxVec3(0, 0.5f, 0),
                PositionJitter = new VfxVec3(0.18f, 0.08f, 0.18f),
                VelocityBase = new VfxVec3(0, 1.6f, 0),
                TurbulenceStrength = 0.6f,
                ColorStops = VfxColorMath.TemperatureRamp(1.05f, 0.95f, 5)
            }, VfxLayerPriority.Accent, VfxQualityTier.Performance),
            VfxCatalogBuilders.Control("heat", VfxControlTarget.ParticleCount | VfxControlTarget.ParticleVelocity | VfxControlTarget.ParticleEmissionGain, 0.65f, 0.35f, 2f),
            VfxCatalogBuilders.Control("radius", VfxControlTarget.ParticleJitter, 0.55f, 0.55f, 2f)));

        // HeatHaze is used as built, with no with, and tagged the Quality tier. heat and radius
        // controls apply.
        e.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("brazier.haze",
            VfxCatalogBuilders.HeatHaze("brazier.haze", new VfxVec3(0, 0.75f, 0), new VfxVec3(0.24f, 0.2f, 0.24f)),
            VfxLayerPriority.Accent, VfxQualityTier.Quality),
            VfxCatalogBuilders.Control("heat", VfxControlTarget.ParticleSize | VfxControlTarget.ParticleEmissionGain, 0.55f, 0.4f, 1.9f),
            VfxCatalogBuilders.Control("radius", VfxControlTarget.ParticleJitter, 0.65f, 0.55f, 2f)));

        // Light without an IntensityCurve, with flicker 0.14 and an EndColor. heat drives
        // intensity and radius, power drives intensity, and radius drives the light radius.
        e.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.LightLayer("brazier.light", new VfxTimeline(0f, 8.8f, 0.4f, 0.4f), new VfxColor(1f, 0.6f, 0.24f, 1f), 4.2f, 11f, new VfxVec3(0, 1.0f, 0)) with
        {
            Light = new LightLayerSpec { Color = new VfxColor(1f, 0.6f, 0.24f, 1f), PeakIntensity = 4.2f, Radius = 11f, FlickerAmount = 0.14f, EndColor = new VfxColor(1f, 0.44f, 0.12f, 1f) }
        }, VfxCatalogBuilders.Control("heat", VfxControlTarget.LightIntensity | VfxControlTarget.LightRadius, 0.55f, 0.45f, 2f), VfxCatalogBuilders.Control("power", VfxControlTarget.LightIntensity, 0.45f, 0.5f, 1.8f), VfxCatalogBuilders.Control("radius", VfxControlTarget.LightRadius, 0.75f, 0.55f, 2f)));

        // Two pops spawn child.blast.core at small offsets near y 0.45, with magnitudes 0.18 and
        // 0.16, far below InfernoDetonation's 1.0.
        e.Events.Add(new VfxTimedEventSpec { Id = "brazier.pop.a", NormalizedTime = 0.33f, Action = VfxEventAction.SpawnEffect, TargetEffectId = "child.blast.core", Offset = new VfxVec3(0.10f, 0.45f, 0), Magnitude = 0.18f });
        e.Events.Add(new VfxTimedEventSpec { Id = "brazier.pop.b", NormalizedTime = 0.71f, Action = VfxEventAction.SpawnEffect, TargetEffectId = "child.blast.core", Offset = new VfxVec3(-0.12f, 0.42f, 0.08f), Magnitude = 0.16f });
        return e;
    }

    /// <summary>
    /// Laser lance: charging orbs, then thread, core and halo beams laid along z by a 90-degree x
    /// rotation, a stretched ground caustic and a muzzle light. Two child.impact.spark spawns at
    /// 0.2 and 0.36 are placed at z 6.2.
    /// </summary>
    private static VfxEffectSpec PrismLance()
    {
        var e = new VfxEffectSpec
        {
            Id = "hero.prism.lance",
            Category = "hero.laser",
            DurationSeconds = 3.0f,
            QualityTier = VfxQualityTier.Quality,
            PaletteId = "prism-cyan",
            PrimaryColor = new VfxColor(0.55f, 0.85f, 1f, 0.95f),
            SecondaryColor = new VfxColor(0.16f, 0.30f, 1f, 0.60f),
            IntensityScale = 1.4f
        };
        // coreColor and intensity feed the three beams; the sigil names below feed the ground
        // caustic.
        e.Parameters.Add(VfxCatalogBuilders.ColorParam("coreColor", new VfxColor(0.55f, 0.85f, 1f, 1f)));
        e.Parameters.Add(VfxCatalogBuilders.FloatParam("intensity", 1.0f, 0.2f, 2.0f));
        e.Parameters.Add(VfxCatalogBuilders.IntParam("shapeKind", 2, 0, 5));
        e.Parameters.Add(VfxCatalogBuilders.FloatParam("radius", 0.82f, 0.05f, 1));
        e.Parameters.Add(VfxCatalogBuilders.FloatParam("innerRadius", 0.48f, 0, 0.95f));
        // edgeWidth 0.055 lies within 0.005 to 0.4, a finer range than the 0.01 to 0.60 the status
        // effects declare.
        e.Parameters.Add(VfxCatalogBuilders.FloatParam("edgeWidth", 0.055f, 0.005f, 0.4f));
        e.Parameters.Add(VfxCatalogBuilders.FloatParam("runeAmount", 8.0f, 0, 32));
        e.Parameters.Add(VfxCatalogBuilders.FloatParam("crackAmount", 0.15f, 0, 1));
        e.Parameters.Add(VfxCatalogBuilders.FloatParam("noiseAmount", 0.10f, 0, 1));
        e.Parameters.Add(VfxCatalogBuilders.FloatParam("pulse", 0.55f, 0, 1.5f));
        e.Parameters.Add(VfxCatalogBuilders.FloatParam("dissolve", 0.00f, 0, 1));
        e.Parameters.Add(VfxCatalogBuilders.ColorParam("fillColor", new VfxColor(0.12f, 0.55f, 1f, 1f)));
        e.Parameters.Add(VfxCatalogBuilders.ColorParam("edgeColor", new VfxColor(0.72f, 0.96f, 1f, 1f)));

        // 14 DitherMote charge orbs with zero base velocity, swirl 3.2 and short lives of 0.25 to
        // 0.55.
        e.Layers.Add(VfxCatalogBuilders.ParticleLayer("lance.charge.orbs", ParticleEmitterPresets.Mote("lance.charge.orbs", 14) with
        {
            Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.DitherMote),
            MaskShape = VfxParticleMaskShape.DitherMote,
            LifetimeMinSeconds = 0.25f,
            LifetimeMaxSeconds = 0.55f,
            PositionJitter = new VfxVec3(0.45f, 0.45f, 0.45f),
            VelocityBase = VfxVec3.Zero,
            VelocitySpread = new VfxVec3(0.1f, 0.1f, 0.1f),
            SwirlStrength = 3.2f,
            ColorStops = VfxColorMath.HsvGradient(new VfxColor(0.6f, 0.9f, 1f, 0.85f), new VfxColor(0.2f, 0.4f, 1f, 0f), 4)
        }, VfxLayerPriority.Important, VfxQualityTier.Performance));

        // Thread beam at (0, 1.1, 3.1), rotated 90 about x, 0.055 wide and 6.2 long. Its timeline
        // starts at 0.45, before the core's 0.55 and the halo's 0.6.
        e.Layers.Add(VfxCatalogBuilders.MeshLayer(
            "lance.beam.thread",
        VfxMeshKind.Beam,
            new VfxTimeline(0.45f, 0.7f, 0.02f, 0.3f),
            new VfxColor(0.78f, 0.96f, 1f, 0.64f),
            VfxColor.Transparent,
            VfxBlendMode.Additive,
            VfxCatalogBuilders.WithForwarded(VfxCatalogBuilders.Shader(
                    "ForgeBeamCoreShader",
                    "beam",
                    "Assets/Shaders/ForgeBeamCoreShader.sdsl",
                    ("role", "pre-thread")),
                "coreColor",
                "intensity"),
            new VfxVec3(0, 1.1f, 3.1f),
            new VfxVec3(90, 0, 0),
            new VfxVec3(0.055f, 6.2f, 0.055f),
            VfxQualityTier.Performance,
            VfxGrowthEase.Linear,
            0f,
            VfxMeshFadeStyle.Scale,
            false));

        // Core beam with the same position, rotation and 6.2 length as the thread, 0.22 wide, with
        // role lance.
        e.Layers.Add(VfxCatalogBuilders.MeshLayer(
            "lance.beam.core",
        VfxMeshKind.Beam,
            new VfxTimeline(0.55f, 1.9f, 0.1f, 0.45f),
            new VfxColor(0.62f, 0.88f, 1f, 0.95f),
            new VfxColor(0.2f, 0.4f, 1f, 0.1f),
            VfxBlendMode.Additive,
            VfxCatalogBuilders.WithForwarded(VfxCatalogBuilders.Shader(
                    "ForgeBeamCoreShader",
                    "beam",
                    "Assets/Shaders/ForgeBeamCoreShader.sdsl",
                    ("role", "lance")),
                "coreColor",
                "intensity"),
            new VfxVec3(0, 1.1f, 3.1f),
            new VfxVec3(90, 0, 0),
            new VfxVec3(0.22f, 6.2f, 0.22f),
            VfxQualityTier.Performance,
            VfxGrowthEase.Linear,
            0f,
            VfxMeshFadeStyle.Scale,
            false));

        // Halo beam, 0.46 wide and 6.0 long, tagged the Quality tier where the thread and core use
        // Performance.
        e.Layers.Add(VfxCatalogBuilders.MeshLayer(
            "lance.beam.halo",
        VfxMeshKind.Beam,
            new VfxTimeline(0.6f, 1.8f, 0.12f, 0.5f),
            new VfxColor(0.3f, 0.55f, 1f, 0.5f),
            VfxColor.Transparent,
            VfxBlendMode.Additive,
            VfxCatalogBuilders.WithForwarded(VfxCatalogBuilders.Shader(
                    "ForgeBeamCoreShader",
                    "beam",
                    "Assets/Shaders/ForgeBeamCoreShader.sdsl",
                    ("role", "halo")),
                "coreColor",
                "intensity"),
            new VfxVec3(0, 1.1f, 3.1f),
            new VfxVec3(90, 0, 0),
            new VfxVec3(0.46f, 6.0f, 0.46f),
            VfxQualityTier.Quality,
            VfxGrowthEase.Linear,
            0f,
            VfxMeshFadeStyle.Scale,
            false));

        // Ground caustic on the Disc mesh with an ellipse-shaped sigil and palette prism,
        // stretched to scale 1.2 by 4.6 at z 2.7. It forwards the eleven sigil names and fixes
        // radius, edgeWidth and noiseAmount.
        e.Layers.Add(VfxCatalogBuilders.MeshLayer(
            "lance.caustic.ground",
        VfxMeshKind.Disc,
            new VfxTimeline(0.58f, 0.86f, 0.06f, 0.42f),
            new VfxColor(0.35f, 0.88f, 1f, 0.42f),
            VfxColor.Transparent,
            VfxBlendMode.Additive,
            VfxCatalogBuilders.WithParams(VfxCatalogBuilders.WithForwarded(
                    VfxCatalogBuilders.Shader(
                        "ForgeGroundSigilSdfShader",
                        "ground-sigil",
                        "Assets/Shaders/ForgeGroundSigilSdfShader.sdsl",
                        ("shape", "ellipse"),
                        ("palette", "prism")),
                    "shapeKind", "radius", "innerRadius", "edgeWidth", "runeAmount", "crackAmount", "noiseAmount",
                    "pulse", "dissolve", "fillColor", "edgeColor"),
                ("radius", 0.80f),
                ("edgeWidth", 0.14f),
                ("noiseAmount", 0.18f)),
            new VfxVec3(0, 0.055f, 2.7f),
            scale: new VfxVec3(1.2f, 0.05f, 4.6f),
            quality: VfxQualityTier.Quality,
            fadeStyle: VfxMeshFadeStyle.Alpha,
            groundConform: true));

        // Muzzle light at z 0.30. The curve rises to 1.0 at 0.18, holds near 0.9 until 0.8, then
        // drops to 0.
        e.Layers.Add(VfxCatalogBuilders.LightLayer("lance.light.muzzle", new VfxTimeline(0.1f, 2.4f, 0.35f, 0.5f), new VfxColor(0.55f, 0.85f, 1f, 1f), 4.5f, 12f, new VfxVec3(0, 1.1f, 0.30f)) with
        {
            Light = new LightLayerSpec { Color = new VfxColor(0.55f, 0.85f, 1f, 1f), PeakIntensity = 4.5f, Radius = 12f, IntensityCurve = { new VfxFloatKey(0f, 0.2f), new VfxFloatKey(0.18f, 1.0f), new VfxFloatKey(0.8f, 0.9f), new VfxFloatKey(1f, 0f) }, FlickerAmount = 0.1f }
        });

        // Impact spawn at offset (0, 1.1, 6.2): height 1.1 equals the beams' height, and z 6.2
        // equals their length scale and twice their 3.1 z position. The late spawn at 0.36 repeats
        // it at the same point.
        e.Events.Add(new VfxTimedEventSpec { Id = "lance.impact", NormalizedTime = 0.2f, Action = VfxEventAction.SpawnEffect, TargetEffectId = "child.impact.spark", Offset = new VfxVec3(0f, 1.1f, 6.2f) });
        e.Events.Add(new VfxTimedEventSpec { Id = "lance.impact.late", NormalizedTime = 0.36f, Action = VfxEventAction.SpawnEffect, TargetEffectId = "child.impact.spark", Offset = new VfxVec3(0f, 1.1f, 6.2f) });

        return e;
    }

    /// <summary>
    /// Chain lightning: three beam bolts starting at 0, 0.14 and 0.28, static motes, a strobing
    /// light, four child.impact.spark spawns stepping across x from -1.6 to 2.1, and one shake.
    /// </summary>
    private static VfxEffectSpec TempestChainLightning()
    {
        var e = new VfxEffectSpec
        {
            Id = "hero.tempest.chain-lightning",
            Category = "hero.storm",
            DurationSeconds = 2.6f,
            QualityTier = VfxQualityTier.Quality,
            PaletteId = "tempest-violet",
            PrimaryColor = new VfxColor(0.70f, 0.62f, 1f, 0.95f),
            SecondaryColor = new VfxColor(0.30f, 0.20f, 0.90f, 0.6f),
            IntensityScale = 1.5f
        };
        // coreColor is the only parameter, and each bolt forwards just this name.
        e.Parameters.Add(VfxCatalogBuilders.ColorParam("coreColor", new VfxColor(0.78f, 0.72f, 1f, 1f)));

        // Bolt a, a one-line positional MeshLayer with role bolt, at (-0.9, 1.6, 0), rotated 62
        // about z, 0.07 wide and 2.4 long.
        e.Layers.Add(VfxCatalogBuilders.MeshLayer("tempest.bolt.a", VfxMeshKind.Beam, new VfxTimeline(0f, 0.62f, 0.012f, 0.28f), new VfxColor(0.80f, 0.75f, 1f, 0.95f), VfxColor.Transparent, VfxBlendMode.Additive, VfxCatalogBuilders.WithForwarded(VfxCatalogBuilders.Shader("ForgeBeamCoreShader", "beam", "Assets/Shaders/ForgeBeamCoreShader.sdsl", ("role", "bolt")), "coreColor"), new VfxVec3(-0.9f, 1.6f, 0), new VfxVec3(0, 0, 62), new VfxVec3(0.07f, 2.4f, 0.07f), VfxQualityTier.Performance, VfxGrowthEase.Linear, 0f, VfxMeshFadeStyle.Scale, false));
        // Bolt b starts at 0.14, rotated 18 about x and -55 about z, and is slightly thinner and
        // shorter.
        e.Layers.Add(VfxCatalogBuilders.MeshLayer("tempest.bolt.b", VfxMeshKind.Beam, new VfxTimeline(0.14f, 0.68f, 0.012f, 0.32f), new VfxColor(0.72f, 0.66f, 1f, 0.9f), VfxColor.Transparent, VfxBlendMode.Additive, VfxCatalogBuilders.WithForwarded(VfxCatalogBuilders.Shader("ForgeBeamCoreShader", "beam", "Assets/Shaders/ForgeBeamCoreShader.sdsl", ("role", "bolt")), "coreColor"), new VfxVec3(0.5f, 1.4f, 0.3f), new VfxVec3(18, 0, -55), new VfxVec3(0.06f, 2.1f, 0.06f), VfxQualityTier.Performance, VfxGrowthEase.Linear, 0f, VfxMeshFadeStyle.Scale, false));
        // Bolt c starts at 0.28 and is the only bolt tagged the Quality tier.
        e.Layers.Add(VfxCatalogBuilders.MeshLayer("tempest.bolt.c", VfxMeshKind.Beam, new VfxTimeline(0.28f, 0.74f, 0.012f, 0.34f), new VfxColor(0.85f, 0.80f, 1f, 0.9f), VfxColor.Transparent, VfxBlendMode.Additive, VfxCatalogBuilders.WithForwarded(VfxCatalogBuilders.Shader("ForgeBeamCoreShader", "beam", "Assets/Shaders/ForgeBeamCoreShader.sdsl", ("role", "bolt")), "coreColor"), new VfxVec3(1.4f, 1.7f, -0.2f), new VfxVec3(-15, 0, 48), new VfxVec3(0.07f, 2.3f, 0.07f), VfxQualityTier.Quality, VfxGrowthEase.Linear, 0f, VfxMeshFadeStyle.Scale, false));

        // Static motes on the SparkCross mask with wiggle amplitude 0.16 and frequency 18, spread
        // 1.6 in x around y 1.5.
        e.Layers.Add(VfxCatalogBuilders.ParticleLayer("tempest.static.motes", ParticleEmitterPresets.Mote("tempest.static.motes", 16) with
        {
            Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.SparkCross),
            MaskShape = VfxParticleMaskShape.SparkCross,
            LifetimeMinSeconds = 0.15f,
            LifetimeMaxSeconds = 0.45f,
            SpawnOffset = new VfxVec3(0, 1.5f, 0),
            PositionJitter = new VfxVec3(1.6f, 0.9f, 0.9f),
            WiggleAmplitude = 0.16f,
            WiggleFrequency = 18f,
            ColorStops = VfxColorMath.HsvGradient(new VfxColor(0.8f, 0.75f, 1f, 0.9f), new VfxColor(0.3f, 0.2f, 1f, 0f), 3)
        }, VfxLayerPriority.Important, VfxQualityTier.Performance));

        // Strobe curve with three peaks (1.45 at key 0.06, 1.2 at 0.21 and 1.35 at 0.42) separated
        // by dips, with flicker 0.25.
        e.Layers.Add(VfxCatalogBuilders.LightLayer("tempest.light.strobe", new VfxTimeline(0f, 1.35f, 0.015f, 0.42f), new VfxColor(0.72f, 0.66f, 1f, 1f), 6f, 16f, new VfxVec3(0, 1.8f, 0)) with
        {
            Light = new LightLayerSpec { Color = new VfxColor(0.72f, 0.66f, 1f, 1f), PeakIntensity = 6f, Radius = 16f, IntensityCurve = { new VfxFloatKey(0f, 0.12f), new VfxFloatKey(0.06f, 1.45f), new VfxFloatKey(0.15f, 0.25f), new VfxFloatKey(0.21f, 1.2f), new VfxFloatKey(0.31f, 0.2f), new VfxFloatKey(0.42f, 1.35f), new VfxFloatKey(0.58f, 0.32f), new VfxFloatKey(1f, 0f) }, FlickerAmount = 0.25f }
        });

        // Node spawns at 0.03, 0.08 and 0.13 step the child.impact.spark offset from x -1.6 to 0.9
        // to 2.0. The final snap at 0.16 lands at (2.1, 1.05, -0.25), next to node c.
        e.Events.Add(new VfxTimedEventSpec { Id = "tempest.node.a", NormalizedTime = 0.03f, Action = VfxEventAction.SpawnEffect, TargetEffectId = "child.impact.spark", Offset = new VfxVec3(-1.6f, 0.9f, 0) });
        e.Events.Add(new VfxTimedEventSpec { Id = "tempest.node.b", NormalizedTime = 0.08f, Action = VfxEventAction.SpawnEffect, TargetEffectId = "child.impact.spark", Offset = new VfxVec3(0.9f, 0.7f, 0.4f) });
        e.Events.Add(new VfxTimedEventSpec { Id = "tempest.node.c", NormalizedTime = 0.13f, Action = VfxEventAction.SpawnEffect, TargetEffectId = "child.impact.spark", Offset = new VfxVec3(2.0f, 1.0f, -0.3f) });
        e.Events.Add(new VfxTimedEventSpec { Id = "tempest.final.snap", NormalizedTime = 0.16f, Action = VfxEventAction.SpawnEffect, TargetEffectId = "child.impact.spark", Offset = new VfxVec3(2.1f, 1.05f, -0.25f) });
        // One shake at 0.03, together with the first node, with magnitude 1.2.
        e.Events.Add(new VfxTimedEventSpec { Id = "tempest.shake", NormalizedTime = 0.03f, Action = VfxEventAction.CameraShake, Magnitude = 1.2f });
        return e;
    }

    /// <summary>
    /// Rift centred at y 1.5: a Multiply disc and an additive ring, both rotated 90 about x, a late
    /// collapse flash, orbiting plasma, inward mist and a light. At 0.18 it spawns
    /// child.shatter.shards at the rift's height and shakes the camera.
    /// </summary>
    private static VfxEffectSpec VoidRift()
    {
        var effect = new VfxEffectSpec
        {
            Id = "hero.void.rift",
            Category = "hero.void",
            DurationSeconds = 4.6f,
            QualityTier = VfxQualityTier.Cinematic,
            Budget = VfxBudgetSpec.Cinematic,
            PaletteId = "void-violet",
            PrimaryColor = new VfxColor(0.45f, 0.2f, 0.85f, 0.9f),
            SecondaryColor = new VfxColor(0.1f, 0.02f, 0.25f, 0.7f)
        };
        // riftScale, 1 within 0.4 to 1.8, is the only parameter.
        effect.Parameters.Add(VfxCatalogBuilders.FloatParam("riftScale", 1f, 0.4f, 1.8f));

        // Dark disc in Multiply blend with a crackDisc sigil, wide edgeWidth 0.22 and noiseAmount
        // 0.55. It is positioned at y 1.5 and rotated 90 about x. Its timeline values are 0.18 and
        // 3.9 first.
        effect.Layers.Add(VfxCatalogBuilders.MeshLayer(
            "void.dark.disc",
        VfxMeshKind.Disc,
            new VfxTimeline(0.18f, 3.9f, 0.35f, 0.9f),
            new VfxColor(0.22f, 0.10f, 0.35f, 0.85f),
            new VfxColor(0.05f, 0.02f, 0.10f, 0.4f),
            VfxBlendMode.Multiply,
            VfxCatalogBuilders.WithParams(VfxCatalogBuilders.Shader(
                    "ForgeGroundSigilSdfShader",
                    "ground-sigil",
                    "Assets/Shaders/ForgeGroundSigilSdfShader.sdsl",
                    ("shape", "crackDisc")),
                ("radius", 0.80f),
                ("edgeWidth", 0.22f),
                ("crackAmount", 0.60f),
                ("noiseAmount", 0.55f)),
            new VfxVec3(0, 1.5f, 0),
            new VfxVec3(90, 0, 0),
            new VfxVec3(1.9f, 0.05f, 1.9f),
            VfxQualityTier.Performance,
            VfxGrowthEase.Linear,
            0f,
            VfxMeshFadeStyle.Alpha,
            false));

        // Rim ring on the Ring mesh with a named rotation, at the disc's height and rotation. Its
        // scale of 2 is just over the disc's 1.9, and it runs on a short timeline starting at 0.
        effect.Layers.Add(VfxCatalogBuilders.MeshLayer(
            "void.rim.ring",
        VfxMeshKind.Ring,
            new VfxTimeline(0f, 1.15f, 0.08f, 0.55f),
            new VfxColor(0.62f, 0.30f, 1f, 0.85f),
            new VfxColor(0.2f, 0.05f, 0.5f, 0.1f),
            VfxBlendMode.Additive,
            position: new VfxVec3(0, 1.5f, 0),
            rotation: new VfxVec3(90, 0, 0),
            scale: new VfxVec3(2f, 0.05f, 2f),
            quality: VfxQualityTier.Performance,
            fadeStyle: VfxMeshFadeStyle.Scale,
            groundConform: false));

        // Collapse flash sphere with timeline first value 0.78, at the rift's height y 1.5.
        effect.Layers.Add(VfxCatalogBuilders.MeshLayer(
            "void.collapse.flash",
        VfxMeshKind.Sphere,
            new VfxTimeline(0.78f, 0.42f, 0.025f, 0.24f),
            new VfxColor(0.8f, 0.45f, 1f, 0.72f),
            new VfxColor(0.02f, 0f, 0.05f, 0.02f),
            VfxBlendMode.Additive,
            position: new VfxVec3(0, 1.5f, 0),
            scale: new VfxVec3(1.25f, 1.25f, 1.25f),
            quality: VfxQualityTier.Performance,
            fadeStyle: VfxMeshFadeStyle.Scale,
            groundConform: false));

        // 16 PlasmaLobe particles on OrbitalCore motion, looping at 9 per second with swirl 3.5; 9
        // times the longest life 1.6 is 14.4.
        effect.Layers.Add(VfxCatalogBuilders.ParticleLayer("void.orbit.plasma", new ParticleEmitterSpec
        {
            Id = "void.orbit.plasma",
            Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.PlasmaLobe),
            MaskShape = VfxParticleMaskShape.PlasmaLobe,
            MotionPattern = ParticleMotionPattern.OrbitalCore,
            Looping = true,
            SpawnRate = 9f,
            Count = 16,
            LifetimeMinSeconds = 0.8f,
            LifetimeMaxSeconds = 1.6f,
            SizeMin = 0.2f,
            SizeMax = 0.44f,
            BlendMode = VfxBlendMode.Additive,
            AlphaAdditive = 1f,
            SpawnOffset = new VfxVec3(0, 1.5f, 0),
            PositionJitter = new VfxVec3(0.9f, 0.25f, 0.9f),
            SwirlStrength = 3.5f,
            ColorStops = VfxColorMath.HsvGradient(new VfxColor(0.55f, 0.28f, 1f, 0.9f), new VfxColor(0.15f, 0.02f, 0.4f, 0f), 4)
        }, VfxLayerPriority.Important, VfxQualityTier.Performance));

        // Mist from the 14-particle Smoke preset, switched to SmokeCurl, looping at 6 per second
        // with swirl 2.2 and a first stop at alpha 0.3.
        effect.Layers.Add(VfxCatalogBuilders.ParticleLayer(
            "void.inward.mist",
            ParticleEmitterPresets.Smoke("void.inward.mist", 14) with
            {
                Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.SmokeCurl),
                MaskShape = VfxParticleMaskShape.SmokeCurl,
                Looping = true,
                SpawnRate = 6f,
                SpawnOffset = new VfxVec3(0, 1.2f, 0),
                PositionJitter = new VfxVec3(1.4f, 0.5f, 1.4f),
                VelocityBase = new VfxVec3(0, 0.25f, 0),
                SwirlStrength = 2.2f,
                ColorStops = [new VfxColorStop(0f, new VfxColor(0.3f, 0.16f, 0.5f, 0.3f)), new VfxColorStop(1f, VfxColor.Transparent)]
            }, VfxLayerPriority.Accent, VfxQualityTier.Balanced));

        // The curve dips to 0.12 at key 0.16 and peaks at 2.2 at 0.19, just after the collapse
        // events at 0.18, then falls. The EndColor has higher red and green than the start color.
        effect.Layers.Add(VfxCatalogBuilders.LightLayer(
            "void.light",
            new VfxTimeline(0.20f, 4.2f, 0.5f, 0.6f),
            new VfxColor(0.5f, 0.25f, 1f, 1f),
            2.4f,
            12f,
            new VfxVec3(0, 1.5f, 0.4f)) with
            {
                Light = new LightLayerSpec
                {
                    Color = new VfxColor(0.5f, 0.25f, 1f, 1f),
                    PeakIntensity = 2.4f,
                    Radius = 12f,
                    IntensityCurve =
                    {
                        new VfxFloatKey(0.00f, 0.28f),
                        new VfxFloatKey(0.16f, 0.12f),
                        new VfxFloatKey(0.19f, 2.2f),
                        new VfxFloatKey(0.34f, 0.65f),
                        new VfxFloatKey(1.00f, 0f)
                    },
                    FlickerAmount = 0.10f,
                    EndColor = new VfxColor(0.9f, 0.6f, 1f, 1f)
                }
            });

        // Collapse spawn of child.shatter.shards at an offset of y 1.5, the height of the disc,
        // ring and flash. The shake below shares time 0.18.
        effect.Events.Add(new VfxTimedEventSpec { Id = "void.collapse", NormalizedTime = 0.18f, Action = VfxEventAction.SpawnEffect, TargetEffectId = "child.shatter.shards", Offset = new VfxVec3(0, 1.5f, 0) });
        effect.Events.Add(new VfxTimedEventSpec { Id = "void.collapse.shake", NormalizedTime = 0.18f, Action = VfxEventAction.CameraShake, Magnitude = 1.6f });
        return effect;
    }
}
