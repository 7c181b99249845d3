using System.Text.Json;

namespace StrideVfxForge.Core;

/// <summary>
/// Three shippable effects resolved from the Stride.Slop aldeto-skin-forge
/// canon (relations.md). Each layer records the Houdini-heritage stage it was
/// derived from; the principle is that the named sweep/reveal BEATS survive as
/// the runtime heart while the flagged system routes (volumetric fog, fur field,
/// softbody membrane, derived mesh, history) fold into these additive layers,
/// because the Aldeto toolchain is an authoring canon, not a runtime — its
/// cached meshes bind to the Stride meshes of that codebase and this Forge owns
/// its own VFX, so the published forms carry no resource bindings. They are
/// portable to any Stride project as-is. A real per-skin, cached-volume kill
/// effect enters through the StrideUnionEngine consumption seam instead.
/// </summary>
public static partial class AldetoEffectCatalog
{
    // TD: IS-INFERNO-CONTACT.HOU — the version self-described as the visceral
    // one: the long-cascade sweep/collapse detonation, plus fur/membrane routes
    // that are out of an after-effects runtime and do not ship.
    static VfxEffectSpec SkillInferno()
    {
        // Builds the spec as a value only; nothing is bound to scene resources, so the returned
        // spec can be added to any catalogue. The layer order below is the order in which Layers
        // receives them.
        var e = new VfxEffectSpec
        {
            Id = "aldeto.skill.inferno",
            Category = "skill.area",
            DurationSeconds = 3.6f,
            QualityTier = VfxQualityTier.Quality,
            Budget = VfxBudgetSpec.CombatOneShot,
            PaletteId = "skill-inferno",
            PrimaryColor = new VfxColor(1.0f, 0.56f, 0.14f, 0.95f),
            SecondaryColor = new VfxColor(0.52f, 0.10f, 0.02f, 0.50f),
            Intent = new VfxEffectIntentSpec
            {
                Purpose = "Immense fire detonation at the confirmed impact point",
                Importance = VfxImportanceTier.EliteSkill,
                PrimaryShape = "erupting fire column with ember fall",
                PeakSeconds = 0.18f,
                RequiresHitboxParity = true
            }
        };
        // The theme parameter goes first so the ThemeSlot tags on later layers have a theme to
        // resolve against; layers without a slot keep their own colours.
        e.Parameters.Add(ThemeParam(VfxTheme.Fire));
        // Radius defaults to 3 and is clamped to the range 0.3 to 9. The footprint, rim and scorch
        // linger controls reuse that same 0.3 to 9 span with weight 1, so at any radius they scale
        // together with the ground mark.
        e.Parameters.Add(VfxCatalogBuilders.RadiusParam(3f, 0.3f, 9f));
        // Power defaults to 1 within 0.3 to 2.5. It drives the column height, particle count, size
        // and gain, and light intensity, and each of those controls clamps to its own narrower
        // range.
        e.Parameters.Add(VfxCatalogBuilders.PowerParam(1f, 0.3f, 2.5f));
        // The layers below use small integer MinLevel values, 2 to 4, on top of their quality-tier
        // minimums, so those integers must stay within the levels this set defines. Otherwise a
        // layer is either always shown or never shown.
        e.Levels = GeometryLockedLevels();
        // The positional arguments are read by the profile's constructor in a fixed order, so
        // swapping two of them changes what they mean while the code still compiles.
        e.Optimization = new VfxOptimizationProfile(0.45f, 0.7f, 1.0f, 1.3f, BlinkMaxLength, 48f, 0.35f);
        // The sphere proxy runs from 0.03 to 0.95 and grows from 0.12 to 1 along an ease-out curve
        // scaled by radius. For example, at radius 3 it ends at about 3 units, matching the
        // column's eruption window, because RequiresHitboxParity asks the visuals to track the hit
        // body.
        e.Proxies.Add(new VfxProxyBodySpec
        {
            Id = "inferno.front", Kind = VfxProxyBodyKind.Sphere, Radius = 1f,
            LocalOffset = new VfxVec3(0, 0.4f, 0), StartSeconds = 0.03f, EndSeconds = 0.95f,
            ScaleCurve = { new VfxFloatKey(0f, 0.12f), new VfxFloatKey(1f, 1f) },
            ScaleCurveEase = VfxCurveEase.EaseOut, ScaleParameter = "radius"
        });

        // R1 — threat-region footprint: the statement of the radius, drawn on
        // the plane, scorch-branched like everything the forge painted.
        e.Layers.Add(VfxCatalogBuilders.WithControls(
            VfxCatalogBuilders.MeshLayer(
                "inferno.footprint", VfxMeshKind.Sphere, new VfxTimeline(0f, 3.3f, 0.05f, 1.5f),
                new VfxColor(0.14f, 0.08f, 0.05f, 0.30f), new VfxColor(0.46f, 0.22f, 0.09f, 0.10f),
                VfxBlendMode.AlphaPremultiplied,
                VfxCatalogBuilders.WithParams(
                    VfxCatalogBuilders.Shader("ForgeGroundSigilSdfShader", "ground-sigil",
                        "Assets/Shaders/ForgeGroundSigilSdfShader.sdsl",
                        ("shape", "scorchBranches"), ("palette", "scorch")),
                    ("radius", 0.9f), ("edgeWidth", 0.07f), ("crackAmount", 1.0f), ("noiseAmount", 0.38f)),
                position: new VfxVec3(0, 0.05f, 0), scale: new VfxVec3(1f, 0.04f, 1f),
                quality: VfxQualityTier.Performance, easing: VfxGrowthEase.EaseOutExpo),
            new VfxLayerControlSpec
            {
                ParameterName = "radius", Targets = VfxControlTarget.ScaleXz,
                Weight = 1f, MinMultiplier = 0.3f, MaxMultiplier = 9f
            }));

        // R2 — detonation rim: one thin, assertive ring. Planar, climbing,
        // gone; never a persistent disc.
        e.Layers.Add(VfxCatalogBuilders.WithControls(
            VfxCatalogBuilders.MeshLayer(
                "inferno.boundary.rim", VfxMeshKind.Ring, new VfxTimeline(0f, 1.05f, 0.04f, 0.7f),
                new VfxColor(1f, 0.66f, 0.26f, 0.78f), VfxColor.Transparent, VfxBlendMode.Additive,
                null, position: new VfxVec3(0, 0.07f, 0), scale: new VfxVec3(1f, 0.028f, 1f),
                quality: VfxQualityTier.Performance, easing: VfxGrowthEase.EaseOutCubic) with
            { Beat = VfxBeatKind.Contact, Priority = VfxLayerPriority.Important, ThemeSlot = VfxThemeSlot.Primary },
            new VfxLayerControlSpec
            {
                ParameterName = "radius", Targets = VfxControlTarget.ScaleXz,
                Weight = 1f, MinMultiplier = 0.3f, MaxMultiplier = 9f
            }));

        // R3 — fire column: bottom-anchored capsule (explicit size stock, no
        // paused overshoot) erupting against the footprint, with a moderating fade.
        e.Layers.Add(VfxCatalogBuilders.WithControls(
            VfxCatalogBuilders.MeshLayer(
                "inferno.column", VfxMeshKind.Capsule, new VfxTimeline(0f, 0.95f, 0.02f, 0.62f),
                new VfxColor(1.3f, 0.78f, 0.26f, 0.88f), new VfxColor(0.62f, 0.12f, 0.02f, 0.10f),
                VfxBlendMode.Additive, null, position: new VfxVec3(0, 1.6f, 0),
                scale: new VfxVec3(1.15f, 3.2f, 1.15f), quality: VfxQualityTier.Performance,
                easing: VfxGrowthEase.EaseOutExpo, growthSeconds: 0.16f) with
            { Beat = VfxBeatKind.Contact, Priority = VfxLayerPriority.Core, ThemeSlot = VfxThemeSlot.Primary },
            new VfxLayerControlSpec { ParameterName = "radius", Targets = VfxControlTarget.ScaleXz, Weight = 0.34f, MinMultiplier = 0.5f, MaxMultiplier = 2.6f },
            new VfxLayerControlSpec { ParameterName = "power", Targets = VfxControlTarget.ScaleY, Weight = 0.3f, MinMultiplier = 0.7f, MaxMultiplier = 1.6f }));

        // R4/R5 — sweep + collapse over a seeded spread: the flame tongues that
        // storm the burst (trajectory frames condensing to peaks) and the ember
        // hearts that fly and settle as cinders (smolder frames rendered hot).
        // The collapse motion comes from the pattern's turbulent vortex falling
        // away, not from particle physics — geometry stays shape-true.
        e.Layers.Add(VfxCatalogBuilders.WithControls(
            VfxCatalogBuilders.ParticleLayer("inferno.roil", new ParticleEmitterSpec
            {
                Id = "inferno.roil", MaskShape = VfxParticleMaskShape.FlameTongue,
                Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.FlameTongue),
                MotionPattern = ParticleMotionPattern.FlameColumn,
                BlendMode = VfxBlendMode.AlphaPremultiplied, AlphaAdditive = 0.4f,
                Count = 24, LifetimeMinSeconds = 0.5f, LifetimeMaxSeconds = 1.05f,
                SizeMin = 0.42f, SizeMax = 0.95f,
                SpawnOffset = new VfxVec3(0, 0.25f, 0),
                PositionJitter = new VfxVec3(0.5f, 0.2f, 0.5f),
                EmitShape = VfxParticleEmitShape.Disc, EmitRadius = 0.6f,
                VelocityBase = new VfxVec3(0, 4.2f, 0), VelocitySpread = new VfxVec3(0.7f, 1.4f, 0.7f),
                SpeedVariance = 0.5f, Drag = 1.1f, TurbulenceStrength = 0.55f,
                ColorStops =
                {
                    new VfxColorStop(0f, new VfxColor(1f, 0.92f, 0.6f, 0.95f)),
                    new VfxColorStop(0.45f, new VfxColor(1f, 0.48f, 0.10f, 0.60f)),
                    new VfxColorStop(0.78f, new VfxColor(0.14f, 0.03f, 0.01f, 0.35f)),
                    new VfxColorStop(1f, new VfxColor(0.32f, 0.06f, 0.02f, 0f))
                },
                SizeCurve = { new VfxFloatKey(0f, 0.7f), new VfxFloatKey(0.3f, 1f), new VfxFloatKey(1f, 0.45f) }
            }, VfxLayerPriority.Core, VfxQualityTier.Performance) with
        { Beat = VfxBeatKind.Contact, ThemeSlot = VfxThemeSlot.Primary },
            new VfxLayerControlSpec { ParameterName = "radius", Targets = VfxControlTarget.ParticleJitter, Weight = 0.75f, MinMultiplier = 0.5f, MaxMultiplier = 4f },
            new VfxLayerControlSpec
            {
                ParameterName = "power",
                Targets = VfxControlTarget.ParticleCount | VfxControlTarget.ParticleSize | VfxControlTarget.ParticleEmissionGain,
                Weight = 0.7f, MinMultiplier = 0.35f, MaxMultiplier = 2.4f
            }));

