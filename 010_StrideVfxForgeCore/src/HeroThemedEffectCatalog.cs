/*
 * Builds a fixed catalog of twelve visual-effect specifications: nine top-level hero effects and
 * three child payloads (bolt impact, portal collapse, meteor) that top-level effects spawn by Id
 * through timed events. Each private builder creates a new VfxEffectSpec, sets its metadata, adds
 * parameters (always a theme parameter first), then appends mesh, particle and light layers. Many
 * layers are tagged with a theme slot, gated by MinLevel, or bound to named parameters through
 * WithControls. CreateThemedEffects is the only public entry; it calls every builder and returns
 * the specs in one list. No state is shared between calls.
 */
using System.Collections.Generic;

namespace StrideVfxForge.Core;

/// <summary>
/// Holds no mutable state. Apart from the AreaImpactMaxRadius constant it has one public factory
/// and private builders, and each builder allocates a new VfxEffectSpec on every call.
/// </summary>
public static class HeroThemedEffectCatalog
{
    /// <summary>
    /// Upper bound of the <c>radius</c> parameter of <c>hero.area.impact</c>.
    /// </summary>
    public const float AreaImpactMaxRadius = 9f;

    /// <summary>
    /// Returns the whole catalog in a fixed order: top-level hero effects first, then the child
    /// payloads they spawn. Nothing in this class looks an effect up by its position in the list;
    /// the links between effects go through string Ids such as child.arcane.bolt-impact.
    /// </summary>
    public static IReadOnlyList<VfxEffectSpec> CreateThemedEffects()
    {
        // The collection expression builds the list from twelve builder calls. ThemeAura and
        // ArcanePortal pass through SkillVisualAuthoring.Orchestrate with the Ward family, so the
        // list holds whatever spec that call returns rather than the builder's direct output. The
        // other ten enter exactly as built.
        return
        [
            ArcaneBolt(),
            SkillVisualAuthoring.Orchestrate(ThemeAura(), SkillVisualFamily.Ward),
            SkillVisualAuthoring.Orchestrate(ArcanePortal(), SkillVisualFamily.Ward),
            StarfallBarrage(),
            AreaImpact(),
            GroundSigil(),
            CharredDetonation(),
            BackdraftVortex(),
            CinderShockfront(),
            BoltImpact(),
            PortalCollapse(),
            StarfallMeteor()
        ];
    }

    /// <summary>
    /// Creates the integer "theme" parameter that every spec in this catalog adds before its other
    /// parameters. The default is the given enum value cast to int, and the range runs from 0 to
    /// VfxThemeRecolor.MaxThemeValue. A default theme is only inside its own range if its numeric
    /// value is at most that maximum.
    /// </summary>
    private static VfxParameterDefinition ThemeParam(VfxTheme defaultTheme)
    {
        return VfxCatalogBuilders.IntParam("theme", (int)defaultTheme, 0, VfxThemeRecolor.MaxThemeValue);
    }

