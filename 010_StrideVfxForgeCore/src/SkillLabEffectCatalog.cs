/*
 * Builds a fixed set of effect specs (two beam variants, a poison status, a melee cleave and a
 * contagion status) from catalog builder helpers and emitter presets, and separately reshapes
 * three other specs by Id. CreateEffects calls one private factory per effect; Beam takes a wire
 * flag and sends its result through ElectricalStripAuthoring before returning. Each factory sets a
 * MinLevel on most of its layers, and that gates which layers appear as the effect escalates.
 * PolishAuditedEffect edits the Layers list of the spec it receives and returns that same
 * instance, and it expects certain named layers to exist.
 */
#pragma warning disable IDE0008
namespace StrideVfxForge.Core;

public static class SkillLabEffectCatalog
{
    /// <summary>
    /// Upper bound for the beam "length" parameter and for every length control in Beam, so
    /// changing it moves both the parameter range and the control clamps together.
    /// </summary>
    public const float LiveSegmentMaxLength = 40.0f;

    /// <summary>
    /// Dispatches on spec.Id; any Id other than the three handled ones comes back untouched. Copies
    /// are made with with-expressions and then stored or appended, so layer order is kept and new
    /// layers go at the end.
    /// </summary>
    internal static VfxEffectSpec PolishAuditedEffect(VfxEffectSpec spec)
    {
        if (spec.Id == "child.beam.scorch")
        {
            // The light removal runs before the lookups below. The smoke and stain layers are
            // found afterwards, so their clones carry no light either.
            spec.Layers.RemoveAll(layer => layer.Light is not null);
            // Single throws when there is no layer with this Id and when there is more than one,
            // so the scorch spec must contain exactly one smoke layer.
            var smoke = spec.Layers.Single(layer => layer.Id == "beamscorch.smoke");
            // Derived from the smoke layer: three small particles drifting up at 0.3, shown from
            // level 2.
            spec.Layers.Add(smoke with
            {
                Id = "beamscorch.rising-heat",
                MinLevel = 2,
                Particle = smoke.Particle with
                {
                    Id = "beamscorch.rising-heat",
                    Count = 3,
                    VelocityBase = new VfxVec3(0, 0.3f, 0),
                    SizeMin = 0.08f,
                    SizeMax = 0.2f,
                },
            });
            // Accent embers from level 3: four sparks stretched along their velocity, rising at
            // 0.4 and pulled down by gravity -2, living 0.2 to 0.45 seconds.
            spec.Layers.Add(VfxCatalogBuilders.ParticleLayer(
                "beamscorch.embers",
                ParticleEmitterPresets.Spark("beamscorch.embers", 4) with
                {
                    ShapeKind = VfxParticleShapeKind.VelocityAligned,
                    VelocityStretchFactor = 3,
                    SizeMin = 0.025f,
                    SizeMax = 0.05f,
                    LifetimeMinSeconds = 0.2f,
                    LifetimeMaxSeconds = 0.45f,
                    VelocityBase = new VfxVec3(0, 0.4f, 0),
                    GravityY = -2,
                },
                VfxLayerPriority.Accent) with { MinLevel = 3 });
            // The stain layer is the source for a level-4 overlay whose mesh Recolor rebuilds with
            // an additive orange that fades to transparent.
            var crack = spec.Layers.Single(layer => layer.Id == "beamscorch.stain");
            spec.Layers.Add(crack with
            {
                Id = "beamscorch.hot-cracks",
                MinLevel = 4,
                Timeline = new VfxTimeline(0, 0.6f, 0.06f, 0.4f),
                Mesh = Recolor(crack.Mesh, new VfxColor(0.8f, 0.25f, 0.07f, 0.25f), VfxBlendMode.Additive),
            });
        }
        else if (spec.Id == "hero.ground.sigil")
        {
            // Every beacon layer is dropped first, so the index loop below walks only the
            // remaining layers.
            spec.Layers.RemoveAll(layer => layer.Id == "sigil.beacon");
            // An index loop is used so each replacement is written back into the same slot; a
            // foreach could not assign into the list.
            for (var index = 0; index < spec.Layers.Count; index++)
            {
                var layer = spec.Layers[index];
                // The two checks are independent; a layer matching neither Id stays as it was.
                if (layer.Id == "sigil.pulse")
                {
                    spec.Layers[index] = layer with { MinLevel = 2 };
                }
                if (layer.Id == "sigil.orbiters")
                {
                    // The orbiters become velocity-aligned ember streaks. The shader is taken from
                    // ForMask with the same mask so the mask and shader agree.
                    spec.Layers[index] = layer with
                    {
                        Particle = layer.Particle with
                        {
                            MaskShape = VfxParticleMaskShape.EmberStreak,
                            Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.EmberStreak),
                            ShapeKind = VfxParticleShapeKind.VelocityAligned,
                            VelocityStretchFactor = 3,
                        },
                    };
                }
            }
            // Looked up after the loop has finished; Single again needs exactly one "sigil.rune"
            // layer.
            var rune = spec.Layers.Single(layer => layer.Id == "sigil.rune");
            // Level-4 counter-rotating copy of the rune: 72% of its scale, placed at height 0.065,
            // turning at -12 degrees per second about Y, recolored but keeping the rune's own
            // blend mode.
            spec.Layers.Add(rune with
            {
                Id = "sigil.countertrace",
                MinLevel = 4,
                Transform = rune.Transform with
                {
                    Scale = rune.Transform.Scale * 0.72f,
                    Position = new VfxVec3(0, 0.065f, 0),
                },
                AngularVelocityDegrees = new VfxVec3(0, -12, 0),
                Mesh = Recolor(rune.Mesh, new VfxColor(0.8f, 0.55f, 0.75f, 0.45f), rune.Mesh.BlendMode),
            });
        }
        else if (spec.Id == "hero.area.impact")
        {
            // Same write-back loop as the sigil case. Three independent Id checks; layers with
            // other Ids are kept.
            for (var index = 0; index < spec.Layers.Count; index++)
            {
                var layer = spec.Layers[index];
                // Denser burst: 22 particles with a color ramp that goes from warm yellow to
                // orange at 0.4 and to transparent at 1.
                if (layer.Id == "area.burst")
                {
                    spec.Layers[index] = layer with
                    {
                        Particle = layer.Particle with
                        {
                            Count = 22,
                            SizeMax = 0.34f,
                            ColorStops =
                            [
                                new VfxColorStop(0, new VfxColor(1, 0.85f, 0.55f, 0.6f)),
                                new VfxColorStop(0.4f, new VfxColor(1, 0.45f, 0.15f, 0.45f)),
                                new VfxColorStop(1, VfxColor.Transparent),
                            ],
                        },
                    };
                }
                // The column is held back to level 2 and turned into narrow ember streaks sized
                // 0.04 to 0.09.
                if (layer.Id == "area.column")
                {
                    spec.Layers[index] = layer with
                    {
                        MinLevel = 2,
                        Particle = layer.Particle with
                        {
                            MaskShape = VfxParticleMaskShape.EmberStreak,
                            Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.EmberStreak),
                            ShapeKind = VfxParticleShapeKind.VelocityAligned,
                            VelocityStretchFactor = 3,
                            SizeMin = 0.04f,
                            SizeMax = 0.09f,
                        },
                    };
                }
                // The updraft moves up to level 4, so only the top level shows it.
                if (layer.Id == "area.dust.updraft")
                {
                    spec.Layers[index] = layer with { MinLevel = 4 };
                }
            }
        }
        // Same instance that was passed in, now changed where its Id matched.
        return spec;
    }

    /// <summary>
    /// Builds a new mesh spec and copies over only the fields listed here; any other MeshLayerSpec
    /// property falls back to its default rather than the source value. The end color is always
    /// transparent.
    /// </summary>
    private static MeshLayerSpec Recolor(MeshLayerSpec mesh, VfxColor color, VfxBlendMode blend) => new()
    {
        MeshKind = mesh.MeshKind,
        BlendMode = blend,
        StartColor = color,
        EndColor = VfxColor.Transparent,
        Shader = mesh.Shader,
        GrowthEase = mesh.GrowthEase,
        GrowthSeconds = mesh.GrowthSeconds,
        FadeStyle = mesh.FadeStyle,
        GroundConform = mesh.GroundConform,
    };

    /// <summary>
    /// Each call runs every factory again and so yields new spec instances in this fixed order:
    /// laser, wire, poison, cleave, contagion.
    /// </summary>
    public static IEnumerable<VfxEffectSpec> CreateEffects() =>
        [Beam(false), Beam(true), Poison(), Cleave(), Contagion()];

    /// <summary>
    /// The wire flag picks the blue accent over the violet one, the electric filament shader,
    /// thicker filaments, a stronger wiggle, the smoke layer Id and the final authoring pass.
    /// </summary>
    private static VfxEffectSpec Beam(bool wire)
    {
        // Saturated (not dead-white) so ACES leaves the hue intact.
        var accent = wire ? new VfxColor(0.2f, 0.7f, 1, 0.8f) : new VfxColor(0.5f, 0.3f, 1, 0.8f);
        // A 3600-second duration with 3600-second layer timelines keeps the segment alive while it
        // is held. The length parameter defaults to 12 within 0.001 to LiveSegmentMaxLength.
        var spec = new VfxEffectSpec
        {
            Id = wire ? "aldeto.skill.stormlink-wire" : "aldeto.skill.laser-channel",
            Category = "skill.beam",
            DurationSeconds = 3600,
            Levels = VfxCatalogBuilders.EscalatingLevels(),
            PrimaryColor = accent,
            SecondaryColor = new VfxColor(0.08f, 0.15f, 0.40f, 0),
            Budget = VfxBudgetSpec.CombatFeedback,
            Parameters =
            [
                VfxCatalogBuilders.FloatParam("length", 12, 0.001f, LiveSegmentMaxLength),
                VfxCatalogBuilders.PowerParam(),
            ],
            Intent = new()
            {
                Purpose = "Held live segment",
                PrimaryShape = "continuous beam",
                Importance = VfxImportanceTier.Skill,
                PeakSeconds = 0.1f,
            },
        };
        // Four stacked filaments unlock one per level (MinLevel index + 1). The radius is 0.16 for
        // wire or 0.075 for laser, and index 3 is 1.3 times that, giving 0.208 or 0.0975. Only
        // index 0 lifts its alpha to 0.85. Length drives ScaleY and PositionZ with factor 1; power
        // drives ScaleXz within 0.5 to 2.
        for (var index = 0; index < 4; index++)
        {
            var filamentRadius = (wire ? 0.16f : 0.075f) * (index == 3 ? 1.3f : 1);
            spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.MeshLayer(
                    $"channel.filament{index}",
                    VfxMeshKind.Beam,
                    new VfxTimeline(0, 3600, 0.12f, 0.22f),
                    accent with { A = index == 0 ? 0.85f : accent.A },
                    VfxColor.Transparent,
                    VfxBlendMode.Additive,
                    wire
                        ? VfxCatalogBuilders.Shader("ForgeElectricFilamentShader", "beam", "Assets/Shaders/ForgeElectricFilamentShader.sdsl")
                        : VfxCatalogBuilders.Shader("ForgeBeamCoreShader", "beam", "Assets/Shaders/ForgeBeamCoreShader.sdsl"),
                    growthSeconds: 0.08f,
                    position: new VfxVec3(0, 0, 0.5f),
                    rotation: new VfxVec3(90, 0, 0),
                    scale: new VfxVec3(filamentRadius, 1, filamentRadius)) with { MinLevel = index + 1, Priority = VfxLayerPriority.Core, Beat = VfxBeatKind.Sustain },
                VfxCatalogBuilders.Control("length", VfxControlTarget.ScaleY | VfxControlTarget.PositionZ, 1, 0.001f, LiveSegmentMaxLength),
                VfxCatalogBuilders.Control("power", VfxControlTarget.ScaleXz, 1, 0.5f, 2)));
        }
        // The sheath sets no MinLevel here. Its alpha is 0.07 for wire and 0.14 for laser, and it
        // gets only a length control, so power does not thicken it.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.MeshLayer(
                "channel.sheath",
                VfxMeshKind.Beam,
                new VfxTimeline(0, 3600, 0.1f, 0.3f),
                accent with { A = wire ? 0.07f : 0.14f },
                VfxColor.Transparent,
                VfxBlendMode.Additive,
                growthSeconds: 0.12f,
                position: new VfxVec3(0, 0, 0.5f),
                rotation: new VfxVec3(90, 0, 0),
                scale: new VfxVec3(0.28f, 1, 0.28f)) with { Priority = VfxLayerPriority.Important },
            VfxCatalogBuilders.Control("length", VfxControlTarget.ScaleY | VfxControlTarget.PositionZ, 1, 0.001f, LiveSegmentMaxLength)));
        // Contact sparks start at Z 1, and the length control shifts that Z. WorldTrail anchoring
        // with 24 spawns per second leaves the sparks behind as the endpoint moves.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer("channel.contact", ParticleEmitterPresets.Spark("channel.contact", 12) with
        {
            Looping = true,
            SpawnRate = 24,
            AnchorSpace = VfxAnchorSpace.WorldTrail,
            LifetimeMinSeconds = 0.15f,
            LifetimeMaxSeconds = 0.35f,
            ShapeKind = VfxParticleShapeKind.VelocityAligned,
            VelocityStretchFactor = 2.5f,
            SizeMin = 0.025f,
            SizeMax = 0.08f,
            VelocityBase = new VfxVec3(0, 1.2f, -0.6f),
            ColorStops = [new VfxColorStop(0, accent), new VfxColorStop(1, VfxColor.Transparent)],
        }, VfxLayerPriority.Important) with { Transform = new VfxTransformSpec(new VfxVec3(0, 0, 1), VfxVec3.Zero, VfxVec3.One) },
            VfxCatalogBuilders.Control("length", VfxControlTarget.PositionZ, 1, 0.001f, LiveSegmentMaxLength)));
        // Two helix flows along Z with phases 0 and π, so they wind on opposite sides of the axis.
        // The first unlocks at level 2 and the second at level 4. Wire raises the wiggle to 0.08
        // at 16.7 Hz from 0.01 at 3 Hz.
        for (var index = 0; index < 2; index++)
        {
            spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer($"channel.flow{index}", ParticleEmitterPresets.Spark($"channel.flow{index}", 24) with
            {
                Looping = true,
                SpawnRate = 60,
                EmitShape = VfxParticleEmitShape.Line,
                EmitAxis = new VfxVec3(0, 0, 1),
                EmitHeight = 6,
                EmitRadius = 0.06f,
                AnchorSpace = VfxAnchorSpace.LocalStick,
                ShapeKind = VfxParticleShapeKind.VelocityAligned,
                VelocityBase = new VfxVec3(0, 0, 4),
                VelocitySpread = VfxVec3.Zero,
                SizeMin = 0.02f,
                SizeMax = 0.045f,
                LifetimeMinSeconds = 0.12f,
                LifetimeMaxSeconds = 0.25f,
                VelocityStretchFactor = 5,
                WiggleAmplitude = wire ? 0.08f : 0.01f,
                WiggleFrequency = wire ? 16.7f : 3,
                Parametric = new ParametricMotionSpec
                {
                    Kind = VfxParametricKind.Helix,
                    Axis = new VfxVec3(0, 0, 1),
                    Amplitude = 0.14f,
                    FrequencyHz = 4,
                    Phase = index * MathF.PI,
                    PhaseJitter = 0,
                    AxialRise = 0,
                },
                ColorStops = [new VfxColorStop(0, accent), new VfxColorStop(1, VfxColor.Transparent)],
            }, VfxLayerPriority.Important) with
            {
                Transform = new VfxTransformSpec(new VfxVec3(0, 0, 0.5f), VfxVec3.Zero, VfxVec3.One),
                MinLevel = index == 0 ? 2 : 4,
            }, VfxCatalogBuilders.Control("length", VfxControlTarget.PositionZ, 1, 0.001f, LiveSegmentMaxLength)));
        }
        // Two spinning rings at Z 0 and Z 1, each moved by the length control and widened by
        // power. The color is the accent times 1.8, so for the laser (0.5, 0.3, 1) it becomes
        // (0.9, 0.54, 1.8), and channels above 1 are kept as is.
        for (var index = 0; index < 2; index++)
        {
            spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.MeshLayer($"channel.focus{index}", VfxMeshKind.Ring, new VfxTimeline(0, 3600, 0.06f, 0.3f), new VfxColor(accent.R * 1.8f, accent.G * 1.8f, accent.B * 1.8f, 0.5f), VfxColor.Transparent, VfxBlendMode.Additive, growthSeconds: 0.08f, position: new VfxVec3(0, 0, index), rotation: new VfxVec3(90, 0, 0), scale: new VfxVec3(0.24f, 0.03f, 0.24f)) with { AngularVelocityDegrees = new VfxVec3(0, 0, 70), Priority = VfxLayerPriority.Important },
                VfxCatalogBuilders.Control("length", VfxControlTarget.PositionZ, 1, 0.001f, LiveSegmentMaxLength),
                VfxCatalogBuilders.Control("power", VfxControlTarget.ScaleXz, 1, 0.5f, 2)));
        }
        // A level-3 smoke accent on the Performance quality tier, placed at Z 1. Its Id is
        // "wire.crawl" or "channel.heat" depending on the flag, and its alpha starts at 0.18 of
        // the accent.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(VfxCatalogBuilders.ParticleLayer(wire ? "wire.crawl" : "channel.heat", ParticleEmitterPresets.Smoke(wire ? "wire.crawl" : "channel.heat", 6) with
        {
            Looping = true,
            SpawnRate = 5,
            SizeMin = 0.06f,
            SizeMax = 0.3f,
            LifetimeMinSeconds = 0.3f,
            LifetimeMaxSeconds = 0.6f,
            VelocityBase = new VfxVec3(0, 0.4f, 0),
            CurlStrength = 0.3f,
            ColorStops = [new VfxColorStop(0, accent with { A = 0.18f }), new VfxColorStop(1, VfxColor.Transparent)],
        }, VfxLayerPriority.Accent, VfxQualityTier.Performance) with { Transform = new VfxTransformSpec(new VfxVec3(0, 0, 1), VfxVec3.Zero, VfxVec3.One), MinLevel = 3 },
            VfxCatalogBuilders.Control("length", VfxControlTarget.PositionZ, 1, 0.001f, LiveSegmentMaxLength)));
        // Wire specs finish through Apply and laser specs through Laser, so the returned spec is
        // whatever that pass produces from the layers built above.
        return wire ? ElectricalStripAuthoring.Apply(spec) : ElectricalStripAuthoring.Laser(spec);
    }

    /// <summary>
    /// Long-running status effect with body-hugging smoke, dripping sparks and a ground halo at the
    /// top level.
    /// </summary>
    private static VfxEffectSpec Poison()
    {
        var spec = new VfxEffectSpec
        {
            Id = "aldeto.status.poisoned",
            Category = "status.poison",
            DurationSeconds = 3600,
            Levels = VfxCatalogBuilders.EscalatingLevels(),
            Budget = VfxBudgetSpec.CombatFeedback,
            PrimaryColor = new VfxColor(0.3f, 0.7f, 0.12f, 0.4f),
            Intent = new() { Purpose = "Poison family tier", PrimaryShape = "body miasma", Importance = VfxImportanceTier.Skill, PeakSeconds = 0.5f },
        };
        // Miasma: body-hugging billowing mound (~1-1.5 m accessible), not a 2 m wall.
        for (var index = 0; index < 3; index++)
        {
            // Three stacked miasma layers spawning 3, 4 and 5 per second at heights 0.65, 0.95 and
            // 1.25. MinLevel maps index 0, 1, 2 to levels 1, 3, 4, so level 2 shows only the
            // lowest layer.
            spec.Layers.Add(VfxCatalogBuilders.ParticleLayer($"poison.miasma{index}", ParticleEmitterPresets.Smoke($"poison.miasma{index}", 8) with
            {
                Looping = true,
                SpawnRate = 3 + index,
                SizeMin = 0.12f,
                SizeMax = 0.4f,
                AnchorSpace = VfxAnchorSpace.LocalStick,
                SpawnOffset = new VfxVec3(0, 0.65f + index * 0.3f, 0),
                VelocityBase = new VfxVec3(0, 0.15f, 0),
                ColorStops = [new VfxColorStop(0, new VfxColor(0.26f, 0.64f, 0.1f, 0.25f)), new VfxColorStop(1, VfxColor.Transparent)],
            }, VfxLayerPriority.Important, VfxQualityTier.Performance) with
            {
                MinLevel = index == 0 ? 1 : index + 2,
            });
        }
        // Drips from level 2: small streaks starting at 0.8 high, moving down at 0.2 and pulled by
        // gravity -1.2.
        spec.Layers.Add(VfxCatalogBuilders.ParticleLayer("poison.drips", ParticleEmitterPresets.Spark("poison.drips", 6) with
        {
            Looping = true, SpawnRate = 4, SpawnOffset = new VfxVec3(0, 0.8f, 0), GravityY = -1.2f,
            VelocityBase = new VfxVec3(0, -0.2f, 0), ShapeKind = VfxParticleShapeKind.VelocityAligned, VelocityStretchFactor = 2,
            SizeMin = 0.02f, SizeMax = 0.04f, ColorStops = [new VfxColorStop(0, new VfxColor(0.3f, 0.6f, 0.08f, 0.55f)), new VfxColorStop(1, VfxColor.Transparent)],
        }, VfxLayerPriority.Accent, VfxQualityTier.Performance) with { MinLevel = 2 });
        // A thin additive plane 1.2 wide lying just above the ground at 0.06, shown only from
        // level 4.
        spec.Layers.Add(VfxCatalogBuilders.MeshLayer("poison.touch-halo", VfxMeshKind.Plane, new VfxTimeline(0, 3600, 0.2f, 0.3f), new VfxColor(0.26f, 0.7f, 0.1f, 0.12f), VfxColor.Transparent, VfxBlendMode.Additive, position: new VfxVec3(0, 0.06f, 0), scale: new VfxVec3(1.2f, 0.02f, 1.2f), growthSeconds: 0.2f) with { MinLevel = 4 });
        return spec;
    }

    /// <summary>
    /// Short 0.6-second sweep; the radius parameter defaults to 3 within 0.1 to 12.
    /// </summary>
    private static VfxEffectSpec Cleave()
    {
        var spec = new VfxEffectSpec
        {
            Id = "aldeto.skill.wide-cleave",
            Category = "skill.melee",
            DurationSeconds = 0.60f,
            Levels = VfxCatalogBuilders.EscalatingLevels(),
            Budget = VfxBudgetSpec.CombatFeedback,
            PrimaryColor = new VfxColor(0.95f, 0.7f, 0.25f, 0.8f),
            Parameters =
            [
                VfxCatalogBuilders.FloatParam("radius", 3, 0.1f, 12),
                VfxCatalogBuilders.PowerParam(),
            ],
            Intent = new() { Purpose = "Wide Cleave sweep", PrimaryShape = "crescent sweep", Importance = VfxImportanceTier.Skill, PeakSeconds = 0.08f },
        };
        // Four arc planes, each starting 0.025 seconds after the previous one (0 to 0.075). Alpha
        // steps down by 0.1 from 0.65 to 0.35, height climbs 0.025 per layer, and one layer
        // unlocks per level.
        for (var index = 0; index < 4; index++)
        {
            spec.Layers.Add(VfxCatalogBuilders.MeshLayer($"cleave.sweep{index}", VfxMeshKind.Plane,
                new VfxTimeline(index * 0.025f, 0.28f, 0.035f, 0.18f),
                new VfxColor(0.95f, 0.7f, 0.25f, 0.65f - (index * 0.1f)),
                VfxColor.Transparent,
                VfxBlendMode.Additive,
                VfxCatalogBuilders.WithParams(VfxCatalogBuilders.Shader("ForgeOrchestratedArcShader", "arc", "Assets/Shaders/ForgeOrchestratedArcShader.sdsl"),
                    ("shape", 6)),
                position: new VfxVec3(0, 0.65f + (index * 0.025f), 1.5f),
                scale: new VfxVec3(3, 0.16f, 1.6f)) with
            {
                MinLevel = index + 1,
                // Geometry lands on contact, not on input.
                Beat = VfxBeatKind.Contact,
            });
        }
        // Level-3 dust kicked sideways at 1.2 and slowed by drag 3, on the Performance tier.
        spec.Layers.Add(VfxCatalogBuilders.ParticleLayer("cleave.dust", ParticleEmitterPresets.Smoke("cleave.dust", 12) with
        {
            SpawnOffset = new VfxVec3(0, 0.08f, 1.5f),
            SizeMin = 0.12f,
            SizeMax = 0.35f,
            LifetimeMinSeconds = 0.25f,
            LifetimeMaxSeconds = 0.6f,
            VelocityBase = new VfxVec3(1.2f, 0.15f, 0),
            Drag = 3,
            ColorStops = [new VfxColorStop(0, new VfxColor(0.32f, 0.25f, 0.16f, 0.18f)), new VfxColorStop(1, VfxColor.Transparent)],
        }, VfxLayerPriority.Accent, VfxQualityTier.Performance) with { MinLevel = 3 });
        // Level-3 streaks flying sideways at 3 with a stretch of 4, also on the Performance tier.
        spec.Layers.Add(VfxCatalogBuilders.ParticleLayer("cleave.edge-streaks", ParticleEmitterPresets.Spark("cleave.edge-streaks", 10) with
        {
            SpawnOffset = new VfxVec3(0, 0.5f, 1.6f), ShapeKind = VfxParticleShapeKind.VelocityAligned, VelocityStretchFactor = 4,
            SizeMin = 0.025f, SizeMax = 0.05f, LifetimeMinSeconds = 0.15f, LifetimeMaxSeconds = 0.25f, VelocityBase = new VfxVec3(3, 0.1f, 0),
        }, VfxLayerPriority.Accent, VfxQualityTier.Performance) with { MinLevel = 3 });
        // Level-4 residue mark just above the ground, using straight alpha blending and an alpha
        // fade so it darkens instead of glowing.
        spec.Layers.Add(VfxCatalogBuilders.MeshLayer("cleave.scuff", VfxMeshKind.Plane,
            new VfxTimeline(0.05f, 0.5f, 0.03f, 0.3f),
            new VfxColor(0.18f, 0.12f, 0.06f, 0.24f),
            VfxColor.Transparent,
            VfxBlendMode.AlphaStraight,
            VfxCatalogBuilders.WithParams(VfxCatalogBuilders.Shader("ForgeOrchestratedArcShader", "arc", "Assets/Shaders/ForgeOrchestratedArcShader.sdsl"),
                ("shape", 6)),
            position: new VfxVec3(0, 0.04f, 1.5f),
            scale: new VfxVec3(3, 0.05f, 1.6f),
            fadeStyle: VfxMeshFadeStyle.Alpha) with
        {
            MinLevel = 4,
            Beat = VfxBeatKind.Residue,
        });
        // Runs after every layer is added, so the sweeps, dust, streaks and scuff all get the
        // radius control; a layer appended after this loop would not. The factor is one third
        // against a default of 3, and the control is clamped to 0.1 to 4.
        for (var index = 0; index < spec.Layers.Count; index++)
        {
            spec.Layers[index] = VfxCatalogBuilders.WithControls(spec.Layers[index], VfxCatalogBuilders.Control("radius",
                VfxControlTarget.ScaleXz | VfxControlTarget.PositionZ,
                0.33333334f,
                0.1f,
                4));
        }
        return spec;
    }

    /// <summary>
    /// A single half-second wisp. The theme parameter defaults to 4 within 0 to
    /// VfxThemeRecolor.MaxThemeValue, and the wisp is marked as the Primary theme slot so theme
    /// recoloring has a layer to target.
    /// </summary>
    private static VfxEffectSpec Contagion()
    {
        return new VfxEffectSpec
        {
            Id = "aldeto.status.contagion",
            Category = "status.poison",
            DurationSeconds = 0.5f,
            Parameters = [VfxCatalogBuilders.IntParam("theme", 4, 0, VfxThemeRecolor.MaxThemeValue)],
            Levels = VfxCatalogBuilders.EscalatingLevels(),
            Budget = VfxBudgetSpec.CombatFeedback,
            Layers =
            [
                VfxCatalogBuilders.ParticleLayer("contagion.wisp", ParticleEmitterPresets.Smoke("contagion.wisp", 6) with
                {
                    SizeMin = 0.08f,
                    SizeMax = 0.2f,
                    LifetimeMinSeconds = 0.2f,
                    LifetimeMaxSeconds = 0.4f,
                    ColorStops = [new VfxColorStop(0, new VfxColor(0.3f, 0.7f, 0.15f, 0.3f)), new VfxColorStop(1, VfxColor.Transparent)],
                }, VfxLayerPriority.Core, VfxQualityTier.Performance) with
                {
                    ThemeSlot = VfxThemeSlot.Primary,
                },
            ],
        };
    }
}