        // R4 cinders — soot cells the direction trajectory flung (sub-pixel
        // while flying), condensing into readable spheres through their summit,
        // darkening as the heat collapses. One lit family (frame hierarchy): the
        // darkening is a warm burn-out, not a charcoal spray; the system's real
        // constituency is the sweep/collapse heart, not a broad dark-smoke peak.
        e.Layers.Add(VfxCatalogBuilders.WithControls(
            VfxCatalogBuilders.ParticleLayer("inferno.sootchunks", new ParticleEmitterSpec
            {
                Id = "inferno.sootchunks", MaskShape = VfxParticleMaskShape.SmokeCurl,
                Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.SmokeCurl),
                BlendMode = VfxBlendMode.AlphaPremultiplied, AlphaAdditive = 0f,
                DelaySeconds = 0.14f, Count = 10,
                LifetimeMinSeconds = 0.6f, LifetimeMaxSeconds = 1.2f,
                SizeMin = 0.34f, SizeMax = 0.7f,
                SpawnOffset = new VfxVec3(0, 0.4f, 0), EmitShape = VfxParticleEmitShape.Disc, EmitRadius = 0.5f,
                VelocityBase = new VfxVec3(0, 2.6f, 0), VelocitySpread = new VfxVec3(0.8f, 1f, 0.8f),
                Drag = 1.6f, TurbulenceStrength = 0.45f,
                ColorStops = new()
                {
                    new VfxColorStop(0f, new VfxColor(0.05f, 0.045f, 0.05f, 0f)),
                    new VfxColorStop(0.25f, new VfxColor(0.055f, 0.05f, 0.06f, 0.6f)),
                    new VfxColorStop(0.75f, new VfxColor(0.03f, 0.03f, 0.035f, 0.42f)),
                    new VfxColorStop(1f, VfxColor.Transparent)
                }
            }, VfxLayerPriority.Important, VfxQualityTier.Performance),
            new VfxLayerControlSpec { ParameterName = "radius", Targets = VfxControlTarget.ParticleJitter, Weight = 0.7f, MinMultiplier = 0.5f, MaxMultiplier = 3.5f },
            new VfxLayerControlSpec
            {
                ParameterName = "power",
                Targets = VfxControlTarget.ParticleCount | VfxControlTarget.ParticleSize,
                Weight = 0.6f, MinMultiplier = 0.35f, MaxMultiplier = 2f
            }));

        // Heart trajectory — the embers the direction flung (melted, bloom-colored),
        // returning and settling as flattening cinders. The cached trail field
        // folds into this and the cinder layer above (carried by the gated
        // StrideUnionEngine seam at a volumetric tier).
        e.Layers.Add(VfxCatalogBuilders.WithControls(
            VfxCatalogBuilders.ParticleLayer("inferno.emberfall", new ParticleEmitterSpec
            {
                Id = "inferno.emberfall", MaskShape = VfxParticleMaskShape.EmberStreak,
                Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.EmberStreak),
                BlendMode = VfxBlendMode.Additive, DelaySeconds = 0.1f,
                Count = 22, LifetimeMinSeconds = 0.9f, LifetimeMaxSeconds = 1.7f,
                SizeMin = 0.1f, SizeMax = 0.24f,
                SpawnOffset = new VfxVec3(0, 0.5f, 0), EmitShape = VfxParticleEmitShape.Disc, EmitRadius = 0.7f,
                VelocityBase = new VfxVec3(0, 8.5f, 0), VelocitySpread = new VfxVec3(2.6f, 2.4f, 2.6f),
                SpeedVariance = 0.65f, GravityY = -11f, Drag = 0.35f,
                ShapeKind = VfxParticleShapeKind.VelocityAligned, VelocityStretchFactor = 2.2f,
                ColorStops =
                {
                    new VfxColorStop(0f, new VfxColor(1f, 0.86f, 0.5f, 0.92f)),
                    new VfxColorStop(0.6f, new VfxColor(1f, 0.38f, 0.06f, 0.60f)),
                    new VfxColorStop(1f, new VfxColor(0.35f, 0.05f, 0.01f, 0f))
                }
            }, VfxLayerPriority.Core, VfxQualityTier.Performance) with
        { Beat = VfxBeatKind.DirectionalBurst, ThemeSlot = VfxThemeSlot.Primary },
            new VfxLayerControlSpec { ParameterName = "radius", Targets = VfxControlTarget.ParticleVelocity | VfxControlTarget.ParticleJitter, Weight = 0.85f, MinMultiplier = 0.5f, MaxMultiplier = 6f }));

        // Collapse light — the detonation self-illuminates and dies out as the
        // heat settles (the mark lifecycle: collapse + FadeOut).
        e.Layers.Add(VfxCatalogBuilders.WithControls(
            VfxCatalogBuilders.LightLayer("inferno.light", new VfxTimeline(0f, 2.1f, 0.02f, 1.3f),
                new VfxColor(1f, 0.58f, 0.2f, 1f), 6f, 8f, new VfxVec3(0, 0.9f, 0)) with
        {
            Beat = VfxBeatKind.Contact, ThemeSlot = VfxThemeSlot.Primary,
            Light = new LightLayerSpec
            {
                Color = new VfxColor(1f, 0.58f, 0.2f, 1f), PeakIntensity = 6f, Radius = 8f,
                IntensityCurve = { new VfxFloatKey(0f, 1.5f), new VfxFloatKey(0.18f, 1.1f), new VfxFloatKey(0.55f, 0.5f), new VfxFloatKey(1f, 0f) },
                FlickerAmount = 0.18f, EndColor = new VfxColor(0.85f, 0.22f, 0.05f, 1f)
            }
        }, new VfxLayerControlSpec { ParameterName = "power", Targets = VfxControlTarget.LightIntensity, Weight = 0.7f, MinMultiplier = 0.4f, MaxMultiplier = 2.2f }));

        // R6 — ground fire that grows to its own ~0.13 s rise and persists ~1 s.
        e.Layers.Add(VfxCatalogBuilders.WithControls(
            VfxCatalogBuilders.ParticleLayer("inferno.groundfire", new ParticleEmitterSpec
            {
                Id = "inferno.groundfire", MaskShape = VfxParticleMaskShape.FlameLick,
                Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.FlameLick),
                BlendMode = VfxBlendMode.AlphaPremultiplied, AlphaAdditive = 0.35f,
                DelaySeconds = 0.16f, Count = 18,
                LifetimeMinSeconds = 0.6f, LifetimeMaxSeconds = 1.3f,
                SizeMin = 0.3f, SizeMax = 0.62f,
                SpawnOffset = new VfxVec3(0, 0.12f, 0), EmitShape = VfxParticleEmitShape.Disc,
                EmitPlacement = VfxEmitPlacement.Shell, EmitRadius = 0.85f,
                VelocityBase = new VfxVec3(0, 1.5f, 0), VelocitySpread = new VfxVec3(0.35f, 0.7f, 0.35f),
                Drag = 1.3f, TurbulenceStrength = 0.4f,
                ColorStops =
                {
                    new VfxColorStop(0f, new VfxColor(1f, 0.7f, 0.28f, 0.7f)),
                    new VfxColorStop(1f, new VfxColor(0.4f, 0.08f, 0.02f, 0f))
                }
            }, VfxLayerPriority.Important, VfxQualityTier.Performance) with
        { Beat = VfxBeatKind.Residue, ThemeSlot = VfxThemeSlot.Primary, MinLevel = 2 },
            new VfxLayerControlSpec { ParameterName = "radius", Targets = VfxControlTarget.ParticleJitter, Weight = 1f, MinMultiplier = 0.5f, MaxMultiplier = 7f }));

        // R7 — aftermath plume: calm dark smoke settling over the scorch; the
        // billow-after-collapse tail. Gated to the settled tier (frame hierarchy):
        // the lit statement stays the flame/ash sweep, not a persistent dark floor.
        e.Layers.Add(VfxCatalogBuilders.WithControls(
            VfxCatalogBuilders.ParticleLayer("inferno.plume", new ParticleEmitterSpec
            {
                Id = "inferno.plume", MaskShape = VfxParticleMaskShape.SmokeCurl,
                Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.SmokeCurl),
                BlendMode = VfxBlendMode.AlphaPremultiplied, DelaySeconds = 0.45f,
                Count = 14, LifetimeMinSeconds = 1.4f, LifetimeMaxSeconds = 2.3f,
                SizeMin = 0.55f, SizeMax = 1.15f,
                SpawnOffset = new VfxVec3(0, 0.35f, 0), PositionJitter = new VfxVec3(0.6f, 0.2f, 0.6f),
                VelocityBase = new VfxVec3(0, 1.35f, 0), VelocitySpread = new VfxVec3(0.3f, 0.4f, 0.3f),
                Drag = 0.7f, CurlStrength = 0.55f,
                ColorStops = { new VfxColorStop(0f, new VfxColor(0.34f, 0.28f, 0.26f, 0.34f)), new VfxColorStop(1f, VfxColor.Transparent) },
                SizeCurve = { new VfxFloatKey(0f, 0.6f), new VfxFloatKey(1f, 1.6f) }
            }, VfxLayerPriority.Accent, VfxQualityTier.Balanced) with
        { Beat = VfxBeatKind.Residue, MinLevel = 3 },
            new VfxLayerControlSpec { ParameterName = "radius", Targets = VfxControlTarget.ParticleJitter, Weight = 0.7f, MinMultiplier = 0.5f, MaxMultiplier = 4f }));

        // R7 — scorch linger: the burnt stamp remains after 2 s, its glow fading first.
        e.Layers.Add(VfxCatalogBuilders.WithControls(
            VfxCatalogBuilders.MeshLayer(
                "inferno.scorch.linger", VfxMeshKind.Sphere, new VfxTimeline(0.9f, 2.5f, 0.25f, 1.4f),
                new VfxColor(0.09f, 0.05f, 0.03f, 0.26f), new VfxColor(0.34f, 0.15f, 0.06f, 0.09f),
                VfxBlendMode.AlphaPremultiplied,
                VfxCatalogBuilders.WithParams(
                    VfxCatalogBuilders.Shader("ForgeGroundSigilSdfShader", "ground-sigil",
                        "Assets/Shaders/ForgeGroundSigilSdfShader.sdsl",
                        ("shape", "scorchBranches"), ("palette", "scorch")),
                    ("radius", 0.84f), ("edgeWidth", 0.05f), ("crackAmount", 1.0f), ("noiseAmount", 0.40f)),
                position: new VfxVec3(0, 0.04f, 0), scale: new VfxVec3(0.94f, 0.03f, 0.94f),
                quality: VfxQualityTier.Performance) with
        { Beat = VfxBeatKind.Residue, MinLevel = 4 },
            new VfxLayerControlSpec
            {
                ParameterName = "radius", Targets = VfxControlTarget.ScaleXz,
                Weight = 1f, MinMultiplier = 0.3f, MaxMultiplier = 9f
            }));

        // Hot distortion lens at the core riding the radius.
        e.Layers.Add(VfxCatalogBuilders.WithControls(
            VfxCatalogBuilders.FullscreenLayer("inferno.distortion",
                VfxCatalogBuilders.Shader("ForgeExplosiveImpulseShader", "distortion",
                    "Assets/Shaders/ForgeExplosiveImpulseShader.sdsl", ("recipe", "aldeto-nova")),
                requiresDepth: true, new VfxTimeline(0.02f, 0.55f, 0.02f, 0.34f),
                VfxQualityTier.Quality, VfxMeshKind.Sphere, VfxBlendMode.Additive, 0.05f) with
        { Beat = VfxBeatKind.Contact, MinLevel = 4 },
            new VfxLayerControlSpec { ParameterName = "radius", Targets = VfxControlTarget.ScaleXz, Weight = 0.4f, MinMultiplier = 0.5f, MaxMultiplier = 2.2f }));

        // The shake fires at normalized time 0.015, which is about 0.054 s into the 3.6 s
        // duration, so it lands on the contact beat just ahead of the 0.18 s peak. It is gated to
        // level 4, the same as the distortion and scorch linger, so lower levels lose all three
        // together.
        e.Events.Add(new VfxTimedEventSpec { Id = "inferno.shake", NormalizedTime = 0.015f, Action = VfxEventAction.CameraShake, Magnitude = 1.1f, MinLevel = 4 });
        // The smoulder child spawns at normalized time 0.55, which is about 1.98 s, while the
        // plume and scorch linger are still visible, so the handoff overlaps instead of leaving a
        // gap. It is gated at level 2 like the ground fire, and the id must match a registered
        // effect for the spawn to resolve.
        e.Events.Add(new VfxTimedEventSpec { Id = "inferno.smolder", NormalizedTime = 0.55f, Action = VfxEventAction.SpawnEffect, TargetEffectId = "child.smolder.aftermath", Magnitude = 1f, MinLevel = 2 });
        return e;
    }
}