    /// <summary>
    /// Builds the 6-second arcane projectile: a small sphere core, a pulsing glow, a ribbon trail
    /// and spark trail, rings from level 3, and a flickering light, with every particle layer
    /// looping. Near the end an event spawns child.arcane.bolt-impact, which BoltImpact builds. The
    /// bolt's own layers therefore hold only the flight visuals.
    /// </summary>
    private static VfxEffectSpec ArcaneBolt()
    {
        var spec = new VfxEffectSpec { Id = "hero.arcane.bolt" };
        spec.Category = "hero.projectile";
        // Event times below are fractions of this duration. The impact event at 0.97 fires at 0.97
        // × 6 = 5.82 s, and the core orb and the light both carry 5.9 as their second timeline
        // value.
        spec.DurationSeconds = 6.0f;
        spec.QualityTier = VfxQualityTier.Quality;
        // CombatOneShot is shared with the three child payloads, CinderShockfront and AreaImpact.
        // The aura, portal and ground sigil use AmbientLoop, while the charred detonation,
        // backdraft vortex and starfall barrage use Cinematic.
        spec.Budget = VfxBudgetSpec.CombatOneShot;
        // Six specs share the "theme-driven" palette id: bolt, aura, portal, barrage, area impact
        // and ground sigil. The three charred fire effects use "charred-ember", and the three
        // child payloads set no palette id.
        spec.PaletteId = "theme-driven";
        // BoltImpact, ArcanePortal and PortalCollapse repeat this exact primary and secondary
        // pair. The layers below are each tagged ThemeSlot.Primary or ThemeSlot.Secondary against
        // these two roles.
        spec.PrimaryColor = new VfxColor(0.62f, 0.82f, 1.0f, 0.9f);
        spec.SecondaryColor = new VfxColor(0.36f, 0.54f, 0.96f, 0.6f);
        // Arcane is the default here, and BoltImpact's theme parameter defaults to the same Arcane
        // value.
        spec.Parameters.Add(ThemeParam(VfxTheme.Arcane));
        // Every PowerParam call in this class passes the same (1, 0.3, 2.5) arguments. The
        // controls below that name "power" each supply their own numbers, such as 0.6, 0.4 and 2.2
        // on the pulse and the light.
        spec.Parameters.Add(VfxCatalogBuilders.PowerParam(1f, 0.3f, 2.5f));
        // This is a fresh VfxLevelSpec with nothing set. By contrast, StarfallMeteor fills in
        // per-level overrides and the three charred-ember effects take EscalatingLevels.
        spec.Levels = new VfxLevelSpec();
        // The seven profile numbers are passed as given. ThemeAura, ArcanePortal, AreaImpact and
        // GroundSigil pass their own seven. The barrage, the three charred-ember effects and the
        // child payloads set no profile.
        spec.Optimization = new VfxOptimizationProfile(0.45f, 0.7f, 1.0f, 1.3f, 14f, 48f, 0.35f);
        // The three nulls fill the shader, offset and rotation slots that portal.iris fills
        // positionally, so the 0.22 vector lands in the scale slot. A growthSeconds of 0 gives the
        // orb no growth phase.
        spec.Layers.Add(VfxCatalogBuilders.MeshLayer("bolt.core.orb", VfxMeshKind.Sphere, new VfxTimeline(0f, 5.9f, 0.06f, 0.25f), new VfxColor(0.85f, 0.95f, 1f, 0.9f), new VfxColor(0.4f, 0.6f, 1f, 0.15f), VfxBlendMode.Additive, null, null, null, new VfxVec3(0.22f, 0.22f, 0.22f), quality: VfxQualityTier.Performance, easing: VfxGrowthEase.EaseOutExpo, growthSeconds: 0f, fadeStyle: VfxMeshFadeStyle.Scale) with { ThemeSlot = VfxThemeSlot.Primary });
        // The glow pulse starts from the Mote preset and overrides it with a with-expression.
        // Assigning ColorStops a collection expression there replaces the preset's stops outright.
        // The `ColorStops = { ... }` form in fresh emitter initializers works differently: it
        // calls Add on the list the new emitter already holds. The power control ORs two flags, so
        // one control targets both particle size and emission gain.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("bolt.core.pulse", ParticleEmitterPresets.Mote("bolt.core.pulse", 8) with { Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.GlowOrb), MaskShape = VfxParticleMaskShape.GlowOrb, BlendMode = VfxBlendMode.Additive, Looping = true, SpawnRate = 9f, LifetimeMinSeconds = 0.22f, LifetimeMaxSeconds = 0.45f, SizeMin = 0.16f, SizeMax = 0.3f, PositionJitter = new VfxVec3(0.06f, 0.06f, 0.06f), VelocitySpread = new VfxVec3(0.05f, 0.05f, 0.05f), AnchorSpace = VfxAnchorSpace.LocalStick, ColorStops = [new VfxColorStop(0f, new VfxColor(0.85f, 0.95f, 1f, 0.7f)), new VfxColorStop(1f, new VfxColor(0.4f, 0.6f, 1f, 0f))] }, VfxLayerPriority.Important, VfxQualityTier.Performance) with { ThemeSlot = VfxThemeSlot.Primary }, VfxCatalogBuilders.Control("power", VfxControlTarget.ParticleSize | VfxControlTarget.ParticleEmissionGain, 0.6f, 0.4f, 2.2f)));
        // The ribbon is built from scratch. At 55 spawns per second with lifetimes up to 0.5 s,
        // about 55 × 0.5 ≈ 27 particles are alive at once, just under the Count of 30. It anchors
        // with WorldTrail, unlike the LocalStick glow above. The size curve falls from 1 to 0.1
        // over each particle's life, and RandomInitialAngle is off.
        spec.Layers.Add(VfxCatalogBuilders.ParticleLayer("bolt.trail.ribbon", new ParticleEmitterSpec { Id = "bolt.trail.ribbon", MaskShape = VfxParticleMaskShape.SoftCircle, Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.SoftCircle), ShapeKind = VfxParticleShapeKind.Ribbon, BlendMode = VfxBlendMode.Additive, Looping = true, SpawnRate = 55f, Count = 30, LifetimeMinSeconds = 0.4f, LifetimeMaxSeconds = 0.5f, SizeMin = 0.14f, SizeMax = 0.20f, PositionJitter = new VfxVec3(0.01f, 0.01f, 0.01f), VelocitySpread = new VfxVec3(0.02f, 0.02f, 0.02f), RandomInitialAngle = false, AnchorSpace = VfxAnchorSpace.WorldTrail, ColorStops = { new VfxColorStop(0f, new VfxColor(0.8f, 0.92f, 1f, 0.85f)), new VfxColorStop(1f, new VfxColor(0.25f, 0.4f, 0.9f, 0f)) }, SizeCurve = { new VfxFloatKey(0f, 1f), new VfxFloatKey(1f, 0.10f) } }, VfxLayerPriority.Core, VfxQualityTier.Performance) with { ThemeSlot = VfxThemeSlot.Primary });
        // The sparks are the only bolt layer on the Secondary slot and the only one requesting the
        // Balanced tier. At 16 per second with lifetimes up to 0.6 s, about 9.6 sparks are alive
        // against the preset count of 14. Its power control targets ParticleCount alone.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("bolt.trail.sparks", ParticleEmitterPresets.Spark("bolt.trail.sparks", 14) with { Looping = true, SpawnRate = 16f, LifetimeMinSeconds = 0.25f, LifetimeMaxSeconds = 0.6f, GravityY = -0.6f, Drag = 1.2f, PositionJitter = new VfxVec3(0.05f, 0.05f, 0.05f), VelocitySpread = new VfxVec3(0.4f, 0.4f, 0.4f), AnchorSpace = VfxAnchorSpace.WorldTrail }, VfxLayerPriority.Accent, VfxQualityTier.Balanced) with { ThemeSlot = VfxThemeSlot.Secondary }, VfxCatalogBuilders.Control("power", VfxControlTarget.ParticleCount, 0.5f, 0.4f, 2f)));
        // MinLevel 3 keeps these rings out at lower levels. At 6 per second with lifetimes up to
        // 0.5 s, about three of the Count 8 are alive at a time.
        spec.Layers.Add(VfxCatalogBuilders.ParticleLayer("bolt.rings", new ParticleEmitterSpec { Id = "bolt.rings", MaskShape = VfxParticleMaskShape.DitherMote, Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.DitherMote), BlendMode = VfxBlendMode.Additive, Looping = true, SpawnRate = 6f, Count = 8, LifetimeMinSeconds = 0.3f, LifetimeMaxSeconds = 0.5f, SizeMin = 0.06f, SizeMax = 0.12f, VelocitySpread = new VfxVec3(0.3f, 0.3f, 0.3f), AnchorSpace = VfxAnchorSpace.WorldTrail, ColorStops = { new VfxColorStop(0f, new VfxColor(0.7f, 0.85f, 1f, 0.5f)), new VfxColorStop(1f, new VfxColor(0.3f, 0.5f, 1f, 0f)) } }, VfxLayerPriority.Accent, VfxQualityTier.Performance) with { ThemeSlot = VfxThemeSlot.Primary, MinLevel = 3 });
        // LightLayer already receives the color, the 2.6 peak and the 7 radius. The
        // with-expression then assigns a whole new LightLayerSpec, which replaces whatever Light
        // that call built. The replacement therefore restates the same three values and adds
        // FlickerAmount 0.08. Every light layer in this class follows this pattern with matching
        // numbers, so both places must change together.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.LightLayer("bolt.light", new VfxTimeline(0f, 5.9f, 0.05f, 0.3f), new VfxColor(0.7f, 0.85f, 1f, 1f), 2.6f, 7f, VfxVec3.Zero) with { ThemeSlot = VfxThemeSlot.Primary, Light = new LightLayerSpec { Color = new VfxColor(0.7f, 0.85f, 1f, 1f), PeakIntensity = 2.6f, Radius = 7f, FlickerAmount = 0.08f } }, VfxCatalogBuilders.Control("power", VfxControlTarget.LightIntensity, 0.6f, 0.4f, 2.2f)));
        // Fires at 5.82 s and spawns the spec whose Id is child.arcane.bolt-impact. BoltImpact
        // builds that spec and CreateThemedEffects returns it in the same list. The link exists
        // only through this Id string, so both sides must keep the same spelling.
        spec.Events.Add(new VfxTimedEventSpec { Id = "bolt.expire.impact", NormalizedTime = 0.97f, Action = VfxEventAction.SpawnEffect, TargetEffectId = "child.arcane.bolt-impact", Magnitude = 1.0f });
        return spec;
    }

    /// <summary>
    /// Builds the 0.9-second payload that the bolt spawns: a radial plasma burst, a shockwave ring,
    /// a sphere flash and a strong light. It uses an object initializer and sets no palette, levels
    /// or optimization profile. Its only parameter is the theme, so none of its layers carry
    /// controls.
    /// </summary>
    private static VfxEffectSpec BoltImpact()
    {
        var spec = new VfxEffectSpec
        {
            Id = "child.arcane.bolt-impact",
            Category = "child.payload",
            DurationSeconds = 0.9f,
            QualityTier = VfxQualityTier.Quality,
            Budget = VfxBudgetSpec.CombatOneShot,
            PrimaryColor = new VfxColor(0.62f, 0.82f, 1.0f, 0.9f),
            SecondaryColor = new VfxColor(0.36f, 0.54f, 0.96f, 0.6f),
            Parameters = { ThemeParam(VfxTheme.Arcane) }
        };
        // The burst sets neither Looping nor SpawnRate, unlike the bolt's emitters, and its Count
        // is 26. It uses Gaussian spawn placement, a 2.4/2.0/2.4 velocity spread, speed variance
        // 0.6 and drag 1.5. Its colors run from near-white through mid blue to transparent blue.
        // The size curve rises from 0.8 to 1 at a quarter of life, then shrinks to 0.3.
        spec.Layers.Add(VfxCatalogBuilders.ParticleLayer("impact.burst", new ParticleEmitterSpec { Id = "impact.burst", MaskShape = VfxParticleMaskShape.PlasmaLobe, Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.PlasmaLobe), MotionPattern = ParticleMotionPattern.RadialBurst, BlendMode = VfxBlendMode.Additive, Count = 26, LifetimeMinSeconds = 0.25f, LifetimeMaxSeconds = 0.55f, SizeMin = 0.14f, SizeMax = 0.34f, SpawnDistribution = VfxSpawnDistribution.Gaussian, VelocitySpread = new VfxVec3(2.4f, 2.0f, 2.4f), SpeedVariance = 0.6f, Drag = 1.5f, ColorStops = { new VfxColorStop(0f, new VfxColor(0.9f, 0.96f, 1f, 0.95f)), new VfxColorStop(0.4f, new VfxColor(0.55f, 0.75f, 1f, 0.6f)), new VfxColorStop(1f, new VfxColor(0.2f, 0.3f, 0.8f, 0f)) }, SizeCurve = { new VfxFloatKey(0f, 0.8f), new VfxFloatKey(0.25f, 1f), new VfxFloatKey(1f, 0.3f) } }, VfxLayerPriority.Core, VfxQualityTier.Performance) with { ThemeSlot = VfxThemeSlot.Primary });
        // Ten DitherMote particles use the ShockwaveVector pattern. They have no velocity or
        // jitter of their own, so their movement comes from that pattern and their short 0.25–0.4
        // s lifetimes.
        spec.Layers.Add(VfxCatalogBuilders.ParticleLayer("impact.ring", new ParticleEmitterSpec { Id = "impact.ring", MaskShape = VfxParticleMaskShape.DitherMote, Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.DitherMote), MotionPattern = ParticleMotionPattern.ShockwaveVector, BlendMode = VfxBlendMode.Additive, Count = 10, LifetimeMinSeconds = 0.25f, LifetimeMaxSeconds = 0.4f, SizeMin = 0.12f, SizeMax = 0.22f, ColorStops = { new VfxColorStop(0f, new VfxColor(0.8f, 0.9f, 1f, 0.7f)), new VfxColorStop(1f, new VfxColor(0.35f, 0.5f, 1f, 0f)) } }, VfxLayerPriority.Important, VfxQualityTier.Performance) with { ThemeSlot = VfxThemeSlot.Primary });
        // Same slot layout as the bolt's core orb: three nulls, then a 0.5 sphere scale, more than
        // twice the orb's 0.22. The flash's timeline ends at 0.4, well inside the 0.9 s payload.
        spec.Layers.Add(VfxCatalogBuilders.MeshLayer("impact.flash", VfxMeshKind.Sphere, new VfxTimeline(0f, 0.4f, 0.02f, 0.25f), new VfxColor(0.9f, 0.96f, 1f, 0.85f), new VfxColor(0.4f, 0.55f, 1f, 0f), VfxBlendMode.Additive, null, null, null, new VfxVec3(0.5f, 0.5f, 0.5f), quality: VfxQualityTier.Performance, easing: VfxGrowthEase.EaseOutExpo, growthSeconds: 0f, fadeStyle: VfxMeshFadeStyle.Scale) with { ThemeSlot = VfxThemeSlot.Primary });
        // The intensity curve starts at 1.5, above the nominal peak, drops to 0.6 a quarter of the
        // way through and reaches 0 at the end. With a 6 peak and a 14 radius, this is the largest
        // light among the child payloads. The offset raises it 0.4 units.
        spec.Layers.Add(VfxCatalogBuilders.LightLayer("impact.light", new VfxTimeline(0f, 0.7f, 0.02f, 0.5f), new VfxColor(0.75f, 0.88f, 1f, 1f), 6f, 14f, new VfxVec3(0f, 0.4f, 0f)) with { ThemeSlot = VfxThemeSlot.Primary, Light = new LightLayerSpec { Color = new VfxColor(0.75f, 0.88f, 1f, 1f), PeakIntensity = 6f, Radius = 14f, IntensityCurve = { new VfxFloatKey(0f, 1.5f), new VfxFloatKey(0.25f, 0.6f), new VfxFloatKey(1f, 0f) } } });
        return spec;
    }

    /// <summary>
    /// Builds a 6-second aura that defaults to the Holy theme: a ground sigil disc, orbiting and
    /// rising motes, rune and crest motes at higher levels, and a light that swells in two beats.
    /// CreateThemedEffects wraps the result in SkillVisualAuthoring.Orchestrate with the Ward
    /// family.
    /// </summary>
    private static VfxEffectSpec ThemeAura()
    {
        var spec = new VfxEffectSpec { Id = "hero.theme.aura" };
        spec.Category = "hero.aura";
        spec.DurationSeconds = 6.0f;
        spec.QualityTier = VfxQualityTier.Balanced;
        spec.Budget = VfxBudgetSpec.AmbientLoop;
        spec.PaletteId = "theme-driven";
        spec.PrimaryColor = new VfxColor(1f, 0.96f, 0.68f, 0.9f);
        spec.SecondaryColor = new VfxColor(1f, 0.78f, 0.34f, 0.6f);
        spec.Parameters.Add(ThemeParam(VfxTheme.Holy));
        // The "intensity" parameter defaults to 1 within 0.2 to 2. Three controls name it: the
        // sigil's ScaleXz, the orbit's count and emission gain, and the light's intensity and
        // radius. The aura.rise, aura.runes and aura.crest layers have no control.
        spec.Parameters.Add(VfxCatalogBuilders.FloatParam("intensity", 1f, 0.2f, 2f));
        spec.Levels = new VfxLevelSpec();
        spec.Optimization = new VfxOptimizationProfile(0.4f, 0.7f, 1.0f, 1.3f, 10f, 35f, 0.3f);
        // The sigil shader descriptor is built once into a local and handed to aura.sigil. Its
        // five numeric values (radius 0.82, innerRadius 0.56, edgeWidth 0.06, runeAmount 12,
        // noiseAmount 0.22) are the same ones portal.glyph and sigil.rune pass. Those three differ
        // only in their shape tag: "wardArcs" here, "runeCircle" and "roots" there.
        var auraGround = VfxCatalogBuilders.WithParams(
            VfxCatalogBuilders.Shader("ForgeGroundSigilSdfShader", "ground-sigil",
                "Assets/Shaders/ForgeGroundSigilSdfShader.sdsl",
                ("shape", "wardArcs"), ("palette", "theme")),
            ("radius", 0.82f), ("innerRadius", 0.56f), ("edgeWidth", 0.06f),
            ("runeAmount", 12f), ("noiseAmount", 0.22f));
        // The disc sits 0.05 above the origin with a flat 0.9 × 0.04 × 0.9 scale and groundConform
        // on. It fades by Alpha rather than Scale. Its intensity control targets ScaleXz only,
        // leaving the disc's thickness alone.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.MeshLayer("aura.sigil", VfxMeshKind.Disc, new VfxTimeline(0.05f, 5.8f, 0.5f, 0.6f), new VfxColor(1f, 0.94f, 0.6f, 0.82f), new VfxColor(0.6f, 0.45f, 0.12f, 0.12f), VfxBlendMode.Additive, auraGround, new VfxVec3(0f, 0.05f, 0f), scale: new VfxVec3(0.9f, 0.04f, 0.9f), quality: VfxQualityTier.Performance, easing: VfxGrowthEase.EaseOutCubic, growthSeconds: 0f, fadeStyle: VfxMeshFadeStyle.Alpha, groundConform: true) with { ThemeSlot = VfxThemeSlot.Primary }, VfxCatalogBuilders.Control("intensity", VfxControlTarget.ScaleXz, 0.7f, 0.6f, 1.6f)));
        // The orbit motes use OrbitalCore motion and spawn 0.9 above the origin with a wide
        // 0.7/0.45/0.7 jitter. At 6 per second with lifetimes up to 2.2 s, about 13 could be
        // alive, slightly more than the Count of 12. The four color stops fade in, peak near white
        // at 0.10, darken toward brown-gold by 0.78 and end transparent.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("aura.orbit", new ParticleEmitterSpec
        {
            Id = "aura.orbit",
            MaskShape = VfxParticleMaskShape.GlowOrb,
            Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.GlowOrb),
            MotionPattern = ParticleMotionPattern.OrbitalCore,
            BlendMode = VfxBlendMode.Additive,
            Looping = true,
            SpawnRate = 6f,
            Count = 12,
            LifetimeMinSeconds = 1.2f,
            LifetimeMaxSeconds = 2.2f,
            SizeMin = 0.08f,
            SizeMax = 0.18f,
            SpawnOffset = new VfxVec3(0f, 0.9f, 0f),
            PositionJitter = new VfxVec3(0.7f, 0.45f, 0.7f),
            AnchorSpace = VfxAnchorSpace.LocalStick,
            ColorStops =
            {
                new VfxColorStop(0f, new VfxColor(1f, 0.97f, 0.8f, 0.55f)),
                new VfxColorStop(0.10f, new VfxColor(1f, 1f, 0.92f, 0.9f)),
                new VfxColorStop(0.78f, new VfxColor(0.45f, 0.27f, 0.06f, 0.32f)),
                new VfxColorStop(1f, VfxColor.Transparent)
            }
        }, VfxLayerPriority.Core, VfxQualityTier.Performance) with { ThemeSlot = VfxThemeSlot.Primary }, VfxCatalogBuilders.Control("intensity", VfxControlTarget.ParticleCount | VfxControlTarget.ParticleEmissionGain, 0.8f, 0.4f, 2f)));
        // The rising motes start from the Mote preset with count 10. The collection expression
        // replaces the preset's stops with a four-stop fade shaped like the orbit's. A base upward
        // velocity of 0.55, bend strength 0.4 at frequency 0.5, Gaussian placement and the
        // Secondary slot set this layer apart from the orbit.
        spec.Layers.Add(VfxCatalogBuilders.ParticleLayer("aura.rise", ParticleEmitterPresets.Mote("aura.rise", 10) with
        {
            Looping = true,
            SpawnRate = 5f,
            LifetimeMinSeconds = 1.0f,
            LifetimeMaxSeconds = 1.8f,
            SpawnOffset = new VfxVec3(0f, 0.2f, 0f),
            PositionJitter = new VfxVec3(0.5f, 0.15f, 0.5f),
            SpawnDistribution = VfxSpawnDistribution.Gaussian,
            VelocityBase = new VfxVec3(0f, 0.55f, 0f),
            VelocitySpread = new VfxVec3(0.08f, 0.2f, 0.08f),
            BendStrength = 0.4f,
            BendFrequency = 0.5f,
            AnchorSpace = VfxAnchorSpace.LocalStick,
            ColorStops =
            [
                new VfxColorStop(0f, new VfxColor(1f, 0.96f, 0.75f, 0.5f)),
                new VfxColorStop(0.12f, new VfxColor(1f, 1f, 0.9f, 0.8f)),
                new VfxColorStop(0.78f, new VfxColor(0.42f, 0.25f, 0.05f, 0.28f)),
                new VfxColorStop(1f, VfxColor.Transparent)
            ]
        }, VfxLayerPriority.Important, VfxQualityTier.Balanced) with { ThemeSlot = VfxThemeSlot.Secondary });
        // Runes appear only from level 3. They emit on a disc shell of radius 0.8 and thickness
        // 0.25, lifted 0.9. Their jitter is vertical only (0.35), so their horizontal spread comes
        // from the emit shape alone.
        spec.Layers.Add(VfxCatalogBuilders.ParticleLayer("aura.runes", new ParticleEmitterSpec { Id = "aura.runes", MaskShape = VfxParticleMaskShape.DitherMote, Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.DitherMote), BlendMode = VfxBlendMode.Additive, Looping = true, SpawnRate = 4f, Count = 8, LifetimeMinSeconds = 0.7f, LifetimeMaxSeconds = 1.2f, SizeMin = 0.06f, SizeMax = 0.12f, EmitShape = VfxParticleEmitShape.Disc, EmitPlacement = VfxEmitPlacement.Shell, EmitShellThickness = 0.25f, EmitRadius = 0.8f, PositionJitter = new VfxVec3(0f, 0.35f, 0f), SpawnOffset = new VfxVec3(0f, 0.9f, 0f), VelocityBase = new VfxVec3(0f, 0.2f, 0f), VelocitySpread = new VfxVec3(0.04f, 0.08f, 0.04f), AnchorSpace = VfxAnchorSpace.LocalStick, ColorStops = { new VfxColorStop(0f, new VfxColor(1f, 0.92f, 0.6f, 0.35f)), new VfxColorStop(0.10f, new VfxColor(1f, 1f, 0.9f, 0.6f)), new VfxColorStop(0.78f, new VfxColor(0.4f, 0.25f, 0.05f, 0.25f)), new VfxColorStop(1f, VfxColor.Transparent) } }, VfxLayerPriority.Accent, VfxQualityTier.Balanced) with { ThemeSlot = VfxThemeSlot.Primary, MinLevel = 3 });
        // The crest appears only from level 4. Compared with the runes it uses a smaller shell
        // (radius 0.55, thickness 0.30), starts lower at 0.15 and rises faster at 0.55. Its stops
        // are the same shape with slightly lower alphas.
        spec.Layers.Add(VfxCatalogBuilders.ParticleLayer("aura.crest", new ParticleEmitterSpec { Id = "aura.crest", MaskShape = VfxParticleMaskShape.DitherMote, Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.DitherMote), BlendMode = VfxBlendMode.Additive, Looping = true, SpawnRate = 3f, Count = 8, LifetimeMinSeconds = 0.9f, LifetimeMaxSeconds = 1.3f, SizeMin = 0.09f, SizeMax = 0.16f, EmitShape = VfxParticleEmitShape.Disc, EmitPlacement = VfxEmitPlacement.Shell, EmitShellThickness = 0.30f, EmitRadius = 0.55f, PositionJitter = new VfxVec3(0f, 0.05f, 0f), SpawnOffset = new VfxVec3(0f, 0.15f, 0f), VelocityBase = new VfxVec3(0f, 0.55f, 0f), VelocitySpread = new VfxVec3(0.05f, 0.10f, 0.05f), AnchorSpace = VfxAnchorSpace.LocalStick, ColorStops = { new VfxColorStop(0f, new VfxColor(1f, 0.90f, 0.55f, 0.35f)), new VfxColorStop(0.10f, new VfxColor(1f, 1f, 0.88f, 0.55f)), new VfxColorStop(0.78f, new VfxColor(0.40f, 0.24f, 0.05f, 0.22f)), new VfxColorStop(1f, VfxColor.Transparent) } }, VfxLayerPriority.Accent, VfxQualityTier.Performance) with { ThemeSlot = VfxThemeSlot.Primary, MinLevel = 4 });
        // The curve alternates 0.55, 1, 0.6, 1, 0.6 and 0.4 at fifths of its range, giving two
        // swells, plus a 0.05 flicker. The light sits 1.2 above the origin. Its intensity control
        // targets both LightIntensity and LightRadius.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.LightLayer("aura.light", new VfxTimeline(0.05f, 5.8f, 0.5f, 0.7f), new VfxColor(1f, 0.92f, 0.6f, 1f), 2.2f, 8f, new VfxVec3(0f, 1.2f, 0f)) with { ThemeSlot = VfxThemeSlot.Primary, Light = new LightLayerSpec { Color = new VfxColor(1f, 0.92f, 0.6f, 1f), PeakIntensity = 2.2f, Radius = 8f, IntensityCurve = { new VfxFloatKey(0f, 0.55f), new VfxFloatKey(0.2f, 1f), new VfxFloatKey(0.4f, 0.6f), new VfxFloatKey(0.6f, 1f), new VfxFloatKey(0.8f, 0.6f), new VfxFloatKey(1f, 0.4f) }, FlickerAmount = 0.05f } }, VfxCatalogBuilders.Control("intensity", VfxControlTarget.LightIntensity | VfxControlTarget.LightRadius, 0.8f, 0.4f, 2f)));
        return spec;
    }

    /// <summary>
    /// Builds a 10-second gate: an iris disc and a ring frame stood upright at height 1.4, rim
    /// orbiters, motes drawn inward, a ground glyph and a light. The openAmount parameter starts at
    /// 0 and only SetParameter events move it, opening the gate early and closing it at the end. A
    /// collapse child spawns between the two closing steps. Every gate element uses the 1.4 height,
    /// so moving the gate means editing each of them.
    /// </summary>
    private static VfxEffectSpec ArcanePortal()
    {
        var spec = new VfxEffectSpec { Id = "hero.arcane.portal" };
        spec.Category = "hero.utility";
        spec.DurationSeconds = 10.0f;
        spec.QualityTier = VfxQualityTier.Quality;
        spec.Budget = VfxBudgetSpec.AmbientLoop;
        spec.PaletteId = "theme-driven";
        spec.PrimaryColor = new VfxColor(0.62f, 0.82f, 1.0f, 0.9f);
        spec.SecondaryColor = new VfxColor(0.36f, 0.54f, 0.96f, 0.6f);
        spec.Parameters.Add(ThemeParam(VfxTheme.Arcane));
        // openAmount starts at 0 within 0 to 1, and only the events at the end of this method
        // change it. swirlSpeed defaults to 0.6 within 0.1 to 2, and no event here sets it.
        spec.Parameters.Add(VfxCatalogBuilders.FloatParam("openAmount", 0f, 0f, 1f));
        spec.Parameters.Add(VfxCatalogBuilders.FloatParam("swirlSpeed", 0.6f, 0.1f, 2f));
        spec.Levels = new VfxLevelSpec();
        spec.Optimization = new VfxOptimizationProfile(0.4f, 0.7f, 1.0f, 1.3f, 12f, 50f, 0.3f);
        // WithForwarded passes the spec parameters openAmount and swirlSpeed into the warp shader,
        // and that is how the event-driven openAmount reaches the iris. Both names must match the
        // FloatParam names above. The offset (0, 1.4, 0) and rotation (90, 0, 0) equal the values
        // portal.rim.orbit passes by name. Priority is raised to Core after MeshLayer returns.
        spec.Layers.Add(VfxCatalogBuilders.MeshLayer("portal.iris", VfxMeshKind.Disc, new VfxTimeline(0f, 9.7f, 0.7f, 0.5f), new VfxColor(0.7f, 0.86f, 1f, 0.8f), new VfxColor(0.25f, 0.4f, 0.9f, 0.1f), VfxBlendMode.Additive,
            VfxCatalogBuilders.WithForwarded(VfxCatalogBuilders.Shader("ForgePortalWarpShader", "portal", "Assets/Shaders/ForgePortalWarpShader.sdsl", ("role", "gate")), "openAmount", "swirlSpeed"),
            new VfxVec3(0f, 1.4f, 0f), new VfxVec3(90f, 0f, 0f), new VfxVec3(1.5f, 0.05f, 1.5f), quality: VfxQualityTier.Performance, easing: VfxGrowthEase.EaseOutExpo, growthSeconds: 0.7f, fadeStyle: VfxMeshFadeStyle.Scale) with { ThemeSlot = VfxThemeSlot.Primary, Priority = VfxLayerPriority.Core });
        // The frame shares the iris's height and tilt, with an XZ scale of 1.62 against the iris's
        // 1.5. It also grows over 0.7 s like the iris, but with Linear easing instead of
        // EaseOutExpo. No shader is given, so the null fills that slot.
        spec.Layers.Add(VfxCatalogBuilders.MeshLayer("portal.frame", VfxMeshKind.Ring, new VfxTimeline(0f, 9.8f, 0.5f, 0.5f), new VfxColor(0.7f, 0.85f, 1f, 0.6f), new VfxColor(0.3f, 0.45f, 0.95f, 0.1f), VfxBlendMode.Additive, null,
            new VfxVec3(0f, 1.4f, 0f), new VfxVec3(90f, 0f, 0f), new VfxVec3(1.62f, 0.05f, 1.62f), quality: VfxQualityTier.Performance, easing: VfxGrowthEase.Linear, growthSeconds: 0.7f, fadeStyle: VfxMeshFadeStyle.Scale) with { ThemeSlot = VfxThemeSlot.Primary });
        // The rim particles orbit at EmitRadius 1.45, just inside the iris's 1.5 scale. Their gate
        // placement comes from the Transform attached in the with-expression below, not from a
        // SpawnOffset on the emitter.
        spec.Layers.Add(VfxCatalogBuilders.ParticleLayer("portal.rim.orbit", new ParticleEmitterSpec
        {
            Id = "portal.rim.orbit",
            MaskShape = VfxParticleMaskShape.PlasmaLobe,
            Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.PlasmaLobe),
            MotionPattern = ParticleMotionPattern.OrbitalCore,
            BlendMode = VfxBlendMode.Additive,
            Looping = true,
            SpawnRate = 6f,
            Count = 12,
            LifetimeMinSeconds = 0.9f,
            LifetimeMaxSeconds = 1.6f,
            SizeMin = 0.07f,
            SizeMax = 0.14f,
            EmitRadius = 1.45f,
            PositionJitter = new VfxVec3(0.1f, 0.1f, 0.06f),
            AnchorSpace = VfxAnchorSpace.LocalStick,
            ColorStops =
            {
                new VfxColorStop(0f, new VfxColor(0.5f, 0.74f, 1f, 0.6f)),
                new VfxColorStop(1f, new VfxColor(0.3f, 0.45f, 1f, 0f))
            }
        }, VfxLayerPriority.Core, VfxQualityTier.Performance) with
        {
            ThemeSlot = VfxThemeSlot.Primary,
            Transform = VfxCatalogBuilders.Transform(spawnOffset: new VfxVec3(0f, 1.4f, 0f), rotation: new VfxVec3(90f, 0f, 0f))
        });
        // Indraft motes spawn around the gate center with a 1.9/1.4/0.6 jitter. An attractor of
        // strength 2.2, falloff power 1.2, placed at that same center (0, 1.4, 0), pulls them
        // back, with drag 0.4. SpawnOffset and AttractorCenter must stay equal for the pull to aim
        // at the spawn center.
        spec.Layers.Add(VfxCatalogBuilders.ParticleLayer("portal.indraft", ParticleEmitterPresets.Mote("portal.indraft", 12) with
        {
            Looping = true,
            SpawnRate = 7f,
            LifetimeMinSeconds = 0.8f,
            LifetimeMaxSeconds = 1.4f,
            SpawnOffset = new VfxVec3(0f, 1.4f, 0f),
            PositionJitter = new VfxVec3(1.9f, 1.4f, 0.6f),
            VelocitySpread = new VfxVec3(0.1f, 0.1f, 0.1f),
            AttractorStrength = 2.2f,
            AttractorCenter = new VfxVec3(0f, 1.4f, 0f),
            AttractorFalloffPower = 1.2f,
            Drag = 0.4f,
            AnchorSpace = VfxAnchorSpace.LocalStick
        }, VfxLayerPriority.Important, VfxQualityTier.Balanced) with { ThemeSlot = VfxThemeSlot.Secondary });
        // The glyph lies on the ground at 0.05 with the "runeCircle" shape and a 1.3 XZ scale. It
        // requests the Balanced tier, while the other portal meshes request Performance. Its
        // timeline's first value is 0.1, while the iris and frame start at 0.
        spec.Layers.Add(VfxCatalogBuilders.MeshLayer("portal.glyph", VfxMeshKind.Disc, new VfxTimeline(0.1f, 9.5f, 0.6f, 0.7f), new VfxColor(0.6f, 0.8f, 1f, 0.4f), new VfxColor(0.2f, 0.35f, 0.85f, 0.05f), VfxBlendMode.Additive,
            VfxCatalogBuilders.WithParams(VfxCatalogBuilders.Shader("ForgeGroundSigilSdfShader", "ground-sigil", "Assets/Shaders/ForgeGroundSigilSdfShader.sdsl", ("shape", "runeCircle"), ("palette", "theme")), ("radius", 0.82f), ("innerRadius", 0.56f), ("edgeWidth", 0.06f), ("runeAmount", 12f), ("noiseAmount", 0.22f)),
            new VfxVec3(0f, 0.05f, 0f), scale: new VfxVec3(1.3f, 0.04f, 1.3f), quality: VfxQualityTier.Balanced, easing: VfxGrowthEase.Linear, growthSeconds: 0.6f, fadeStyle: VfxMeshFadeStyle.Scale) with { ThemeSlot = VfxThemeSlot.Primary });
        // The light sits 0.6 in front of the gate center. Its curve rises from 0.3 to full by
        // 0.08, holds around 0.75–0.8, then drops to 0.15 at the end, bracketing the open and
        // close events.
        spec.Layers.Add(VfxCatalogBuilders.LightLayer("portal.light", new VfxTimeline(0f, 9.7f, 0.6f, 0.6f), new VfxColor(0.65f, 0.82f, 1f, 1f), 2.8f, 10f, new VfxVec3(0f, 1.4f, 0.6f)) with { ThemeSlot = VfxThemeSlot.Primary, Light = new LightLayerSpec { Color = new VfxColor(0.65f, 0.82f, 1f, 1f), PeakIntensity = 2.8f, Radius = 10f, IntensityCurve = { new VfxFloatKey(0f, 0.3f), new VfxFloatKey(0.08f, 1f), new VfxFloatKey(0.5f, 0.75f), new VfxFloatKey(0.9f, 0.8f), new VfxFloatKey(1f, 0.15f) }, FlickerAmount = 0.06f } });
        // At the 10 s duration the three opening steps fire at 0.1, 0.4 and 0.7 s, raising
        // openAmount to 0.15, 0.55 and 1.0. Each SetParameter event carries a dictionary entry
        // keyed by parameter name, so the key must equal "openAmount" exactly.
        spec.Events.Add(new VfxTimedEventSpec { Id = "portal.open.a", NormalizedTime = 0.01f, Action = VfxEventAction.SetParameter, Parameters = { ["openAmount"] = VfxParameterValue.Float(0.15f) } });
        spec.Events.Add(new VfxTimedEventSpec { Id = "portal.open.b", NormalizedTime = 0.04f, Action = VfxEventAction.SetParameter, Parameters = { ["openAmount"] = VfxParameterValue.Float(0.55f) } });
        spec.Events.Add(new VfxTimedEventSpec { Id = "portal.open.c", NormalizedTime = 0.07f, Action = VfxEventAction.SetParameter, Parameters = { ["openAmount"] = VfxParameterValue.Float(1.0f) } });
        // Closing starts at 0.9 × 10 = 9.0 s with openAmount 0.6. The list stays in time order,
        // with the collapse spawn at 9.3 s placed between the two closing steps.
        spec.Events.Add(new VfxTimedEventSpec { Id = "portal.close.a", NormalizedTime = 0.9f, Action = VfxEventAction.SetParameter, Parameters = { ["openAmount"] = VfxParameterValue.Float(0.6f) } });
        // At 9.3 s this spawns child.portal.collapse, which PortalCollapse builds, offset to the
        // gate center (0, 1.4, 0) with magnitude 0.9.
        spec.Events.Add(new VfxTimedEventSpec { Id = "portal.collapse", NormalizedTime = 0.93f, Action = VfxEventAction.SpawnEffect, TargetEffectId = "child.portal.collapse", Offset = new VfxVec3(0f, 1.4f, 0f), Magnitude = 0.9f });
        // The last step, at 9.4 s, lowers openAmount to 0.15 rather than 0, and no later event in
        // the list changes it again.
        spec.Events.Add(new VfxTimedEventSpec { Id = "portal.close.b", NormalizedTime = 0.94f, Action = VfxEventAction.SetParameter, Parameters = { ["openAmount"] = VfxParameterValue.Float(0.15f) } });
        return spec;
    }

    /// <summary>
    /// Builds the 1.1-second implosion payload: glow motes pulled inward, a Star-masked shockwave
    /// ring, a sphere flash and a light. Like the other child payloads, its only parameter is the
    /// theme and none of its layers carry controls.
    /// </summary>
    private static VfxEffectSpec PortalCollapse()
    {
        var spec = new VfxEffectSpec
        {
            Id = "child.portal.collapse",
            Category = "child.payload",
            DurationSeconds = 1.1f,
            QualityTier = VfxQualityTier.Quality,
            Budget = VfxBudgetSpec.CombatOneShot,
            PrimaryColor = new VfxColor(0.62f, 0.82f, 1.0f, 0.9f),
            SecondaryColor = new VfxColor(0.36f, 0.54f, 0.96f, 0.6f),
            Parameters = { ThemeParam(VfxTheme.Arcane) }
        };
        // The implosion uses InverseGaussian spawn placement with a wide 1.2/1.2/0.5 jitter and a
        // strong attractor (strength 6, falloff power 1). Unlike portal.indraft, it sets no
        // AttractorCenter. The size curve shrinks from 1 to 0.4 over each particle's life.
        spec.Layers.Add(VfxCatalogBuilders.ParticleLayer("collapse.implode", new ParticleEmitterSpec { Id = "collapse.implode", MaskShape = VfxParticleMaskShape.GlowOrb, Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.GlowOrb), BlendMode = VfxBlendMode.Additive, Count = 26, LifetimeMinSeconds = 0.4f, LifetimeMaxSeconds = 0.7f, SizeMin = 0.1f, SizeMax = 0.22f, SpawnDistribution = VfxSpawnDistribution.InverseGaussian, PositionJitter = new VfxVec3(1.2f, 1.2f, 0.5f), VelocitySpread = new VfxVec3(0.1f, 0.1f, 0.1f), AttractorStrength = 6f, AttractorFalloffPower = 1f, AnchorSpace = VfxAnchorSpace.LocalStick, ColorStops = { new VfxColorStop(0f, new VfxColor(0.75f, 0.90f, 1f, 0.85f)), new VfxColorStop(1f, new VfxColor(0.3f, 0.45f, 1f, 0f)) }, SizeCurve = { new VfxFloatKey(0f, 1f), new VfxFloatKey(1f, 0.4f) } }, VfxLayerPriority.Core, VfxQualityTier.Performance) with { ThemeSlot = VfxThemeSlot.Primary });
        // Six Star-masked particles use the ShockwaveVector pattern with no velocity settings of
        // their own, like BoltImpact's impact.ring but fewer and larger.
        spec.Layers.Add(VfxCatalogBuilders.ParticleLayer("collapse.ring", new ParticleEmitterSpec { Id = "collapse.ring", MaskShape = VfxParticleMaskShape.Star, Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.Star), MotionPattern = ParticleMotionPattern.ShockwaveVector, BlendMode = VfxBlendMode.Additive, Count = 6, LifetimeMinSeconds = 0.3f, LifetimeMaxSeconds = 0.45f, SizeMin = 0.15f, SizeMax = 0.3f, ColorStops = { new VfxColorStop(0f, new VfxColor(0.8f, 0.9f, 1f, 0.6f)), new VfxColorStop(1f, new VfxColor(0.35f, 0.5f, 1f, 0f)) } }, VfxLayerPriority.Important, VfxQualityTier.Performance) with { ThemeSlot = VfxThemeSlot.Primary });
        // The flash's timeline begins at 0.55, later than the light's 0.4. Its 0.6 sphere scale is
        // slightly larger than BoltImpact's 0.5 flash.
        spec.Layers.Add(VfxCatalogBuilders.MeshLayer("collapse.flash", VfxMeshKind.Sphere, new VfxTimeline(0.55f, 0.45f, 0.02f, 0.3f), new VfxColor(0.9f, 0.96f, 1f, 0.85f), new VfxColor(0.4f, 0.55f, 1f, 0f), VfxBlendMode.Additive, null, null, null, new VfxVec3(0.6f, 0.6f, 0.6f), quality: VfxQualityTier.Performance, easing: VfxGrowthEase.EaseOutExpo, growthSeconds: 0f, fadeStyle: VfxMeshFadeStyle.Scale) with { ThemeSlot = VfxThemeSlot.Primary });
        // The curve climbs from 0.2 to 1.4 at 0.3 of its range and then falls to 0. The light sits
        // at the spawn origin, with no lift.
        spec.Layers.Add(VfxCatalogBuilders.LightLayer("collapse.light", new VfxTimeline(0.4f, 0.7f, 0.05f, 0.5f), new VfxColor(0.75f, 0.88f, 1f, 1f), 4.5f, 12f, new VfxVec3(0f, 0f, 0f)) with { ThemeSlot = VfxThemeSlot.Primary, Light = new LightLayerSpec { Color = new VfxColor(0.75f, 0.88f, 1f, 1f), PeakIntensity = 4.5f, Radius = 12f, IntensityCurve = { new VfxFloatKey(0f, 0.2f), new VfxFloatKey(0.3f, 1.4f), new VfxFloatKey(1f, 0f) } } });
        return spec;
    }

    /// <summary>
    /// Builds the 6-second cinematic meteor barrage: a dark omen disc, five ground warning discs,
    /// falling cinders, a long light, and five events that each spawn child.starfall.meteor at an
    /// offset. Each warning disc sits at the same XZ position as one meteor event and shares its
    /// MinLevel. The fourth pair therefore appears only from level 3 and the fifth from level 4.
    /// Moving an impact point means editing both the disc and the event.
    /// </summary>
    private static VfxEffectSpec StarfallBarrage()
    {
        var spec = new VfxEffectSpec { Id = "hero.starfall.barrage" };
        spec.Category = "hero.boss";
        spec.DurationSeconds = 6.0f;
        spec.QualityTier = VfxQualityTier.Cinematic;
        spec.Budget = VfxBudgetSpec.Cinematic;
        spec.PaletteId = "theme-driven";
        spec.PrimaryColor = new VfxColor(1f, 0.74f, 0.3f, 0.9f);
        spec.SecondaryColor = new VfxColor(0.95f, 0.36f, 0.12f, 0.6f);
        // The IntensityScale values in this class are 1.5 here and on the charred detonation, 1.4
        // on the backdraft and 1.3 on the cinder shockfront. All other specs leave it unset.
        spec.IntensityScale = 1.5f;
        spec.Parameters.Add(ThemeParam(VfxTheme.Fire));
        spec.Parameters.Add(VfxCatalogBuilders.PowerParam(1f, 0.3f, 2.5f));
        spec.Levels = new VfxLevelSpec();
        // The omen uses Multiply blending, a 4.5 XZ scale and the "scorch" palette. It is the only
        // barrage layer without a ThemeSlot; the warning discs use the "theme" palette and the
        // Primary slot.
        spec.Layers.Add(VfxCatalogBuilders.MeshLayer("starfall.omen", VfxMeshKind.Disc, new VfxTimeline(0f, 5.5f, 0.8f, 1f), new VfxColor(0.28f, 0.22f, 0.20f, 0.5f), new VfxColor(0.5f, 0.45f, 0.42f, 0.25f), VfxBlendMode.Multiply, VfxCatalogBuilders.WithParams(VfxCatalogBuilders.Shader("ForgeGroundSigilSdfShader", "ground-sigil", "Assets/Shaders/ForgeGroundSigilSdfShader.sdsl", ("shape", "crackDisc"), ("palette", "scorch")), ("radius", 0.72f), ("edgeWidth", 0.26f), ("crackAmount", 0.45f), ("noiseAmount", 0.5f)), new VfxVec3(0f, 0.02f, 0f), scale: new VfxVec3(4.5f, 0.04f, 4.5f), quality: VfxQualityTier.Performance, easing: VfxGrowthEase.Linear, growthSeconds: 0f, fadeStyle: VfxMeshFadeStyle.Alpha, groundConform: true));
        // Warning A matches meteor.a's offset (0, 0). Its first timeline value, 0.05, comes before
        // that meteor's 0.48 s spawn. Its y of 0.055 keeps each warning just above the omen's
        // 0.02.
        spec.Layers.Add(VfxCatalogBuilders.MeshLayer("starfall.warning.a", VfxMeshKind.Disc, new VfxTimeline(0.05f, 0.9f, 0.30f, 0.15f), new VfxColor(1f, 0.6f, 0.2f, 0.5f), VfxColor.Transparent, VfxBlendMode.Additive, VfxCatalogBuilders.WithParams(VfxCatalogBuilders.Shader("ForgeGroundSigilSdfShader", "ground-sigil", "Assets/Shaders/ForgeGroundSigilSdfShader.sdsl", ("shape", "crackDisc"), ("palette", "theme")), ("radius", 0.84f), ("edgeWidth", 0.09f), ("crackAmount", 0.75f), ("noiseAmount", 0.30f)), new VfxVec3(0f, 0.055f, 0f), scale: new VfxVec3(1.1f, 0.04f, 1.1f), quality: VfxQualityTier.Performance, easing: VfxGrowthEase.Linear, growthSeconds: 0f, fadeStyle: VfxMeshFadeStyle.Alpha, groundConform: true) with { ThemeSlot = VfxThemeSlot.Primary });
        // Warning B matches meteor.b at (2.2, 1.4). The first timeline values of B through E (0.9,
        // 1.85, 2.85, 3.85) each come about 0.42 to 0.47 before their meteors spawn at 1.32, 2.28,
        // 3.3 and 4.32 s.
        spec.Layers.Add(VfxCatalogBuilders.MeshLayer("starfall.warning.b", VfxMeshKind.Disc, new VfxTimeline(0.9f, 0.9f, 0.30f, 0.15f), new VfxColor(1f, 0.6f, 0.2f, 0.5f), VfxColor.Transparent, VfxBlendMode.Additive, VfxCatalogBuilders.WithParams(VfxCatalogBuilders.Shader("ForgeGroundSigilSdfShader", "ground-sigil", "Assets/Shaders/ForgeGroundSigilSdfShader.sdsl", ("shape", "crackDisc"), ("palette", "theme")), ("radius", 0.84f), ("edgeWidth", 0.09f), ("crackAmount", 0.75f), ("noiseAmount", 0.30f)), new VfxVec3(2.2f, 0.055f, 1.4f), scale: new VfxVec3(1.1f, 0.04f, 1.1f), quality: VfxQualityTier.Performance, easing: VfxGrowthEase.Linear, growthSeconds: 0f, fadeStyle: VfxMeshFadeStyle.Alpha, groundConform: true) with { ThemeSlot = VfxThemeSlot.Primary });
        // Warning C matches meteor.c at (-1.8, 0.8). Apart from position and start, all five
        // warnings pass identical arguments.
        spec.Layers.Add(VfxCatalogBuilders.MeshLayer("starfall.warning.c", VfxMeshKind.Disc, new VfxTimeline(1.85f, 0.9f, 0.30f, 0.15f), new VfxColor(1f, 0.6f, 0.2f, 0.5f), VfxColor.Transparent, VfxBlendMode.Additive, VfxCatalogBuilders.WithParams(VfxCatalogBuilders.Shader("ForgeGroundSigilSdfShader", "ground-sigil", "Assets/Shaders/ForgeGroundSigilSdfShader.sdsl", ("shape", "crackDisc"), ("palette", "theme")), ("radius", 0.84f), ("edgeWidth", 0.09f), ("crackAmount", 0.75f), ("noiseAmount", 0.30f)), new VfxVec3(-1.8f, 0.055f, 0.8f), scale: new VfxVec3(1.1f, 0.04f, 1.1f), quality: VfxQualityTier.Performance, easing: VfxGrowthEase.Linear, growthSeconds: 0f, fadeStyle: VfxMeshFadeStyle.Alpha, groundConform: true) with { ThemeSlot = VfxThemeSlot.Primary });
        // Warning D matches meteor.d at (1.1, -1.9), and both carry MinLevel 3, so disc and meteor
        // appear together.
        spec.Layers.Add(VfxCatalogBuilders.MeshLayer("starfall.warning.d", VfxMeshKind.Disc, new VfxTimeline(2.85f, 0.9f, 0.30f, 0.15f), new VfxColor(1f, 0.6f, 0.2f, 0.5f), VfxColor.Transparent, VfxBlendMode.Additive, VfxCatalogBuilders.WithParams(VfxCatalogBuilders.Shader("ForgeGroundSigilSdfShader", "ground-sigil", "Assets/Shaders/ForgeGroundSigilSdfShader.sdsl", ("shape", "crackDisc"), ("palette", "theme")), ("radius", 0.84f), ("edgeWidth", 0.09f), ("crackAmount", 0.75f), ("noiseAmount", 0.30f)), new VfxVec3(1.1f, 0.055f, -1.9f), scale: new VfxVec3(1.1f, 0.04f, 1.1f), quality: VfxQualityTier.Performance, easing: VfxGrowthEase.Linear, growthSeconds: 0f, fadeStyle: VfxMeshFadeStyle.Alpha, groundConform: true) with { ThemeSlot = VfxThemeSlot.Primary, MinLevel = 3 });
        // Warning E matches meteor.e at (-0.9, -1.3), and both carry MinLevel 4.
        spec.Layers.Add(VfxCatalogBuilders.MeshLayer("starfall.warning.e", VfxMeshKind.Disc, new VfxTimeline(3.85f, 0.9f, 0.30f, 0.15f), new VfxColor(1f, 0.6f, 0.2f, 0.5f), VfxColor.Transparent, VfxBlendMode.Additive, VfxCatalogBuilders.WithParams(VfxCatalogBuilders.Shader("ForgeGroundSigilSdfShader", "ground-sigil", "Assets/Shaders/ForgeGroundSigilSdfShader.sdsl", ("shape", "crackDisc"), ("palette", "theme")), ("radius", 0.84f), ("edgeWidth", 0.09f), ("crackAmount", 0.75f), ("noiseAmount", 0.30f)), new VfxVec3(-0.9f, 0.055f, -1.3f), scale: new VfxVec3(1.1f, 0.04f, 1.1f), quality: VfxQualityTier.Performance, easing: VfxGrowthEase.Linear, growthSeconds: 0f, fadeStyle: VfxMeshFadeStyle.Alpha, groundConform: true) with { ThemeSlot = VfxThemeSlot.Primary, MinLevel = 4 });
        // Looping cinders start 4 units up with a 3/0.5/3 jitter and fall under GravityY -2 with
        // turbulence 0.4. This is the only barrage layer that requests the Quality tier.
        spec.Layers.Add(VfxCatalogBuilders.ParticleLayer("starfall.cinders", ParticleEmitterPresets.Spark("starfall.cinders", 12) with { Looping = true, SpawnRate = 5f, LifetimeMinSeconds = 1.2f, LifetimeMaxSeconds = 2.2f, GravityY = -2.0f, SpawnOffset = new VfxVec3(0f, 4.0f, 0f), PositionJitter = new VfxVec3(3f, 0.5f, 3f), VelocitySpread = new VfxVec3(0.2f, 0.3f, 0.2f), TurbulenceStrength = 0.4f }, VfxLayerPriority.Accent, VfxQualityTier.Quality) with { ThemeSlot = VfxThemeSlot.Secondary });
        // The curve holds 1.1 at knots 0.24, 0.40, 0.57 and 0.74, each about 0.02 after the
        // normalized times of meteor events b through e (0.22, 0.38, 0.55, 0.72). It rises from
        // 0.3 at the start and falls to 0.15 at the end. The power control targets intensity and
        // radius together.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.LightLayer("starfall.light", new VfxTimeline(0f, 5.8f, 0.3f, 0.8f), new VfxColor(1f, 0.62f, 0.24f, 1f), 3.0f, 20f, new VfxVec3(0f, 1.5f, 0f)) with { ThemeSlot = VfxThemeSlot.Primary, Light = new LightLayerSpec { Color = new VfxColor(1f, 0.62f, 0.24f, 1f), PeakIntensity = 3.0f, Radius = 20f, IntensityCurve = { new VfxFloatKey(0f, 0.3f), new VfxFloatKey(0.1f, 1f), new VfxFloatKey(0.24f, 1.1f), new VfxFloatKey(0.40f, 1.1f), new VfxFloatKey(0.57f, 1.1f), new VfxFloatKey(0.74f, 1.1f), new VfxFloatKey(1f, 0.15f) }, FlickerAmount = 0.15f } }, VfxCatalogBuilders.Control("power", VfxControlTarget.LightIntensity | VfxControlTarget.LightRadius, 0.6f, 0.4f, 2.2f)));
        // Five meteors spawn at 0.08, 0.22, 0.38, 0.55 and 0.72 of 6 s, that is at 0.48, 1.32,
        // 2.28, 3.3 and 4.32 s, with magnitudes 1, 0.85, 1.1, 0.9 and 1.2. Each offset's y is 0
        // because the meteor's own layers start high above their origin.
        spec.Events.Add(new VfxTimedEventSpec { Id = "starfall.meteor.a", NormalizedTime = 0.08f, Action = VfxEventAction.SpawnEffect, TargetEffectId = "child.starfall.meteor", Offset = new VfxVec3(0f, 0f, 0f), Magnitude = 1f });
        spec.Events.Add(new VfxTimedEventSpec { Id = "starfall.meteor.b", NormalizedTime = 0.22f, Action = VfxEventAction.SpawnEffect, TargetEffectId = "child.starfall.meteor", Offset = new VfxVec3(2.2f, 0f, 1.4f), Magnitude = 0.85f });
        spec.Events.Add(new VfxTimedEventSpec { Id = "starfall.meteor.c", NormalizedTime = 0.38f, Action = VfxEventAction.SpawnEffect, TargetEffectId = "child.starfall.meteor", Offset = new VfxVec3(-1.8f, 0f, 0.8f), Magnitude = 1.1f });
        // MinLevel 3 drops meteor D below level 3, matching the gate on warning D.
        spec.Events.Add(new VfxTimedEventSpec { Id = "starfall.meteor.d", NormalizedTime = 0.55f, Action = VfxEventAction.SpawnEffect, TargetEffectId = "child.starfall.meteor", Offset = new VfxVec3(1.1f, 0f, -1.9f), Magnitude = 0.9f, MinLevel = 3 });
        // MinLevel 4 drops meteor E below level 4, matching the gate on warning E.
        spec.Events.Add(new VfxTimedEventSpec { Id = "starfall.meteor.e", NormalizedTime = 0.72f, Action = VfxEventAction.SpawnEffect, TargetEffectId = "child.starfall.meteor", Offset = new VfxVec3(-0.9f, 0f, -1.3f), Magnitude = 1.2f, MinLevel = 4 });
        return spec;
    }

    /// <summary>
    /// Builds one 1.7-second meteor strike. A flame head and a spark tail fall from high up on the
    /// negative x side, a beam mesh lies along their path, and a scorch disc and a light follow,
    /// plus a contact ring at level 4. At 0.30 of its life it spawns child.blast.core and shakes
    /// the camera. It adds power and radius parameters, and its level overrides raise multipliers
    /// from key 2.
    /// </summary>
    private static VfxEffectSpec StarfallMeteor()
    {
        var spec = new VfxEffectSpec { Id = "child.starfall.meteor" };
        spec.Category = "child.payload";
        spec.DurationSeconds = 1.7f;
        spec.QualityTier = VfxQualityTier.Quality;
        spec.Budget = VfxBudgetSpec.CombatOneShot;
        spec.PrimaryColor = new VfxColor(1f, 0.74f, 0.3f, 0.9f);
        spec.SecondaryColor = new VfxColor(0.95f, 0.36f, 0.12f, 0.6f);
        spec.Parameters.Add(ThemeParam(VfxTheme.Fire));
        spec.Parameters.Add(VfxCatalogBuilders.PowerParam(1f, 0.3f, 2.5f));
        // Used with the same (1, 0.3, 3) arguments here and in the three charred-ember effects.
        // AreaImpact instead declares its radius with FloatParam up to 9.
        spec.Parameters.Add(VfxCatalogBuilders.RadiusParam(1f, 0.3f, 3f));
        // Overrides are keyed 0 through 3 with five multipliers each. Keys 0 and 1 are all ones.
        // Key 2 raises the first, second and fourth values to 1.45, 1.35 and 1.6, and key 3 raises
        // them to 2.2, 1.9 and 2.5. The third and fifth stay at 1 throughout. Index initializers
        // call the indexer setter once per key.
        spec.Levels = new VfxLevelSpec
        {
            Overrides =
            {
                [0] = new VfxLevelMultipliers(1f, 1f, 1f, 1f, 1f),
                [1] = new VfxLevelMultipliers(1f, 1f, 1f, 1f, 1f),
                [2] = new VfxLevelMultipliers(1.45f, 1.35f, 1f, 1.6f, 1f),
                [3] = new VfxLevelMultipliers(2.2f, 1.9f, 1f, 2.5f, 1f),
            },
        };
        // Head particles start at (-1.1, 6.84, 0) and move at (3, -19.8, 0). Ignoring jitter and
        // turbulence, they cover the 6.84 height in 6.84 / 19.8 ≈ 0.35 s and drift 3 × 0.35 ≈ 1.04
        // in x, arriving near the origin where the scorch lies. Their 0.28–0.55 s lifetimes
        // bracket that 0.35 s. Blending is alpha-premultiplied with AlphaAdditive 0.3.
        spec.Layers.Add(VfxCatalogBuilders.ParticleLayer("meteor.head", new ParticleEmitterSpec
        {
            Id = "meteor.head", MaskShape = VfxParticleMaskShape.FlameTongue, Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.FlameTongue), MotionPattern = ParticleMotionPattern.DirectionalStreak, BlendMode = VfxBlendMode.AlphaPremultiplied, AlphaAdditive = 0.3f, Count = 22, LifetimeMinSeconds = 0.28f, LifetimeMaxSeconds = 0.55f, SizeMin = 0.22f, SizeMax = 0.50f, SpawnOffset = new VfxVec3(-1.1f, 6.84f, 0f), PositionJitter = new VfxVec3(0.25f, 0.63f, 0.25f), VelocityBase = new VfxVec3(3.0f, -19.8f, 0f), VelocitySpread = new VfxVec3(0.5f, 2.16f, 0.5f), SpeedVariance = 0.4f, TurbulenceStrength = 0.5f, ColorStops = { new VfxColorStop(0f, new VfxColor(1f, 0.85f, 0.45f, 0.95f)), new VfxColorStop(1f, new VfxColor(0.85f, 0.24f, 0.04f, 0f)) }, SizeCurve = { new VfxFloatKey(0f, 0.9f), new VfxFloatKey(1f, 0.4f) }
        }, VfxLayerPriority.Core, VfxQualityTier.Performance) with { ThemeSlot = VfxThemeSlot.Primary });
        // The tail shares the head's start but moves at (2.8, -18): 6.84 / 18 ≈ 0.38 s to the
        // ground, drifting 2.8 × 0.38 ≈ 1.06 in x. GravityY 0 overrides the preset, so no downward
        // acceleration is added.
        spec.Layers.Add(VfxCatalogBuilders.ParticleLayer("meteor.tail", ParticleEmitterPresets.Spark("meteor.tail", 16) with { MotionPattern = ParticleMotionPattern.DirectionalStreak, LifetimeMinSeconds = 0.3f, LifetimeMaxSeconds = 0.7f, SpawnOffset = new VfxVec3(-1.1f, 6.84f, 0f), PositionJitter = new VfxVec3(0.25f, 0.72f, 0.25f), VelocityBase = new VfxVec3(2.8f, -18f, 0f), GravityY = 0f }, VfxLayerPriority.Important, VfxQualityTier.Performance) with { ThemeSlot = VfxThemeSlot.Secondary });
        // The beam sits at (-0.55, 3.42, 0), exactly half the head's start point, which is the
        // midpoint of the path to the origin. Its y scale of 6.93 equals that path's length:
        // √(1.1² + 6.84²) = √48 ≈ 6.93. The 15.8 z value in the rotation slot is passed as given.
        // Changing the start point means recomputing the midpoint and the length. Power targets
        // ScaleXz only.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.MeshLayer("meteor.streak", VfxMeshKind.Beam, new VfxTimeline(0f, 0.5f, 0.03f, 0.28f), new VfxColor(1f, 0.7f, 0.3f, 0.85f), new VfxColor(1f, 0.3f, 0.06f, 0.08f), VfxBlendMode.Additive, VfxCatalogBuilders.Shader("ForgeBeamCoreShader", "beam", "Assets/Shaders/ForgeBeamCoreShader.sdsl", ("role", "meteor-trail")), new VfxVec3(-0.55f, 3.42f, 0f), new VfxVec3(0f, 0f, 15.8f), new VfxVec3(0.12f, 6.93f, 0.12f), quality: VfxQualityTier.Performance, easing: VfxGrowthEase.Linear, growthSeconds: 0f, fadeStyle: VfxMeshFadeStyle.Scale) with { ThemeSlot = VfxThemeSlot.Primary }, VfxCatalogBuilders.Control("power", VfxControlTarget.ScaleXz, 0.5f, 0.6f, 2f)));
        // The scorch's first timeline value, 0.5, matches the impact event at 0.30 × 1.7 = 0.51 s.
        // Both controls target ScaleXz: radius with 1, 0.35 to 3, and power with 0.3, 0.7 to 1.8.
        // It uses the "scorch" palette and carries no ThemeSlot.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.MeshLayer("meteor.scorch", VfxMeshKind.Disc, new VfxTimeline(0.5f, 1.15f, 0.08f, 0.8f), new VfxColor(0.3f, 0.18f, 0.1f, 0.8f), new VfxColor(0.6f, 0.5f, 0.42f, 0.35f), VfxBlendMode.Multiply, VfxCatalogBuilders.WithParams(VfxCatalogBuilders.Shader("ForgeGroundSigilSdfShader", "ground-sigil", "Assets/Shaders/ForgeGroundSigilSdfShader.sdsl", ("shape", "crackDisc"), ("palette", "scorch")), ("radius", 0.86f), ("edgeWidth", 0.1f), ("crackAmount", 0.85f), ("noiseAmount", 0.34f)), new VfxVec3(0f, 0.02f, 0f), scale: new VfxVec3(1.6f, 0.03f, 1.6f), quality: VfxQualityTier.Balanced, easing: VfxGrowthEase.Linear, growthSeconds: 0f, fadeStyle: VfxMeshFadeStyle.Alpha, groundConform: true), VfxCatalogBuilders.Control("radius", VfxControlTarget.ScaleXz, 1f, 0.35f, 3f), VfxCatalogBuilders.Control("power", VfxControlTarget.ScaleXz, 0.3f, 0.7f, 1.8f)));
        // The curve dips to 0.15 at 0.26, spikes to 1.6 at 0.32 just after the 0.30 impact time,
        // then falls through 0.5 to 0. EndColor shifts the light toward deep red. Power targets
        // intensity and radius, and the radius parameter targets the radius as well, so two
        // controls touch LightRadius.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.LightLayer("meteor.light", new VfxTimeline(0f, 1.5f, 0.02f, 0.7f), new VfxColor(1f, 0.6f, 0.22f, 1f), 5f, 16f, new VfxVec3(0f, 0.8f, 0f)) with { ThemeSlot = VfxThemeSlot.Primary, Light = new LightLayerSpec { Color = new VfxColor(1f, 0.6f, 0.22f, 1f), PeakIntensity = 5f, Radius = 16f, IntensityCurve = { new VfxFloatKey(0f, 0.2f), new VfxFloatKey(0.26f, 0.15f), new VfxFloatKey(0.32f, 1.6f), new VfxFloatKey(0.55f, 0.5f), new VfxFloatKey(1f, 0f) }, FlickerAmount = 0.15f, EndColor = new VfxColor(0.8f, 0.24f, 0.06f, 1f) } }, VfxCatalogBuilders.Control("power", VfxControlTarget.LightIntensity | VfxControlTarget.LightRadius, 0.6f, 0.4f, 2.4f), VfxCatalogBuilders.Control("radius", VfxControlTarget.LightRadius, 0.5f, 0.5f, 2.2f)));
        // The ring appears only from level 4 and is tagged Beat Contact. Its timeline starts at
        // 0.5 like the scorch, and it sits at 0.065, above the scorch's 0.02. Priority Important
        // is applied in the with-expression. Radius and power both target ScaleXz, as on the
        // scorch but with different numbers.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.MeshLayer("meteor.heavy.ring", VfxMeshKind.Ring, new VfxTimeline(0.5f, 0.32f, 0.02f, 0.2f), new VfxColor(1f, 0.68f, 0.24f, 0.72f), VfxColor.Transparent, VfxBlendMode.Additive, null, new VfxVec3(0f, 0.065f, 0f), scale: new VfxVec3(1f, 0.022f, 1f), quality: VfxQualityTier.Performance, easing: VfxGrowthEase.EaseOutExpo, growthSeconds: 0.12f, fadeStyle: VfxMeshFadeStyle.Scale) with { Beat = VfxBeatKind.Contact, Priority = VfxLayerPriority.Important, ThemeSlot = VfxThemeSlot.Primary, MinLevel = 4 }, VfxCatalogBuilders.Control("radius", VfxControlTarget.ScaleXz, 1f, 0.35f, 3f), VfxCatalogBuilders.Control("power", VfxControlTarget.ScaleXz, 0.25f, 0.8f, 1.8f)));
        // Fires at 0.30 × 1.7 = 0.51 s, spawning child.blast.core at the meteor's own origin, the
        // point the head and tail head toward.
        spec.Events.Add(new VfxTimedEventSpec { Id = "meteor.impact", NormalizedTime = 0.30f, Action = VfxEventAction.SpawnEffect, TargetEffectId = "child.blast.core", Magnitude = 1f });
        // Shares the impact's 0.51 s time. Magnitude 1.6 is the base shake at every level.
        spec.Events.Add(new VfxTimedEventSpec { Id = "meteor.shake", NormalizedTime = 0.30f, Action = VfxEventAction.CameraShake, Magnitude = 1.6f });
        // At level 4 and above, a second, stronger shake of magnitude 2.6 follows at 0.31 × 1.7 ≈
        // 0.53 s, on top of the base shake.
        spec.Events.Add(new VfxTimedEventSpec { Id = "meteor.shake.heavy", NormalizedTime = 0.31f, Action = VfxEventAction.CameraShake, Magnitude = 2.6f, MinLevel = 4 });
        return spec;
    }

    /// <summary>
    /// Builds a 3.2-second cinematic fire detonation: a smoke-curl dust ring, upward ember streaks
    /// under strong gravity, a delayed smoke column and a scorch disc, plus an early
    /// child.blast.core spawn and a later child.smolder.aftermath spawn. An Intent block records
    /// its purpose, importance and a 0.12 s peak. Levels come from EscalatingLevels. It is the only
    /// spec here with a smoke parameter.
    /// </summary>
    private static VfxEffectSpec CharredDetonation()
    {
        var spec = new VfxEffectSpec
        {
            Id = "hero.charred.detonation", Category = "hero.fire",
            DurationSeconds = 3.2f, QualityTier = VfxQualityTier.Cinematic, Budget = VfxBudgetSpec.Cinematic,
            PaletteId = "charred-ember",
            PrimaryColor = new VfxColor(1f, 0.56f, 0.14f, 0.95f), SecondaryColor = new VfxColor(0.30f, 0.05f, 0.02f, 0.6f),
            IntensityScale = 1.5f,
            Intent = new VfxEffectIntentSpec { Purpose = "Fire detonation with a real black register — silhouetted debris, occluding soot, shadowed air", Importance = VfxImportanceTier.EliteSkill, PrimaryShape = "fireball over a racing dust ring", PeakSeconds = 0.12f }
        };
        spec.Parameters.Add(ThemeParam(VfxTheme.Fire));
        spec.Parameters.Add(VfxCatalogBuilders.PowerParam(1f, 0.3f, 2.5f));
        spec.Parameters.Add(VfxCatalogBuilders.RadiusParam(1f, 0.3f, 3f));
        // The smoke parameter's lower bound is 0, unlike the power and radius bounds of 0.3. The
        // smoke control's own numbers are 1.0, 0.1 and 2.5.
        spec.Parameters.Add(VfxCatalogBuilders.SmokeParam(1f, 0f, 2.5f));
        // EscalatingLevels is shared with BackdraftVortex and CinderShockfront. StarfallMeteor
        // builds its overrides by hand instead.
        spec.Levels = VfxCatalogBuilders.EscalatingLevels();
        // No ThemeSlot is set, unlike the embers. After a 0.05 s delay the dust spreads in a
        // ShockwaveVector ring from EmitRadius 0.5 with drag 1.4, and its size curve grows from
        // 0.5 to 1.3. A single radius control covers size, velocity and jitter.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("charred.dustring", new ParticleEmitterSpec
        {
            Id = "charred.dustring", MaskShape = VfxParticleMaskShape.SmokeCurl, Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.SmokeCurl), MotionPattern = ParticleMotionPattern.ShockwaveVector,
            BlendMode = VfxBlendMode.AlphaPremultiplied, DelaySeconds = 0.05f, Count = 20, LifetimeMinSeconds = 0.4f, LifetimeMaxSeconds = 0.8f, SizeMin = 0.30f, SizeMax = 0.60f,
            SpawnOffset = new VfxVec3(0f, 0.12f, 0f), EmitRadius = 0.5f, Drag = 1.4f,
            ColorStops =
            [
                new VfxColorStop(0, new VfxColor(0.55f, 0.44f, 0.40f, 0.40f)),
                new VfxColorStop(0.5f, new VfxColor(0.34f, 0.27f, 0.25f, 0.22f)),
                new VfxColorStop(1, VfxColor.Transparent)
            ],
            SizeCurve = { new VfxFloatKey(0f, 0.5f), new VfxFloatKey(0.4f, 1f), new VfxFloatKey(1f, 1.3f) }
        }, VfxLayerPriority.Important, VfxQualityTier.Performance), VfxCatalogBuilders.Control("radius", VfxControlTarget.ParticleSize | VfxControlTarget.ParticleVelocity | VfxControlTarget.ParticleJitter, 0.9f, 0.4f, 3f)));
        // Embers launch upward at 6.5 with a 2.4/2/2.4 spread against GravityY -9.5. Fired
        // straight up at base speed and ignoring drag, one peaks after 6.5 / 9.5 ≈ 0.68 s, inside
        // the 0.8–1.6 s lifetime. TemperatureRamp(1, 0.9, 5) replaces ColorStops wholesale.
        // VelocityAligned with stretch 2 ties each particle's shape to its velocity.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("charred.embers", new ParticleEmitterSpec
        {
            Id = "charred.embers", MaskShape = VfxParticleMaskShape.EmberStreak, Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.EmberStreak), BlendMode = VfxBlendMode.Additive,
            DelaySeconds = 0.04f, Count = 18, LifetimeMinSeconds = 0.8f, LifetimeMaxSeconds = 1.6f, SizeMin = 0.09f, SizeMax = 0.20f,
            SpawnOffset = new VfxVec3(0f, 0.5f, 0f), PositionJitter = new VfxVec3(0.25f, 0.2f, 0.25f), VelocityBase = new VfxVec3(0f, 6.5f, 0f), VelocitySpread = new VfxVec3(2.4f, 2f, 2.4f),
            SpeedVariance = 0.6f, GravityY = -9.5f, Drag = 0.4f, ShapeKind = VfxParticleShapeKind.VelocityAligned, VelocityStretchFactor = 2f, ColorStops = VfxColorMath.TemperatureRamp(1f, 0.9f, 5)
        }, VfxLayerPriority.Core, VfxQualityTier.Performance) with { Beat = VfxBeatKind.DirectionalBurst, ThemeSlot = VfxThemeSlot.Primary }, VfxCatalogBuilders.Control("power", VfxControlTarget.ParticleCount | VfxControlTarget.ParticleVelocity | VfxControlTarget.ParticleEmissionGain, 0.7f, 0.3f, 2.4f)));
        // The column waits 0.5 s, then rises at 1.3 with turbulence 0.35 while its size grows from
        // 0.6 to 1.4. The first color stop has alpha 0, so each puff fades in. Only the smoke
        // parameter drives it, across count, size and emission gain.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("charred.column.smoke", new ParticleEmitterSpec
        {
            Id = "charred.column.smoke", MaskShape = VfxParticleMaskShape.Smoke, Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.Smoke), BlendMode = VfxBlendMode.AlphaPremultiplied, AlphaAdditive = 0f,
            DelaySeconds = 0.5f, Count = 16, LifetimeMinSeconds = 1.4f, LifetimeMaxSeconds = 2.6f, SizeMin = 0.50f, SizeMax = 1.10f,
            SpawnOffset = new VfxVec3(0f, 0.8f, 0f), PositionJitter = new VfxVec3(0.35f, 0.3f, 0.35f), VelocityBase = new VfxVec3(0f, 1.3f, 0f), VelocitySpread = new VfxVec3(0.3f, 0.5f, 0.3f), Drag = 0.6f,
            TurbulenceStrength = 0.35f,
            ColorStops =
            [
                new VfxColorStop(0.00f, new VfxColor(0.62f, 0.48f, 0.52f, 0.0f)),
                new VfxColorStop(0.25f, new VfxColor(0.50f, 0.40f, 0.44f, 0.50f)),
                new VfxColorStop(0.65f, new VfxColor(0.26f, 0.21f, 0.24f, 0.40f)),
                new VfxColorStop(1.00f, VfxColor.Transparent)
            ],
            SizeCurve = { new VfxFloatKey(0, 0.6f), new VfxFloatKey(0.5f, 1.1f), new VfxFloatKey(1f, 1.4f) }
        }, VfxLayerPriority.Accent, VfxQualityTier.Balanced), VfxCatalogBuilders.Control("smoke", VfxControlTarget.ParticleCount | VfxControlTarget.ParticleSize | VfxControlTarget.ParticleEmissionGain, 1.0f, 0.1f, 2.5f)));
        // The scorch's first timeline value, 0.12, equals the Intent's PeakSeconds. It uses the
        // "scorch" palette with Multiply blending at a 2.2 scale. Its radius control targets
        // ScaleXz.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.MeshLayer("charred.scorch", VfxMeshKind.Disc, new VfxTimeline(0.12f, 3.0f, 0.15f, 1.4f), new VfxColor(0.32f, 0.19f, 0.11f, 0.8f), new VfxColor(0.65f, 0.56f, 0.48f, 0.30f), VfxBlendMode.Multiply, VfxCatalogBuilders.WithParams(VfxCatalogBuilders.Shader("ForgeGroundSigilSdfShader", "ground-sigil", "Assets/Shaders/ForgeGroundSigilSdfShader.sdsl", ("shape", "crackDisc"), ("palette", "scorch")), ("radius", 0.86f), ("edgeWidth", 0.10f), ("crackAmount", 0.85f), ("noiseAmount", 0.34f)), new VfxVec3(0f, 0.02f, 0f), scale: new VfxVec3(2.2f, 0.03f, 2.2f), quality: VfxQualityTier.Balanced, easing: VfxGrowthEase.Linear, growthSeconds: 0f, fadeStyle: VfxMeshFadeStyle.Alpha, groundConform: true), VfxCatalogBuilders.Control("radius", VfxControlTarget.ScaleXz, 1f, 0.35f, 3f)));
        // Fires at 0.02 × 3.2 = 0.064 s, so child.blast.core begins almost at once.
        spec.Events.Add(new VfxTimedEventSpec { Id = "charred.blast", NormalizedTime = 0.02f, Action = VfxEventAction.SpawnEffect, TargetEffectId = "child.blast.core", Magnitude = 1f });
        // The shake follows the blast at 0.03 × 3.2 = 0.096 s.
        spec.Events.Add(new VfxTimedEventSpec { Id = "charred.shake", NormalizedTime = 0.03f, Action = VfxEventAction.CameraShake, Magnitude = 1.4f });
        // child.smolder.aftermath spawns at 0.55 × 3.2 = 1.76 s, after the smoke column's 0.5 s
        // delay.
        spec.Events.Add(new VfxTimedEventSpec { Id = "charred.smolder", NormalizedTime = 0.55f, Action = VfxEventAction.SpawnEffect, TargetEffectId = "child.smolder.aftermath", Magnitude = 1f });
        return spec;
    }

    /// <summary>
    /// Builds a 2.4-second implosion-then-detonation. Dark smoke curls and ember sparks spawn on
    /// sphere shells around a point 0.7 up, and attractors at that same point pull and swirl them
    /// inward. A blast child then spawns at 0.17 × 2.4 ≈ 0.41 s with a bright light. The Intent
    /// records a 0.4 s peak.
    /// </summary>
    private static VfxEffectSpec BackdraftVortex()
    {
        var spec = new VfxEffectSpec
        {
            Id = "hero.backdraft.vortex", Category = "hero.fire",
            DurationSeconds = 2.4f, QualityTier = VfxQualityTier.Cinematic, Budget = VfxBudgetSpec.Cinematic,
            PaletteId = "charred-ember",
            PrimaryColor = new VfxColor(1f, 0.5f, 0.12f, 0.95f), SecondaryColor = new VfxColor(0.08f, 0.06f, 0.07f, 0.7f),
            IntensityScale = 1.4f,
            Intent = new VfxEffectIntentSpec { Purpose = "Gathering dark implosion that detonates into fire", Importance = VfxImportanceTier.EliteSkill, PrimaryShape = "inward black spiral then fireball", PeakSeconds = 0.4f }
        };
        spec.Parameters.Add(ThemeParam(VfxTheme.Fire));
        spec.Parameters.Add(VfxCatalogBuilders.PowerParam(1f, 0.3f, 2.5f));
        spec.Parameters.Add(VfxCatalogBuilders.RadiusParam(1f, 0.3f, 3f));
        spec.Levels = VfxCatalogBuilders.EscalatingLevels();
        // The smoke spawns on a sphere shell of radius 1.7 and thickness 0.2. SpawnOffset and
        // AttractorCenter are both (0, 0.7, 0). Strength 7, falloff power 0.8 and swirl 2.5
        // combine the inward pull with a swirl. Colors are near black, fading in to alpha 0.6.
        // Radius targets jitter and power targets count.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("backdraft.inspiral", new ParticleEmitterSpec
        {
            Id = "backdraft.inspiral", MaskShape = VfxParticleMaskShape.SmokeCurl, Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.SmokeCurl), BlendMode = VfxBlendMode.AlphaPremultiplied, AlphaAdditive = 0f,
            Count = 26, LifetimeMinSeconds = 0.32f, LifetimeMaxSeconds = 0.5f, SizeMin = 0.24f, SizeMax = 0.50f,
            EmitShape = VfxParticleEmitShape.Sphere, EmitPlacement = VfxEmitPlacement.Shell, EmitShellThickness = 0.20f, EmitRadius = 1.7f,
            SpawnOffset = new VfxVec3(0f, 0.7f, 0f), VelocitySpread = new VfxVec3(0.1f, 0.1f, 0.1f), AttractorStrength = 7f, AttractorCenter = new VfxVec3(0f, 0.7f, 0f), AttractorFalloffPower = 0.8f,
            SwirlStrength = 2.5f, AnchorSpace = VfxAnchorSpace.LocalStick,
            ColorStops =
            [
                new VfxColorStop(0, new VfxColor(0.05f, 0.045f, 0.05f, 0f)),
                new VfxColorStop(0.2f, new VfxColor(0.055f, 0.05f, 0.06f, 0.6f)),
                new VfxColorStop(0.85f, new VfxColor(0.04f, 0.035f, 0.045f, 0.5f)),
                new VfxColorStop(1, VfxColor.Transparent)
            ],
            SizeCurve = { new VfxFloatKey(0, 1.1f), new VfxFloatKey(1f, 0.55f) }
        }, VfxLayerPriority.Core, VfxQualityTier.Performance), VfxCatalogBuilders.Control("radius", VfxControlTarget.ParticleJitter, 0.8f, 0.4f, 2.6f), VfxCatalogBuilders.Control("power", VfxControlTarget.ParticleCount, 0.6f, 0.4f, 2f)));
        // The ember rim uses a smaller shell (1.5), a stronger attractor (8) and slightly less
        // swirl (2.2) than the smoke, around the same center. Its 0.8 stop has a red channel of
        // 1.2, above 1. It carries no controls.
        spec.Layers.Add(VfxCatalogBuilders.ParticleLayer("backdraft.emberrim", new ParticleEmitterSpec
        {
            Id = "backdraft.emberrim", MaskShape = VfxParticleMaskShape.SparkCross, Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.SparkCross), BlendMode = VfxBlendMode.Additive,
            Count = 14, LifetimeMinSeconds = 0.3f, LifetimeMaxSeconds = 0.45f, SizeMin = 0.05f, SizeMax = 0.12f,
            EmitShape = VfxParticleEmitShape.Sphere, EmitPlacement = VfxEmitPlacement.Shell, EmitShellThickness = 0.15f, EmitRadius = 1.5f,
            SpawnOffset = new VfxVec3(0f, 0.7f, 0f), VelocitySpread = new VfxVec3(0.08f, 0.08f, 0.08f), AttractorStrength = 8f, AttractorCenter = new VfxVec3(0f, 0.7f, 0f), AttractorFalloffPower = 0.8f,
            SwirlStrength = 2.2f, AnchorSpace = VfxAnchorSpace.LocalStick,
            ColorStops =
            [
                new VfxColorStop(0, new VfxColor(1f, 0.55f, 0.15f, 0.85f)),
                new VfxColorStop(0.8f, new VfxColor(1.2f, 0.9f, 0.5f, 0.95f)),
                new VfxColorStop(1, VfxColor.Transparent)
            ]
        }, VfxLayerPriority.Important, VfxQualityTier.Performance) with { ThemeSlot = VfxThemeSlot.Primary });
        // The light's first timeline value, 0.38, sits just before the 0.408 s blast. The curve
        // starts at 1.6, halves by 0.2 and ends at 0, while EndColor shifts it toward dark red.
        // Flicker 0.2 is the highest in this class.
        spec.Layers.Add(VfxCatalogBuilders.LightLayer("backdraft.light", new VfxTimeline(0.38f, 1.2f, 0.03f, 0.7f), new VfxColor(1f, 0.58f, 0.18f, 1f), 6.5f, 14f, new VfxVec3(0f, 0.8f, 0f)) with { ThemeSlot = VfxThemeSlot.Primary, Light = new LightLayerSpec { Color = new VfxColor(1f, 0.58f, 0.18f, 1f), PeakIntensity = 6.5f, Radius = 14f, IntensityCurve = { new VfxFloatKey(0f, 1.6f), new VfxFloatKey(0.2f, 0.8f), new VfxFloatKey(1f, 0f) }, FlickerAmount = 0.2f, EndColor = new VfxColor(0.75f, 0.2f, 0.05f, 1f) } });
        // Spawns child.blast.core at 0.17 × 2.4 = 0.408 s with magnitude 1.1, slightly above the
        // detonation's 1.
        spec.Events.Add(new VfxTimedEventSpec { Id = "backdraft.blast", NormalizedTime = 0.17f, Action = VfxEventAction.SpawnEffect, TargetEffectId = "child.blast.core", Magnitude = 1.1f });
        // The shake follows the blast at 0.18 × 2.4 = 0.432 s.
        spec.Events.Add(new VfxTimedEventSpec { Id = "backdraft.shake", NormalizedTime = 0.18f, Action = VfxEventAction.CameraShake, Magnitude = 1.5f });
        return spec;
    }

    /// <summary>
    /// Builds a 2.2-second ring of fire: ShockwaveVector flame licks from a 0.4 ring, dust from a
    /// 0.5 ring 0.12 s behind, falling spark glints, a ring-shaped scorch that grows over 0.5 s,
    /// and a contact light. It uses CombatOneShot and Quality, unlike the other two charred-ember
    /// effects, and its only event is a camera shake.
    /// </summary>
    private static VfxEffectSpec CinderShockfront()
    {
        var spec = new VfxEffectSpec
        {
            Id = "hero.cinder.shockfront", Category = "hero.fire",
            DurationSeconds = 2.2f, QualityTier = VfxQualityTier.Quality, Budget = VfxBudgetSpec.CombatOneShot,
            PaletteId = "charred-ember",
            PrimaryColor = new VfxColor(1f, 0.58f, 0.16f, 0.92f), SecondaryColor = new VfxColor(0.40f, 0.30f, 0.26f, 0.5f),
            IntensityScale = 1.3f,
            Intent = new VfxEffectIntentSpec { Purpose = "Expanding ring of fire chased by dust and scorch", Importance = VfxImportanceTier.EliteSkill, PrimaryShape = "horizontal flame ring", PeakSeconds = 0.15f }
        };
        spec.Parameters.Add(ThemeParam(VfxTheme.Fire));
        spec.Parameters.Add(VfxCatalogBuilders.PowerParam(1f, 0.3f, 2.5f));
        spec.Parameters.Add(VfxCatalogBuilders.RadiusParam(1f, 0.3f, 3f));
        spec.Levels = VfxCatalogBuilders.EscalatingLevels();
        // The flames emit from a Ring shape at EmitRadius 0.4 with drag 1.2, and their colors come
        // from the same TemperatureRamp(1, 0.9, 5) call the embers use. Radius targets velocity
        // and jitter; power targets count, size and gain. Beat Contact is set in the
        // with-expression.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("cinder.flamefront", new ParticleEmitterSpec
        {
            Id = "cinder.flamefront", MaskShape = VfxParticleMaskShape.FlameLick, Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.FlameLick), MotionPattern = ParticleMotionPattern.ShockwaveVector,
            BlendMode = VfxBlendMode.AlphaPremultiplied, AlphaAdditive = 0.3f, Count = 26, LifetimeMinSeconds = 0.3f, LifetimeMaxSeconds = 0.6f, SizeMin = 0.24f, SizeMax = 0.50f,
            SpawnOffset = new VfxVec3(0f, 0.2f, 0f), EmitShape = VfxParticleEmitShape.Ring, EmitRadius = 0.4f, Drag = 1.2f,
            ColorStops = VfxColorMath.TemperatureRamp(1f, 0.9f, 5),
            SizeCurve = { new VfxFloatKey(0f, 0.6f), new VfxFloatKey(0.4f, 1f), new VfxFloatKey(1f, 0.4f) }
        }, VfxLayerPriority.Core, VfxQualityTier.Performance) with { Beat = VfxBeatKind.Contact, ThemeSlot = VfxThemeSlot.Primary }, VfxCatalogBuilders.Control("radius", VfxControlTarget.ParticleVelocity | VfxControlTarget.ParticleJitter, 0.9f, 0.4f, 3f), VfxCatalogBuilders.Control("power", VfxControlTarget.ParticleCount | VfxControlTarget.ParticleSize | VfxControlTarget.ParticleEmissionGain, 0.7f, 0.35f, 2.4f)));
        // The dust starts 0.12 s after the flames, from a ring 0.1 wider (0.5), with heavier drag
        // (1.5). Its size grows from 0.55 to 1.25. It has no ThemeSlot.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("cinder.dustchase", new ParticleEmitterSpec
        {
            Id = "cinder.dustchase", MaskShape = VfxParticleMaskShape.SmokeCurl, Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.SmokeCurl), MotionPattern = ParticleMotionPattern.ShockwaveVector,
            BlendMode = VfxBlendMode.AlphaPremultiplied, AlphaAdditive = 0f, DelaySeconds = 0.12f, Count = 18, LifetimeMinSeconds = 0.5f, LifetimeMaxSeconds = 0.9f, SizeMin = 0.30f, SizeMax = 0.62f,
            SpawnOffset = new VfxVec3(0f, 0.15f, 0f), EmitShape = VfxParticleEmitShape.Ring, EmitRadius = 0.5f, Drag = 1.5f,
            ColorStops = [new VfxColorStop(0.0f, new VfxColor(0.50f, 0.40f, 0.36f, 0.42f)), new VfxColorStop(0.55f, new VfxColor(0.28f, 0.23f, 0.21f, 0.26f)), new VfxColorStop(1f, VfxColor.Transparent)],
            SizeCurve = { new VfxFloatKey(0f, 0.55f), new VfxFloatKey(0.5f, 1f), new VfxFloatKey(1f, 1.25f) }
        }, VfxLayerPriority.Important, VfxQualityTier.Performance), VfxCatalogBuilders.Control("radius", VfxControlTarget.ParticleSize | VfxControlTarget.ParticleVelocity | VfxControlTarget.ParticleJitter, 0.9f, 0.4f, 3f)));
        // Glints spread mostly sideways (3/0.6/3) from a small upward base of 0.8 and fall under
        // GravityY -6. Their first stop has red and green above 1. They carry no controls.
        spec.Layers.Add(VfxCatalogBuilders.ParticleLayer("cinder.glints", new ParticleEmitterSpec
        {
            Id = "cinder.glints", MaskShape = VfxParticleMaskShape.SparkCross, Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.SparkCross), BlendMode = VfxBlendMode.Additive,
            Count = 16, LifetimeMinSeconds = 0.25f, LifetimeMaxSeconds = 0.5f, SizeMin = 0.05f, SizeMax = 0.12f,
            SpawnOffset = new VfxVec3(0f, 0.18f, 0f), PositionJitter = new VfxVec3(0.3f, 0.05f, 0.3f), VelocityBase = new VfxVec3(0f, 0.8f, 0f), VelocitySpread = new VfxVec3(3f, 0.6f, 3f),
            GravityY = -6f, ShapeKind = VfxParticleShapeKind.VelocityAligned, VelocityStretchFactor = 2f,
            ColorStops = [new VfxColorStop(0, new VfxColor(1.3f, 1.1f, 0.75f, 1f)), new VfxColorStop(0.5f, new VfxColor(1f, 0.55f, 0.15f, 0.8f)), new VfxColorStop(1, VfxColor.Transparent)]
        }, VfxLayerPriority.Accent, VfxQualityTier.Performance) with { ThemeSlot = VfxThemeSlot.Primary });
        // Uses the "ring" shape with innerRadius 0.62, so it is the only ground-sigil use here
        // that pairs innerRadius with crackAmount. It grows over 0.5 s with EaseOutCubic, then
        // fades by Alpha. Radius targets ScaleXz.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.MeshLayer("cinder.scorchring", VfxMeshKind.Disc, new VfxTimeline(0.1f, 1.9f, 0.15f, 0.9f), new VfxColor(0.35f, 0.24f, 0.16f, 0.6f), new VfxColor(0.7f, 0.62f, 0.55f, 0.20f), VfxBlendMode.Multiply, VfxCatalogBuilders.WithParams(VfxCatalogBuilders.Shader("ForgeGroundSigilSdfShader", "ground-sigil", "Assets/Shaders/ForgeGroundSigilSdfShader.sdsl", ("shape", "ring"), ("palette", "scorch")), ("radius", 0.88f), ("innerRadius", 0.62f), ("edgeWidth", 0.10f), ("crackAmount", 0.7f), ("noiseAmount", 0.35f)), new VfxVec3(0f, 0.03f, 0f), scale: new VfxVec3(1.2f, 0.03f, 1.2f), quality: VfxQualityTier.Performance, easing: VfxGrowthEase.EaseOutCubic, growthSeconds: 0.5f, fadeStyle: VfxMeshFadeStyle.Alpha, groundConform: true), VfxCatalogBuilders.Control("radius", VfxControlTarget.ScaleXz, 1f, 0.35f, 3f)));
        // Tagged Beat Contact like the flame front. The curve opens at 1.5, halves by 0.25 and
        // ends at 0. Power targets intensity only.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.LightLayer("cinder.light", new VfxTimeline(0f, 0.9f, 0.02f, 0.5f), new VfxColor(1f, 0.6f, 0.2f, 1f), 5f, 10f, new VfxVec3(0f, 0.6f, 0f)) with { Beat = VfxBeatKind.Contact, ThemeSlot = VfxThemeSlot.Primary, Light = new LightLayerSpec { Color = new VfxColor(1f, 0.6f, 0.2f, 1f), PeakIntensity = 5f, Radius = 10f, IntensityCurve = { new VfxFloatKey(0f, 1.5f), new VfxFloatKey(0.25f, 0.7f), new VfxFloatKey(1f, 0f) }, FlickerAmount = 0.15f, EndColor = new VfxColor(0.8f, 0.24f, 0.06f, 1f) } }, VfxCatalogBuilders.Control("power", VfxControlTarget.LightIntensity, 0.7f, 0.4f, 2.2f)));
        // Fires at 0.04 × 2.2 = 0.088 s, the lightest shake (0.8) among the three charred-ember
        // effects.
        spec.Events.Add(new VfxTimedEventSpec { Id = "cinder.shake", NormalizedTime = 0.04f, Action = VfxEventAction.CameraShake, Magnitude = 0.8f });
        return spec;
    }

    /// <summary>
    /// Builds a 1.4-second ground impact sized by a wide radius parameter: a dark footprint disc, a
    /// dust front, a plasma burst, ember shock streaks and a glow column. Level-gated embers,
    /// updraft dust, a lingering scorch and a camera shake are added at higher levels. Every layer
    /// carries a radius control, each with its own range, so one radius value reaches disc ScaleXz
    /// and particle size, velocity or jitter.
    /// </summary>
    private static VfxEffectSpec AreaImpact()
    {
        var spec = new VfxEffectSpec
        {
            Id = "hero.area.impact", Category = "hero.skill", DurationSeconds = 1.4f, QualityTier = VfxQualityTier.Quality, Budget = VfxBudgetSpec.CombatOneShot,
            PaletteId = "theme-driven", PrimaryColor = new VfxColor(1f, 0.74f, 0.30f, 0.90f), SecondaryColor = new VfxColor(0.95f, 0.36f, 0.12f, 0.60f)
        };
        spec.Parameters.Add(ThemeParam(VfxTheme.Fire));
        // Unlike the RadiusParam upper bound of 3 elsewhere, this radius runs to 9.0, the same
        // value AreaImpactMaxRadius publishes. The footprint and linger controls also end at 9.
        // The particle controls stop between 3 and 7, and the light's radius control stops at 4.
        spec.Parameters.Add(VfxCatalogBuilders.FloatParam("radius", 1.0f, 0.3f, 9.0f));
        spec.Parameters.Add(VfxCatalogBuilders.PowerParam(1f, 0.3f, 2.5f));
        spec.Levels = new VfxLevelSpec();
        spec.Optimization = new VfxOptimizationProfile(0.45f, 0.7f, 1f, 1.3f, 12f, 45f, 0.35f);
        // The footprint's shader has only a shape tag and no palette tag, like area.scorch.linger.
        // The radius control starts at 1 with the same 0.3 to 9 range as the parameter.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.MeshLayer("area.footprint", VfxMeshKind.Disc, new VfxTimeline(0f, 1.3f, 0.06f, 0.7f), new VfxColor(0.16f, 0.10f, 0.06f, 0.34f), new VfxColor(0.42f, 0.22f, 0.10f, 0.10f), VfxBlendMode.Multiply, VfxCatalogBuilders.WithParams(VfxCatalogBuilders.Shader("ForgeGroundSigilSdfShader", "ground-sigil", "Assets/Shaders/ForgeGroundSigilSdfShader.sdsl", ("shape", "crackDisc")), ("radius", 0.84f), ("edgeWidth", 0.10f), ("crackAmount", 0.78f), ("noiseAmount", 0.32f)), new VfxVec3(0f, 0.05f, 0f), scale: new VfxVec3(1.0f, 0.04f, 1.0f), quality: VfxQualityTier.Performance, easing: VfxGrowthEase.EaseOutExpo, growthSeconds: 0f, fadeStyle: VfxMeshFadeStyle.Alpha, groundConform: true), VfxCatalogBuilders.Control("radius", VfxControlTarget.ScaleXz, 1.0f, 0.3f, 9f)));
        // SizeCurve is assigned a new List here, so it replaces the emitter's list rather than
        // adding to it as the `SizeCurve = { ... }` form does. The dust gets a ShockwaveVector
        // ring from EmitRadius 0.5, growing from 0.6 to 1.25.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("area.dustfront", new ParticleEmitterSpec
        {
            Id = "area.dustfront", MaskShape = VfxParticleMaskShape.SmokeCurl, Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.SmokeCurl), MotionPattern = ParticleMotionPattern.ShockwaveVector,
            BlendMode = VfxBlendMode.AlphaPremultiplied, Count = 16, LifetimeMinSeconds = 0.5f, LifetimeMaxSeconds = 0.9f, SizeMin = 0.30f, SizeMax = 0.65f,
            SpawnOffset = new VfxVec3(0f, 0.12f, 0f), EmitRadius = 0.5f, Drag = 1.2f,
            ColorStops = [new VfxColorStop(0.0f, new VfxColor(0.72f, 0.58f, 0.45f, 0.35f)), new VfxColorStop(0.6f, new VfxColor(0.45f, 0.35f, 0.28f, 0.15f)), new VfxColorStop(1f, VfxColor.Transparent)],
            SizeCurve = new List<VfxFloatKey> { new VfxFloatKey(0f, 0.6f), new VfxFloatKey(0.4f, 1f), new VfxFloatKey(1f, 1.25f) }
        }, VfxLayerPriority.Important, VfxQualityTier.Performance), VfxCatalogBuilders.Control("radius", VfxControlTarget.ParticleSize | VfxControlTarget.ParticleVelocity | VfxControlTarget.ParticleJitter, 1f, 0.5f, 7f)));
        // Thirty plasma particles burst with Gaussian placement, a 1.3 upward base, a 2.2/1.1/2.2
        // spread, drag 1.3 and a slight GravityY of -1.6. Radius targets velocity and jitter up to
        // 6. Power targets count, size and emission gain.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("area.burst", new ParticleEmitterSpec
        {
            Id = "area.burst", MaskShape = VfxParticleMaskShape.PlasmaLobe, Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.PlasmaLobe), MotionPattern = ParticleMotionPattern.RadialBurst,
            BlendMode = VfxBlendMode.Additive, Count = 30, LifetimeMinSeconds = 0.3f, LifetimeMaxSeconds = 0.6f, SizeMin = 0.18f, SizeMax = 0.40f,
            SpawnDistribution = VfxSpawnDistribution.Gaussian, SpawnOffset = new VfxVec3(0f, 0.15f, 0f), PositionJitter = new VfxVec3(0.4f, 0.15f, 0.4f), EmitRadius = 0.35f, VelocityBase = new VfxVec3(0f, 1.3f, 0f), VelocitySpread = new VfxVec3(2.2f, 1.1f, 2.2f),
            SpeedVariance = 0.6f, Drag = 1.3f, GravityY = -1.6f,
            ColorStops = [new VfxColorStop(0f, new VfxColor(1f, 0.9f, 0.6f, 0.95f)), new VfxColorStop(0.4f, new VfxColor(1f, 0.55f, 0.2f, 0.6f)), new VfxColorStop(1f, new VfxColor(0.5f, 0.15f, 0.03f, 0f))],
            SizeCurve = new List<VfxFloatKey> { new VfxFloatKey(0f, 0.8f), new VfxFloatKey(0.25f, 1f), new VfxFloatKey(1f, 0.3f) }
        }, VfxLayerPriority.Core, VfxQualityTier.Performance) with { ThemeSlot = VfxThemeSlot.Primary }, VfxCatalogBuilders.Control("radius", VfxControlTarget.ParticleVelocity | VfxControlTarget.ParticleJitter, 0.9f, 0.4f, 6f), VfxCatalogBuilders.Control("power", VfxControlTarget.ParticleCount | VfxControlTarget.ParticleSize | VfxControlTarget.ParticleEmissionGain, 0.7f, 0.35f, 2.4f)));
        // Twelve EmberStreak particles use the ShockwaveVector pattern with VelocityAligned
        // stretch 2.4 and GravityY -3. Radius targets size, velocity and jitter up to 7.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("area.shock", new ParticleEmitterSpec
        {
            Id = "area.shock", MaskShape = VfxParticleMaskShape.EmberStreak, Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.EmberStreak), MotionPattern = ParticleMotionPattern.ShockwaveVector,
            BlendMode = VfxBlendMode.Additive, Count = 12, LifetimeMinSeconds = 0.3f, LifetimeMaxSeconds = 0.55f, SizeMin = 0.07f, SizeMax = 0.16f,
            SpawnOffset = new VfxVec3(0f, 0.1f, 0f), EmitRadius = 0.5f, GravityY = -3f, Drag = 0.9f, ShapeKind = VfxParticleShapeKind.VelocityAligned, VelocityStretchFactor = 2.4f,
            ColorStops = [new VfxColorStop(0f, new VfxColor(1f, 0.8f, 0.45f, 0.7f)), new VfxColorStop(1f, new VfxColor(0.6f, 0.25f, 0.05f, 0f))]
        }, VfxLayerPriority.Important, VfxQualityTier.Performance) with { ThemeSlot = VfxThemeSlot.Primary }, VfxCatalogBuilders.Control("radius", VfxControlTarget.ParticleSize | VfxControlTarget.ParticleVelocity | VfxControlTarget.ParticleJitter, 1f, 0.5f, 7f)));
        // The column uses the FlameColumn pattern with a 2.4 upward base, and RandomInitialAngle
        // is off. It is the only base layer on the Secondary slot and the Balanced tier. Its
        // radius control stops at 3, the lowest upper bound in this effect.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("area.column", new ParticleEmitterSpec
        {
            Id = "area.column", MaskShape = VfxParticleMaskShape.GlowOrb, Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.GlowOrb), MotionPattern = ParticleMotionPattern.FlameColumn,
            BlendMode = VfxBlendMode.Additive, Count = 12, LifetimeMinSeconds = 0.35f, LifetimeMaxSeconds = 0.7f, SizeMin = 0.14f, SizeMax = 0.30f,
            SpawnOffset = new VfxVec3(0f, 0.2f, 0f), PositionJitter = new VfxVec3(0.3f, 0.15f, 0.3f), VelocityBase = new VfxVec3(0f, 2.4f, 0f), VelocitySpread = new VfxVec3(0.25f, 0.8f, 0.25f),
            SpeedVariance = 0.5f, Drag = 1.0f, RandomInitialAngle = false,
            ColorStops = [new VfxColorStop(0f, new VfxColor(1f, 0.85f, 0.5f, 0.8f)), new VfxColorStop(1f, new VfxColor(0.8f, 0.3f, 0.08f, 0f))]
        }, VfxLayerPriority.Important, VfxQualityTier.Balanced) with { ThemeSlot = VfxThemeSlot.Secondary }, VfxCatalogBuilders.Control("power", VfxControlTarget.ParticleCount | VfxControlTarget.ParticleEmissionGain, 0.6f, 0.4f, 2.2f), VfxCatalogBuilders.Control("radius", VfxControlTarget.ParticleJitter, 0.5f, 0.6f, 3f)));
        // These Spark-preset embers (count 16) appear only from level 3. They are on the Secondary
        // slot with a strong 2/2.2/2 spread and GravityY -2.5.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("area.embers", ParticleEmitterPresets.Spark("area.embers", 16) with { LifetimeMinSeconds = 0.35f, LifetimeMaxSeconds = 0.8f, SpawnOffset = new VfxVec3(0f, 0.25f, 0f), PositionJitter = new VfxVec3(0.4f, 0.2f, 0.4f), VelocitySpread = new VfxVec3(2f, 2.2f, 2f), GravityY = -2.5f, Drag = 0.8f }, VfxLayerPriority.Accent, VfxQualityTier.Performance) with { ThemeSlot = VfxThemeSlot.Secondary, MinLevel = 3 }, VfxCatalogBuilders.Control("radius", VfxControlTarget.ParticleVelocity | VfxControlTarget.ParticleJitter, 0.8f, 0.5f, 6f)));
        // Updraft dust appears only from level 3 and carries no ThemeSlot. It rises at 0.9 with
        // CurlStrength 0.4. Radius targets jitter only, up to 4.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("area.dust.updraft", new ParticleEmitterSpec
        {
            Id = "area.dust.updraft", MaskShape = VfxParticleMaskShape.SmokeCurl, Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.SmokeCurl), BlendMode = VfxBlendMode.AlphaPremultiplied,
            Count = 10, LifetimeMinSeconds = 0.8f, LifetimeMaxSeconds = 1.4f, SizeMin = 0.35f, SizeMax = 0.70f,
            SpawnOffset = new VfxVec3(0f, 0.2f, 0f), PositionJitter = new VfxVec3(0.5f, 0.15f, 0.5f), VelocityBase = new VfxVec3(0f, 0.9f, 0f), VelocitySpread = new VfxVec3(0.2f, 0.3f, 0.2f), Drag = 0.8f,
            CurlStrength = 0.4f,
            ColorStops = [new VfxColorStop(0f, new VfxColor(0.55f, 0.45f, 0.38f, 0.28f)), new VfxColorStop(1f, VfxColor.Transparent)]
        }, VfxLayerPriority.Accent, VfxQualityTier.Balanced) with { MinLevel = 3 }, VfxCatalogBuilders.Control("radius", VfxControlTarget.ParticleJitter, 0.7f, 0.5f, 4f)));
        // The lingering scorch appears only from level 4 and starts at the 0.45 timeline value. It
        // sits at 0.04 under the footprint's 0.05 with a smaller 0.9 scale. Its radius control
        // uses the same 0.3 to 9 range as the footprint.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.MeshLayer("area.scorch.linger", VfxMeshKind.Disc, new VfxTimeline(0.45f, 0.95f, 0.15f, 0.5f), new VfxColor(0.10f, 0.06f, 0.04f, 0.30f), new VfxColor(0.35f, 0.16f, 0.07f, 0.08f), VfxBlendMode.Multiply, VfxCatalogBuilders.WithParams(VfxCatalogBuilders.Shader("ForgeGroundSigilSdfShader", "ground-sigil", "Assets/Shaders/ForgeGroundSigilSdfShader.sdsl", ("shape", "crackDisc")), ("radius", 0.84f), ("edgeWidth", 0.10f), ("crackAmount", 0.78f), ("noiseAmount", 0.32f)), new VfxVec3(0f, 0.04f, 0f), scale: new VfxVec3(0.9f, 0.03f, 0.9f), quality: VfxQualityTier.Performance, easing: VfxGrowthEase.Linear, growthSeconds: 0f, fadeStyle: VfxMeshFadeStyle.Alpha, groundConform: true) with { MinLevel = 4 }, VfxCatalogBuilders.Control("radius", VfxControlTarget.ScaleXz, 1f, 0.3f, 9f)));
        // The light's curve opens at 1.4, halves by 0.2 and ends at 0. Radius targets LightRadius
        // with 0.7, 0.6 to 4. Power targets LightIntensity.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.LightLayer("area.light", new VfxTimeline(0f, 0.9f, 0.02f, 0.6f), new VfxColor(1f, 0.75f, 0.4f, 1f), 5.5f, 9f, new VfxVec3(0f, 0.6f, 0f)) with { ThemeSlot = VfxThemeSlot.Primary, Light = new LightLayerSpec { Color = new VfxColor(1f, 0.75f, 0.4f, 1f), PeakIntensity = 5.5f, Radius = 9f, IntensityCurve = { new VfxFloatKey(0f, 1.4f), new VfxFloatKey(0.2f, 0.7f), new VfxFloatKey(1f, 0f) } } }, VfxCatalogBuilders.Control("radius", VfxControlTarget.LightRadius, 0.7f, 0.6f, 4f), VfxCatalogBuilders.Control("power", VfxControlTarget.LightIntensity, 0.7f, 0.4f, 2.2f)));
        // The only event in this effect is a shake that needs level 4. It fires at 0.05 × 1.4 =
        // 0.07 s.
        spec.Events.Add(new VfxTimedEventSpec { Id = "area.shake", NormalizedTime = 0.05f, Action = VfxEventAction.CameraShake, Magnitude = 0.8f, MinLevel = 4 });
        return spec;
    }

    /// <summary>
    /// Builds a long-running arcane ground marker. Its duration is 600 s, and the rune disc and
    /// both lights have timelines carrying 599, so they cover almost the whole run. A radius
    /// parameter scales the rune disc and spreads the twinkle motes. A ring pulse adds motes at
    /// every level, orbiters from level 3 and a sine-pulsing beacon light from level 4.
    /// </summary>
    private static VfxEffectSpec GroundSigil()
    {
        var spec = new VfxEffectSpec
        {
            Id = "hero.ground.sigil", Category = "hero.environment", DurationSeconds = 600f, QualityTier = VfxQualityTier.Balanced, Budget = VfxBudgetSpec.AmbientLoop,
            PaletteId = "theme-driven", PrimaryColor = new VfxColor(1f, 0.62f, 0.85f, 0.85f), SecondaryColor = new VfxColor(0.8f, 0.35f, 0.65f, 0.55f)
        };
        spec.Parameters.Add(ThemeParam(VfxTheme.Arcane));
        // The radius defaults to 1 within 0.4 to 3, and the rune disc's control repeats that 0.4
        // to 3 range.
        spec.Parameters.Add(VfxCatalogBuilders.FloatParam("radius", 1f, 0.4f, 3f));
        spec.Levels = new VfxLevelSpec();
        spec.Optimization = new VfxOptimizationProfile(0.35f, 0.6f, 1f, 1.3f, 8f, 30f, 0.2f);
        // The rune disc uses the "roots" shape and grows over 0.9 s with EaseOutCubic. Both its
        // timeline edge values are 0.8, the same as the two lights.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.MeshLayer("sigil.rune", VfxMeshKind.Disc, new VfxTimeline(0f, 599f, 0.8f, 0.8f), new VfxColor(1f, 0.65f, 0.85f, 0.8f), new VfxColor(0.5f, 0.2f, 0.4f, 0.1f), VfxBlendMode.Additive, VfxCatalogBuilders.WithParams(VfxCatalogBuilders.Shader("ForgeGroundSigilSdfShader", "ground-sigil", "Assets/Shaders/ForgeGroundSigilSdfShader.sdsl", ("shape", "roots"), ("palette", "theme")), ("radius", 0.82f), ("innerRadius", 0.56f), ("edgeWidth", 0.06f), ("runeAmount", 12f), ("noiseAmount", 0.22f)), new VfxVec3(0f, 0.05f, 0f), scale: new VfxVec3(1f, 0.04f, 1f), quality: VfxQualityTier.Performance, easing: VfxGrowthEase.EaseOutCubic, growthSeconds: 0.9f, fadeStyle: VfxMeshFadeStyle.Alpha, groundConform: true) with { ThemeSlot = VfxThemeSlot.Primary }, VfxCatalogBuilders.Control("radius", VfxControlTarget.ScaleXz, 1f, 0.4f, 3f)));
        // Twinkles use InverseGaussian placement with a 0.7 horizontal jitter, and rise at 0.5
        // with bend 0.35 at frequency 0.6. The radius control targets jitter only, so it spreads
        // the twinkles without changing their size.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("sigil.twinkle", new ParticleEmitterSpec
        {
            Id = "sigil.twinkle", MaskShape = VfxParticleMaskShape.DitherMote, Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.DitherMote), BlendMode = VfxBlendMode.Additive,
            Looping = true, SpawnRate = 5f, Count = 10, LifetimeMinSeconds = 1f, LifetimeMaxSeconds = 1.8f, SizeMin = 0.06f, SizeMax = 0.14f,
            SpawnOffset = new VfxVec3(0f, 0.1f, 0f), PositionJitter = new VfxVec3(0.7f, 0.1f, 0.7f), SpawnDistribution = VfxSpawnDistribution.InverseGaussian, VelocityBase = new VfxVec3(0f, 0.5f, 0f), VelocitySpread = new VfxVec3(0.06f, 0.15f, 0.06f), BendStrength = 0.35f, BendFrequency = 0.6f,
            ColorStops = [new VfxColorStop(0f, new VfxColor(1f, 0.75f, 0.92f, 0.8f)), new VfxColorStop(1f, new VfxColor(0.7f, 0.3f, 0.6f, 0f))]
        }, VfxLayerPriority.Core, VfxQualityTier.Performance) with { ThemeSlot = VfxThemeSlot.Primary }, VfxCatalogBuilders.Control("radius", VfxControlTarget.ParticleJitter, 0.8f, 0.5f, 3f)));
        // The pulse emits on a ring between inner radius 0.55 and outer radius 0.7. At 1.5 per
        // second with lifetimes up to 1.6 s, about 2.4 of the Count 4 are alive at a time. It has
        // no control, so these ring radii stay fixed whatever the radius parameter says.
        spec.Layers.Add(VfxCatalogBuilders.ParticleLayer("sigil.pulse", new ParticleEmitterSpec
        {
            Id = "sigil.pulse", MaskShape = VfxParticleMaskShape.DitherMote, Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.DitherMote), BlendMode = VfxBlendMode.Additive,
            Looping = true, SpawnRate = 1.5f, Count = 4, LifetimeMinSeconds = 1.2f, LifetimeMaxSeconds = 1.6f, SizeMin = 0.07f, SizeMax = 0.14f,
            EmitShape = VfxParticleEmitShape.Ring, EmitRadius = 0.7f, EmitInnerRadius = 0.55f, PositionJitter = new VfxVec3(0f, 0.04f, 0f), SpawnOffset = new VfxVec3(0f, 0.08f, 0f), VelocityBase = new VfxVec3(0f, 0.25f, 0f), VelocitySpread = new VfxVec3(0.05f, 0.08f, 0.05f),
            ColorStops = [new VfxColorStop(0f, new VfxColor(1f, 0.7f, 0.9f, 0.45f)), new VfxColorStop(1f, new VfxColor(0.6f, 0.25f, 0.55f, 0f))]
        }, VfxLayerPriority.Accent, VfxQualityTier.Balanced) with { ThemeSlot = VfxThemeSlot.Primary });
        // The orbiters appear only from level 3, using OrbitalCore motion at EmitRadius 0.8 and
        // 0.15 high. They have no control either.
        spec.Layers.Add(VfxCatalogBuilders.ParticleLayer("sigil.orbiters", new ParticleEmitterSpec
        {
            Id = "sigil.orbiters", MaskShape = VfxParticleMaskShape.GlowOrb, Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.GlowOrb), MotionPattern = ParticleMotionPattern.OrbitalCore,
            BlendMode = VfxBlendMode.Additive, Looping = true, SpawnRate = 3f, Count = 8, LifetimeMinSeconds = 1.4f, LifetimeMaxSeconds = 2.2f, SizeMin = 0.06f, SizeMax = 0.12f, EmitRadius = 0.8f, SpawnOffset = new VfxVec3(0f, 0.15f, 0f),
            ColorStops = [new VfxColorStop(0f, new VfxColor(1f, 0.75f, 0.92f, 0.6f)), new VfxColorStop(1f, VfxColor.Transparent)]
        }, VfxLayerPriority.Accent, VfxQualityTier.Performance) with { ThemeSlot = VfxThemeSlot.Primary, MinLevel = 3 });
        // The beacon appears only from level 4. It has no intensity curve and uses a sine pulse at
        // 0.5 Hz, one cycle every 2 s, with depth 0.4. It sits 1.1 up with a 4 radius.
        spec.Layers.Add(VfxCatalogBuilders.LightLayer("sigil.beacon", new VfxTimeline(0f, 599f, 0.8f, 0.8f), new VfxColor(1f, 0.78f, 0.94f, 1f), 1.2f, 4f, new VfxVec3(0f, 1.1f, 0f)) with { ThemeSlot = VfxThemeSlot.Primary, MinLevel = 4, Light = new LightLayerSpec { Color = new VfxColor(1f, 0.78f, 0.94f, 1f), PeakIntensity = 1.2f, Radius = 4f, PulseShape = VfxLightPulse.Sine, PulseFrequencyHz = 0.5f, PulseDepth = 0.4f } });
        // The base light alternates 0.6 and 1 at each quarter of its curve, with flicker 0.06. At
        // 0.7 up it sits below the beacon.
        spec.Layers.Add(VfxCatalogBuilders.LightLayer("sigil.light", new VfxTimeline(0f, 599f, 0.8f, 0.8f), new VfxColor(1f, 0.7f, 0.9f, 1f), 1.4f, 5f, new VfxVec3(0f, 0.7f, 0f)) with { ThemeSlot = VfxThemeSlot.Primary, Light = new LightLayerSpec { Color = new VfxColor(1f, 0.7f, 0.9f, 1f), PeakIntensity = 1.4f, Radius = 5f, IntensityCurve = { new VfxFloatKey(0f, 0.6f), new VfxFloatKey(0.25f, 1f), new VfxFloatKey(0.5f, 0.6f), new VfxFloatKey(0.75f, 1f), new VfxFloatKey(1f, 0.6f) }, FlickerAmount = 0.06f } });
        return spec;
    }
}
