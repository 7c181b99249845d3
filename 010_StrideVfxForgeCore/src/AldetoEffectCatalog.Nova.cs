/*
 * Builds two effect specifications for the Aldeto catalog: a 2 second skill nova and the 0.7
 * second charge that comes before it. Each builder fills a new VfxEffectSpec with parameters,
 * levels and an ordered list of layers. Each layer comes from a VfxCatalogBuilders call and is
 * adjusted with a with expression that sets beat, priority, theme slot or minimum level. Fifteen
 * of the sixteen layers are then wrapped by WithControls, which binds a parameter name ("radius"
 * or "power") to a target with a value, a minimum and a maximum. Both builders share the
 * "skill-nova" palette id, the Fire theme parameter, the same radius parameter range and
 * GeometryLockedLevels, so one radius value suits the gather and the blast alike.
 */
using System.Collections.Generic;

namespace StrideVfxForge.Core;

/// <summary>
/// Aldeto VFX catalog: skill nova and nova charge as typed Intent/Timeline/Geometry/Material/Light layers with
/// per-layer beats, priorities, minimum levels and parameter controls.
/// </summary>
public static partial class AldetoEffectCatalog
{
    // ---- Skill nova (2 s): impact flash, ground marks, burst, dust, light, dome and lingering scorch ----
    private static VfxEffectSpec SkillNova()
    {
        // The header marks this as an elite skill whose intent requires hitbox parity, so the
        // radius that drives the visuals is the value that should match gameplay. PeakSeconds of
        // 0.10 sits early in the 2 s duration, which agrees with the many layers below that start
        // at 0 to 0.03 s on the Contact beat. The primary colour's RGB (0.80, 0.60, 1.00) is
        // repeated by the dome layer and, at a different alpha, by the charge spec, so keep them
        // together when retuning the palette.
        var spec = new VfxEffectSpec
        {
            Id = "aldeto.skill.nova",
            Category = "skill.area",
            DurationSeconds = 2.0f,
            QualityTier = VfxQualityTier.Quality,
            Budget = VfxBudgetSpec.CombatOneShot,
            PaletteId = "skill-nova",
            PrimaryColor = new VfxColor(0.80f, 0.60f, 1.00f, 0.92f),
            SecondaryColor = new VfxColor(0.30f, 0.15f, 0.70f, 0.40f),
            Intent = new VfxEffectIntentSpec
            {
                Purpose = "Skill nova at the confirmed impact point",
                Importance = VfxImportanceTier.EliteSkill,
                PrimaryShape = "multi-phase ground nova",
                PeakSeconds = 0.10f,
                RequiresHitboxParity = true,
            },
        };
        // The theme parameter is registered first and set to Fire, and layers that set a ThemeSlot
        // (Primary or Secondary) take their colour role from it. The explicit VfxColor values in
        // the layers are still given.
        spec.Parameters.Add(ThemeParam(VfxTheme.Fire));
        // Controls below bind to the radius parameter by the string "radius", as does the proxy's
        // ScaleParameter. Its values are 3.0, 0.3 and NovaMaxRadius, and the footprint, rim and
        // scorch controls reuse the same 0.3 to NovaMaxRadius limits. The burst, dust, dome,
        // debris, spark, updraft and distortion controls use their own narrower or different
        // ranges, such as 0.4 to 4 on the dome.
        spec.Parameters.Add(VfxCatalogBuilders.RadiusParam(3.0f, 0.3f, NovaMaxRadius));
        // The power parameter here takes 1.0, 0.3 and 2.5. The flash, burst and light controls
        // bind to "power". Their own limits (0.5 to 1.8, 0.35 to 2.4 and 0.4 to 2.2) differ from
        // this range, so changing one does not change the others.
        spec.Parameters.Add(VfxCatalogBuilders.PowerParam(1.0f, 0.3f, 2.5f));
        // The MinLevel values set below are read against these levels: 2 for debris, 3 for the
        // spark front and updraft, and 4 for the lingering scorch, the distortion pass and the
        // camera shake. Layers that do not set MinLevel carry whatever default VfxLayerSpec gives
        // them.
        spec.Levels = GeometryLockedLevels();
        // All seven constructor arguments are positional, so their order must follow the
        // VfxOptimizationProfile constructor exactly. The fifth argument reuses the shared
        // BlinkMaxLength constant, which is also the charge sigil's runeAmount shader value, so
        // editing that constant changes both effects.
        spec.Optimization = new VfxOptimizationProfile(0.45f, 0.7f, 1f, 1.3f, BlinkMaxLength, 45f, 0.35f);
        // This sphere proxy body sits at the same 0.4 height as the flash mesh and starts at 0.02
        // s, the same first timeline value as the rim and dome. Its scale curve rises from 0.12 at
        // key 0 to 1 at key 1 with an ease-out, and ScaleParameter ties that scale to the "radius"
        // parameter, so a larger radius makes the proxy front grow larger as well.
        spec.Proxies.Add(new VfxProxyBodySpec
        {
            Id = "nova.front",
            Kind = VfxProxyBodyKind.Sphere,
            Radius = 1f,
            LocalOffset = new VfxVec3(0f, 0.4f, 0f),
            StartSeconds = 0.02f,
            EndSeconds = 0.72f,
            ScaleCurve = { new VfxFloatKey(0f, 0.12f), new VfxFloatKey(1f, 1f) },
            ScaleCurveEase = VfxCurveEase.EaseOut,
            ScaleParameter = "radius",
        });

        // Flash sphere on the contact beat, scale controlled by power.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.MeshLayer(
                "nova.flash", VfxMeshKind.Sphere,
                new VfxTimeline(0f, 0.32f, 0.012f, 0.18f),
                new VfxColor(1f, 0.95f, 0.8f, 0.92f), VfxColor.Transparent, VfxBlendMode.Additive,
                position: new VfxVec3(0f, 0.4f, 0f),
                scale: new VfxVec3(0.6f, 0.6f, 0.6f),
                quality: VfxQualityTier.Performance,
                easing: VfxGrowthEase.EaseOutExpo,
                growthSeconds: 0.035f,
                fadeStyle: VfxMeshFadeStyle.Scale) with
            {
                Beat = VfxBeatKind.Contact, Priority = VfxLayerPriority.Core, ThemeSlot = VfxThemeSlot.Primary,
            },
            VfxCatalogBuilders.Control("power", VfxControlTarget.ScaleXz, 0.40f, 0.5f, 1.8f)));

        // Ground footprint with scorch cracks.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.MeshLayer(
                "nova.footprint", VfxMeshKind.Disc,
                new VfxTimeline(0f, 1.7f, 0.06f, 0.9f),
                new VfxColor(0.16f, 0.10f, 0.06f, 0.26f), new VfxColor(0.42f, 0.22f, 0.10f, 0.08f),
                VfxBlendMode.AlphaPremultiplied,
                shader: VfxCatalogBuilders.WithParams(
                    VfxCatalogBuilders.Shader("ForgeGroundSigilSdfShader", "ground-sigil", "Assets/Shaders/ForgeGroundSigilSdfShader.sdsl",
                        ("shape", "scorchBranches")),
                    ("radius", 0.86f), ("edgeWidth", 0.06f), ("crackAmount", 0.85f), ("noiseAmount", 0.30f)),
                position: new VfxVec3(0f, 0.05f, 0f),
                scale: new VfxVec3(1f, 0.04f, 1f),
                quality: VfxQualityTier.Performance,
                fadeStyle: VfxMeshFadeStyle.Alpha,
                groundConform: true),
            VfxCatalogBuilders.Control("radius", VfxControlTarget.ScaleXz, 1.0f, 0.3f, NovaMaxRadius)));

        // Boundary rim ring on the contact beat.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.MeshLayer(
                "nova.boundary.rim", VfxMeshKind.Ring,
                new VfxTimeline(0.02f, 0.7f, 0.025f, 0.46f),
                new VfxColor(0.90f, 0.76f, 1f, 0.72f), VfxColor.Transparent, VfxBlendMode.Additive,
                position: new VfxVec3(0f, 0.07f, 0f),
                scale: new VfxVec3(1f, 0.025f, 1f),
                quality: VfxQualityTier.Performance,
                fadeStyle: VfxMeshFadeStyle.Scale) with
            {
                Beat = VfxBeatKind.Contact, Priority = VfxLayerPriority.Important, ThemeSlot = VfxThemeSlot.Primary,
            },
            VfxCatalogBuilders.Control("radius", VfxControlTarget.ScaleXz, 1.0f, minValue: 0.3f, maxValue: NovaMaxRadius)));

        // Plasma-lobe burst with a three-band color curve; responds to radius + power.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer(
                "nova.burst", new ParticleEmitterSpec
                {
                    Id = "nova.burst", MaskShape = VfxParticleMaskShape.PlasmaLobe,
                    Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.PlasmaLobe),
                    MotionPattern = ParticleMotionPattern.RadialBurst, BlendMode = VfxBlendMode.Additive,
                    DelaySeconds = 0.03f, Count = 26, LifetimeMinSeconds = 0.30f, LifetimeMaxSeconds = 0.60f,
                    SizeMin = 0.18f, SizeMax = 0.42f, SpawnDistribution = VfxSpawnDistribution.Gaussian,
                    SpawnOffset = new VfxVec3(0f, 0.15f, 0f), PositionJitter = new VfxVec3(0.40f, 0.15f, 0.40f),
                    EmitRadius = 0.35f, VelocityBase = new VfxVec3(0f, 1.2f, 0f),
                    VelocitySpread = new VfxVec3(2.4f, 1.2f, 2.4f), SpeedVariance = 0.6f, Drag = 1.3f, GravityY = -1.8f,
                    ColorStops = new List<VfxColorStop>
                    {
                        new(0f, new VfxColor(1f, 0.95f, 0.8f, 0.95f)),
                        new(0.4f, new VfxColor(0.8f, 0.55f, 1f, 0.6f)),
                        new(1f, new VfxColor(0.30f, 0.12f, 0.55f, 0f)),
                    },
                    SizeCurve = new List<VfxFloatKey> { new(0f, 0.8f), new(0.25f, 1f), new(1f, 0.3f) },
                },
                priority: VfxLayerPriority.Core, quality: VfxQualityTier.Performance) with
            {
                Beat = VfxBeatKind.Contact, ThemeSlot = VfxThemeSlot.Primary,
            },
            VfxCatalogBuilders.Control("radius", VfxControlTarget.ParticleVelocity | VfxControlTarget.ParticleJitter, 0.9f, 0.4f, 6f),
            VfxCatalogBuilders.Control("power", VfxControlTarget.ParticleCount | VfxControlTarget.ParticleSize | VfxControlTarget.ParticleEmissionGain, 0.7f, 0.35f, 2.4f)));

        // Dust front, smoke-curl mask, ShockwaveVector pattern.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer(
                "nova.dustfront", new ParticleEmitterSpec
                {
                    Id = "nova.dustfront", MaskShape = VfxParticleMaskShape.SmokeCurl,
                    Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.SmokeCurl),
                    MotionPattern = ParticleMotionPattern.ShockwaveVector, BlendMode = VfxBlendMode.AlphaPremultiplied,
                    DelaySeconds = 0.09f, Count = 16, LifetimeMinSeconds = 0.5f, LifetimeMaxSeconds = 0.9f,
                    SizeMin = 0.3f, SizeMax = 0.65f, SpawnOffset = new VfxVec3(0f, 0.12f, 0f), EmitRadius = 0.5f,
                    Drag = 1.2f,
                    ColorStops = new List<VfxColorStop>
                    {
                        new(0f, new VfxColor(0.72f, 0.58f, 0.45f, 0.35f)),
                        new(0.6f, new VfxColor(0.45f, 0.35f, 0.28f, 0.15f)),
                        new(1f, VfxColor.Transparent),
                    },
                    SizeCurve = new List<VfxFloatKey> { new(0f, 0.6f), new(0.4f, 1f), new(1f, 1.25f) },
                },
                priority: VfxLayerPriority.Important, quality: VfxQualityTier.Performance) with
            {
                Beat = VfxBeatKind.EnvironmentResponse,
            },
            VfxCatalogBuilders.Control("radius", VfxControlTarget.ParticleSize | VfxControlTarget.ParticleVelocity | VfxControlTarget.ParticleJitter, 1.0f, 0.5f, 7f)));

        // Light spike on the contact beat, intensity controlled by power.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.LightLayer(
                "nova.light", new VfxTimeline(0f, 0.9f, 0.02f, 0.6f),
                new VfxColor(0.85f, 0.7f, 1f, 1f), 5.5f, 6f, new VfxVec3(0f, 0.6f, 0f)) with
            {
                Beat = VfxBeatKind.Contact, ThemeSlot = VfxThemeSlot.Primary,
                Light = new LightLayerSpec
                {
                    Color = new VfxColor(0.85f, 0.7f, 1f, 1f), PeakIntensity = 5.5f, Radius = 6f,
                    IntensityCurve = { new VfxFloatKey(0f, 1.4f), new VfxFloatKey(0.2f, 0.7f), new VfxFloatKey(1f, 0f) },
                },
            },
            VfxCatalogBuilders.Control("power", VfxControlTarget.LightIntensity, 0.7f, 0.4f, 2.2f)));

        // Rising dome sphere, scale-controlled.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.MeshLayer(
                "nova.dome", VfxMeshKind.Sphere,
                new VfxTimeline(0.02f, 0.62f, 0.04f, 0.44f),
                new VfxColor(0.80f, 0.60f, 1.00f, 0.30f), VfxColor.Transparent, VfxBlendMode.Additive,
                position: new VfxVec3(0f, 0.10f, 0f),
                scale: new VfxVec3(0.8f, 0.45f, 0.8f),
                quality: VfxQualityTier.Performance,
                easing: VfxGrowthEase.EaseOutCubic,
                fadeStyle: VfxMeshFadeStyle.Scale) with
            {
                Beat = VfxBeatKind.Contact, ThemeSlot = VfxThemeSlot.Primary,
            },
            VfxCatalogBuilders.Control("radius", VfxControlTarget.ScaleXz, 0.5f, minValue: 0.4f, maxValue: 4f)));

        // Ember debris, ember-streak mask, ShockwaveVector pattern; level 2+ only.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer(
                "nova.debris", new ParticleEmitterSpec
                {
                    Id = "nova.debris", MaskShape = VfxParticleMaskShape.EmberStreak,
                    Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.EmberStreak),
                    MotionPattern = ParticleMotionPattern.ShockwaveVector, BlendMode = VfxBlendMode.Additive,
                    DelaySeconds = 0.06f, Count = 12, LifetimeMinSeconds = 0.3f, LifetimeMaxSeconds = 0.55f,
                    SizeMin = 0.07f, SizeMax = 0.16f, SpawnOffset = new VfxVec3(0f, 0.10f, 0f), EmitRadius = 0.5f,
                    GravityY = -3.0f, Drag = 0.9f, ShapeKind = VfxParticleShapeKind.VelocityAligned,
                    VelocityStretchFactor = 2.4f,
                    ColorStops = new List<VfxColorStop>
                    {
                        new(0f, new VfxColor(1f, 0.85f, 0.55f, 0.70f)),
                        new(1f, new VfxColor(0.50f, 0.20f, 0.7f, 0f)),
                    },
                },
                priority: VfxLayerPriority.Important, quality: VfxQualityTier.Performance) with
            {
                Beat = VfxBeatKind.DirectionalBurst, ThemeSlot = VfxThemeSlot.Primary, MinLevel = 2,
            },
            VfxCatalogBuilders.Control("radius", VfxControlTarget.ParticleSize | VfxControlTarget.ParticleVelocity | VfxControlTarget.ParticleJitter, 1.0f, 0.5f, 7f)));

        // Spark front with the ShockwaveVector pattern, radius control; level 3+ only.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer(
                "nova.sparkfront",
                ParticleEmitterPresets.Spark("nova.sparkfront", 14) with
                {
                    MotionPattern = ParticleMotionPattern.ShockwaveVector, DelaySeconds = 0.07f,
                    LifetimeMinSeconds = 0.35f, LifetimeMaxSeconds = 0.7f,
                    SpawnOffset = new VfxVec3(0f, 0.12f, 0f), EmitRadius = 0.6f, GravityY = -2.0f,
                },
                priority: VfxLayerPriority.Accent, quality: VfxQualityTier.Performance) with
            {
                Beat = VfxBeatKind.DirectionalBurst, ThemeSlot = VfxThemeSlot.Secondary, MinLevel = 3,
            },
            VfxCatalogBuilders.Control("radius", VfxControlTarget.ParticleVelocity | VfxControlTarget.ParticleJitter, 0.8f, 0.5f, 6f)));

        // Residual dust updraft, level 3+ only.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer(
                "nova.updraft", new ParticleEmitterSpec
                {
                    Id = "nova.updraft", MaskShape = VfxParticleMaskShape.SmokeCurl,
                    Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.SmokeCurl),
                    BlendMode = VfxBlendMode.AlphaPremultiplied,
                    DelaySeconds = 0.22f, Count = 10, LifetimeMinSeconds = 0.8f, LifetimeMaxSeconds = 1.4f,
                    SizeMin = 0.35f, SizeMax = 0.7f, SpawnOffset = new VfxVec3(0f, 0.20f, 0f),
                    PositionJitter = new VfxVec3(0.5f, 0.15f, 0.5f),
                    VelocityBase = new VfxVec3(0f, 0.9f, 0f), VelocitySpread = new VfxVec3(0.2f, 0.3f, 0.2f),
                    Drag = 0.8f, CurlStrength = 0.4f,
                    ColorStops = new List<VfxColorStop>
                    {
                        new(0f, new VfxColor(0.50f, 0.42f, 0.40f, 0.28f)),
                        new(1f, VfxColor.Transparent),
                    },
                },
                priority: VfxLayerPriority.Accent, quality: VfxQualityTier.Balanced) with
            {
                Beat = VfxBeatKind.Residue, MinLevel = 3,
            },
            VfxCatalogBuilders.Control("radius", VfxControlTarget.ParticleJitter, 0.7f, 0.5f, 4f)));

        // Lingering scorch ground field, linear growth, alpha fade, level 4+ only.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.MeshLayer(
                "nova.scorch.linger", VfxMeshKind.Disc,
                new VfxTimeline(0.45f, 1.3f, 0.15f, 0.6f),
                new VfxColor(0.10f, 0.06f, 0.04f, 0.22f), new VfxColor(0.35f, 0.16f, 0.07f, 0.08f),
                VfxBlendMode.AlphaPremultiplied,
                shader: VfxCatalogBuilders.WithParams(
                    VfxCatalogBuilders.Shader("ForgeGroundSigilSdfShader", "ground-sigil", "Assets/Shaders/ForgeGroundSigilSdfShader.sdsl",
                        ("shape", "scorchBranches")),
                    ("radius", 0.82f), ("edgeWidth", 0.05f), ("crackAmount", 1.0f), ("noiseAmount", 0.35f)),
                position: new VfxVec3(0f, 0.04f, 0f),
                scale: new VfxVec3(0.9f, 0.03f, 0.9f),
                quality: VfxQualityTier.Performance,
                easing: VfxGrowthEase.Linear,
                fadeStyle: VfxMeshFadeStyle.Alpha,
                groundConform: true) with
            {
                Beat = VfxBeatKind.Residue, MinLevel = 4,
            },
            VfxCatalogBuilders.Control("radius", VfxControlTarget.ScaleXz, 1.0f, 0.3f, NovaMaxRadius)));

        // Expensive effect (distortion): admitted at level 4+ only.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.FullscreenLayer(
                "nova.distortion", VfxCatalogBuilders.Shader("ForgeExplosiveImpulseShader", "distortion",
                    "Assets/Shaders/ForgeExplosiveImpulseShader.sdsl", ("recipe", "aldeto-nova")), true,
                new VfxTimeline(0.02f, 0.45f, 0.02f, 0.28f), VfxQualityTier.Quality, VfxMeshKind.Sphere,
                VfxBlendMode.Additive, 0.05f) with
            {
                Beat = VfxBeatKind.Contact, MinLevel = 4,
            },
            VfxCatalogBuilders.Control("radius", VfxControlTarget.ScaleXz, 0.4f, 0.5f, 2.2f)));
        // The camera shake is a timed event rather than a layer, so it sits in Events and has its
        // own MinLevel of 4, which matches the scorch and distortion layers. If NormalizedTime is
        // read as a fraction of DurationSeconds, then 0.03 of 2 s places the shake at 0.06 s, just
        // before the 0.10 s peak. Magnitude 0.9 is the only strength given.
        spec.Events.Add(new VfxTimedEventSpec
        {
            Id = "nova.shake", NormalizedTime = 0.03f, Action = VfxEventAction.CameraShake, Magnitude = 0.9f,
            MinLevel = 4,
        });
        // The spec returned holds three parameters, one proxy body, twelve layers and one event.
        // Each call builds new objects, so a caller that changes the returned spec does not affect
        // later calls. Layers stay in the order they were added, from the flash through to the
        // distortion pass.
        return spec;
    }

    // ---- Nova charge (0.7 s): implosion pull, rune streaks, rune sigil, rising glow ----
    private static VfxEffectSpec SkillNovaCharge()
    {
        // The charge spec shares the palette id and the primary RGB with the nova, but its alphas
        // are 0.90 and 0.30 instead of 0.92 and 0.40. Importance is Ambient and no hitbox parity
        // is required, so this gather is only visual. PeakSeconds of 0.65 in a 0.7 s duration puts
        // the peak at the very end, where the converging motes and the rising light reach full
        // strength just before the nova takes over.
        var spec = new VfxEffectSpec
        {
            Id = "aldeto.skill.nova-charge",
            Category = "skill.area",
            DurationSeconds = 0.7f,
            QualityTier = VfxQualityTier.Quality,
            Budget = VfxBudgetSpec.CombatOneShot,
            PaletteId = "skill-nova",
            PrimaryColor = new VfxColor(0.80f, 0.60f, 1.00f, 0.90f),
            SecondaryColor = new VfxColor(0.30f, 0.15f, 0.70f, 0.30f),
            Intent = new VfxEffectIntentSpec
            {
                Purpose = "Implosion gather before the nova hit",
                Importance = VfxImportanceTier.Ambient,
                PrimaryShape = "converging in-draft",
                PeakSeconds = 0.65f,
            },
        };
        // The Fire theme parameter here matches the nova's, so both effects resolve the ThemeSlot
        // colour roles the same way.
        spec.Parameters.Add(ThemeParam(VfxTheme.Fire));
        // The radius parameter uses the same 3.0, 0.3 and NovaMaxRadius values as the nova, so a
        // single radius chosen for the skill is valid for both specs. The sigil control below uses
        // the same 0.3 to NovaMaxRadius limits.
        spec.Parameters.Add(VfxCatalogBuilders.RadiusParam(3.0f, 0.3f, NovaMaxRadius));
        // This power range of 0.1 to 3 is wider than the nova's 0.3 to 2.5, so a value such as 2.8
        // fits here but falls outside the nova's range. None of the four charge layers binds a
        // control to "power", so in this spec the parameter is declared but drives no layer.
        spec.Parameters.Add(VfxCatalogBuilders.PowerParam(1.0f, 0.1f, 3f));
        // The charge uses the same GeometryLockedLevels as the nova, but none of its four layers
        // sets MinLevel. Unlike the nova, no Optimization profile, proxy body or timed event is
        // assigned here, so those keep the defaults of a new VfxEffectSpec.
        spec.Levels = GeometryLockedLevels();

        // Glow motes drawn from a spherical shell into the gather point by an attractor.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer(
                "charge.indraft", new ParticleEmitterSpec
                {
                    Id = "charge.indraft", MaskShape = VfxParticleMaskShape.GlowOrb,
                    Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.GlowOrb),
                    BlendMode = VfxBlendMode.Additive, Count = 20, LifetimeMinSeconds = 0.4f, LifetimeMaxSeconds = 0.65f,
                    SizeMin = 0.06f, SizeMax = 0.14f, EmitShape = VfxParticleEmitShape.Sphere,
                    EmitPlacement = VfxEmitPlacement.Shell, EmitShellThickness = 0.12f, EmitRadius = 1.2f,
                    SpawnDistribution = VfxSpawnDistribution.InverseGaussian,
                    SpawnOffset = new VfxVec3(0f, 0.3f, 0f), PositionJitter = VfxVec3.Zero,
                    VelocityBase = VfxVec3.Zero, VelocitySpread = new VfxVec3(0.1f, 0.1f, 0.1f),
                    AttractorStrength = 5f, AttractorCenter = new VfxVec3(0f, 0.3f, 0f), AttractorFalloffPower = 0.8f,
                    AnchorSpace = VfxAnchorSpace.LocalStick,
                    ColorStops = new List<VfxColorStop>
                    {
                        new(0f, new VfxColor(0.85f, 0.70f, 1f, 0.70f)),
                        new(1f, VfxColor.Transparent),
                    },
                    SizeCurve = new List<VfxFloatKey> { new(0f, 0.6f), new(0.8f, 1f), new(1f, 1.5f) },
                },
                priority: VfxLayerPriority.Core, quality: VfxQualityTier.Performance) with
            {
                Beat = VfxBeatKind.Anticipation, ThemeSlot = VfxThemeSlot.Primary,
            },
            VfxCatalogBuilders.Control("radius", VfxControlTarget.ParticleJitter, 0.8f, 0.5f, 4f)));

        // Elongated streaks (velocity-aligned particles) pulled into the gather point.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer(
                "charge.streaks", new ParticleEmitterSpec
                {
                    Id = "charge.streaks", MaskShape = VfxParticleMaskShape.Streak,
                    Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.Streak),
                    BlendMode = VfxBlendMode.Additive, AlphaAdditive = 0.85f, Count = 14,
                    LifetimeMinSeconds = 0.35f, LifetimeMaxSeconds = 0.6f, SizeMin = 0.07f, SizeMax = 0.15f,
                    EmitShape = VfxParticleEmitShape.Sphere, EmitPlacement = VfxEmitPlacement.Surface,
                    EmitRadius = 1.15f, SpawnOffset = new VfxVec3(0f, 0.3f, 0f),
                    PositionJitter = VfxVec3.Zero, VelocityBase = VfxVec3.Zero,
                    VelocitySpread = new VfxVec3(0.05f, 0.05f, 0.05f),
                    AttractorStrength = 6f, AttractorCenter = new VfxVec3(0f, 0.3f, 0f), AttractorFalloffPower = 0.7f,
                    AnchorSpace = VfxAnchorSpace.LocalStick,
                    ShapeKind = VfxParticleShapeKind.VelocityAligned, VelocityStretchFactor = 3f,
                    ColorStops = new List<VfxColorStop>
                    {
                        new(0f, new VfxColor(0.85f, 0.70f, 1f, 0.8f)),
                        new(1f, VfxColor.Transparent),
                    },
                },
                priority: VfxLayerPriority.Important, quality: VfxQualityTier.Balanced) with
            {
                Beat = VfxBeatKind.Anticipation, ThemeSlot = VfxThemeSlot.Primary,
            },
            VfxCatalogBuilders.Control("radius", VfxControlTarget.ParticleJitter, 0.8f, 0.5f, 4f)));

        // Rune sigil (ForgeGroundSigilSdfShader runeCircle) ground footprint, rotating about Y.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.MeshLayer(
                "charge.sigil", VfxMeshKind.Disc,
                new VfxTimeline(0f, 0.68f, 0.22f, 0.1f),
                new VfxColor(0.55f, 0.40f, 0.92f, 0.62f), new VfxColor(0.88f, 0.78f, 1f, 0.45f),
                VfxBlendMode.Additive,
                shader: VfxCatalogBuilders.WithParams(
                    VfxCatalogBuilders.Shader("ForgeGroundSigilSdfShader", "ground-sigil", "Assets/Shaders/ForgeGroundSigilSdfShader.sdsl",
                        ("shape", "runeCircle")),
                    ("radius", 0.7f), ("innerRadius", 0.44f), ("edgeWidth", 0.05f),
                    ("runeAmount", BlinkMaxLength), ("noiseAmount", 0.1f), ("crackAmount", 0f), ("pulse", 0.9f)),
                position: new VfxVec3(0f, 0.05f, 0f),
                scale: new VfxVec3(0.8f, 0.03f, 0.8f),
                quality: VfxQualityTier.Performance,
                easing: VfxGrowthEase.EaseOutCubic,
                growthSeconds: 0.25f,
                fadeStyle: VfxMeshFadeStyle.Alpha,
                groundConform: true) with
            {
                Beat = VfxBeatKind.Anticipation, ThemeSlot = VfxThemeSlot.Primary, AngularVelocityDegrees = new VfxVec3(0, 45, 0),
            },
            VfxCatalogBuilders.Control("radius", VfxControlTarget.ScaleXz, 1.0f, 0.3f, NovaMaxRadius)));

        // Rising glow light (intensity 2.5, radius 6), eased in.
        spec.Layers.Add(VfxCatalogBuilders.LightLayer(
            "charge.glow", new VfxTimeline(0f, 0.68f, 0.05f, 0.05f),
            new VfxColor(0.80f, 0.65f, 1f, 1f), 2.5f, 6f, new VfxVec3(0f, 0.5f, 0f)) with
            {
                Beat = VfxBeatKind.Anticipation, ThemeSlot = VfxThemeSlot.Primary,
                Light = new LightLayerSpec
                {
                    Color = new VfxColor(0.80f, 0.65f, 1f, 1f), PeakIntensity = 2.5f, Radius = 6f,
                    IntensityCurve = { new VfxFloatKey(0f, 0.2f), new VfxFloatKey(1f, 0.9f) },
                    IntensityCurveEase = VfxCurveEase.EaseIn,
                },
            });
        // The returned charge spec holds three parameters and four layers, all on the Anticipation
        // beat. The glow light is the only layer in either builder that is not wrapped by
        // WithControls, so neither radius nor power changes its intensity or radius. Its intensity
        // curve goes from 0.2 to 0.9 with an ease-in, so the light keeps rising up to the 0.68 s
        // end value and the 0.65 s peak.
        return spec;
    }
}
