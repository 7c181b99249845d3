/*
 * Builds two catalog effect specs: a radial war shout and a looping projectile trail. Each factory
 * fills a new VfxEffectSpec with identity, timing, budget and palette, then adds parameters, a
 * default level spec, one proxy body, a list of layers and, for the war shout, a timed event, and
 * returns the spec. Layers and controls refer to parameters by string name ("power", "radius"), so
 * those names must match the parameters added to the same spec. MinLevel on a layer or event adds
 * it only at higher detail levels; entries without it form the base effect.
 */
using System;
using System.Collections.Generic;
using StrideVfxForge.Core;

namespace StrideVfxForge.Core;

public static partial class AldetoEffectCatalog
{
    // ------------------------------------------------------------------
    // skill.warcry — radial war shout.
    // ------------------------------------------------------------------
    private static VfxEffectSpec SkillWarcry()
    {
        // The whole shout lasts 1.6 seconds and peaks at 0.1 seconds, which falls inside the thump
        // layer's 0 to 0.22 second timeline.
        var spec = new VfxEffectSpec
        {
            Id = "aldeto.skill.warcry",
            Category = "skill.utility",
            DurationSeconds = 1.6f,
            QualityTier = VfxQualityTier.Balanced,
            Budget = VfxBudgetSpec.CombatOneShot,
            PaletteId = "skill-warcry",
            PrimaryColor = new VfxColor(0.55f, 0.35f, 0.75f, 0.9f),
            SecondaryColor = new VfxColor(0.2f, 0.1f, 0.3f, 0.4f),
            Intent = new VfxEffectIntentSpec
            {
                Purpose = "Radial war shout to the true taunt radius",
                Importance = VfxImportanceTier.Skill,
                PrimaryShape = "radial war shout front",
                PeakSeconds = 0.1f,
            },
        };
        // The theme parameter goes first; the radius and power parameters that follow are the ones
        // every control and the proxy below refer to by name.
        spec.Parameters.Add(ThemeParam(VfxTheme.Fire));
        // Registered under the name "radius". The proxy's ScaleParameter and every "radius"
        // control below look it up by that string, so renaming it means renaming all of them.
        spec.Parameters.Add(VfxCatalogBuilders.RadiusParam(14.5f, 0.5f, WarcryMaxRadius));
        // Registered under the name "power". It drives the thump's XZ scale, the light intensity,
        // the risers' count and the banner's count and emission gain.
        spec.Parameters.Add(VfxCatalogBuilders.PowerParam(1f, 0.3f, 2f));
        // A default level spec. Later entries with MinLevel 2, 3 or 4 build on the unconditioned
        // layers as the level rises.
        spec.Levels = new VfxLevelSpec();
        // The expanding front is a sphere proxy that lives from 0.07 to 0.9 seconds. Its scale
        // eases out from 0.08 to 1 and is tied to the "radius" parameter, so a larger taunt radius
        // gives a larger front.
        spec.Proxies.Add(new VfxProxyBodySpec
        {
            Id = "warcry.front",
            Kind = VfxProxyBodyKind.Sphere,
            Radius = 1f,
            LocalOffset = new VfxVec3(0, 0.5f, 0),
            StartSeconds = 0.07f,
            EndSeconds = 0.9f,
            ScaleCurve = { new VfxFloatKey(0f, 0.08f), new VfxFloatKey(1f, 1f) },
            ScaleCurveEase = VfxCurveEase.EaseOut,
            ScaleParameter = "radius",
        });

        // Epicenter thump is the one brief punchy anchor; the front ring and
        // optional shockwave particles own the propagation illusion.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(
            VfxCatalogBuilders.MeshLayer("warcry.thump",
                VfxMeshKind.Sphere, new VfxTimeline(0f, 0.22f, 0.01f, 0.14f),
                new VfxColor(0.7f, 0.5f, 0.9f, 0.8f), VfxColor.Transparent,
                VfxBlendMode.Additive, null, position: new VfxVec3(0f, 1f, 0f), null,
                scale: new VfxVec3(0.5f, 0.5f, 0.5f), VfxQualityTier.Performance,
                VfxGrowthEase.EaseOutExpo, 0f, VfxMeshFadeStyle.Scale, false) with
            {
                Beat = VfxBeatKind.Contact,
                Priority = VfxLayerPriority.Core,
                ThemeSlot = VfxThemeSlot.Primary,
            },
            VfxCatalogBuilders.Control("power", VfxControlTarget.ScaleXz, 0.4f, 0.5f, 1.8f)));
        // Dust starts at 0.07 seconds, the same moment the front proxy appears, so the dust leaves
        // with the front. Its size curve grows from 0.6 to 1.4 while its color fades to
        // transparent, and "radius" drives its velocity, jitter and size so the dust keeps pace
        // with the front.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(
            VfxCatalogBuilders.ParticleLayer("warcry.dustwave", new ParticleEmitterSpec
            {
                Id = "warcry.dustwave", MaskShape = VfxParticleMaskShape.SmokeCurl,
                Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.SmokeCurl),
                MotionPattern = ParticleMotionPattern.ShockwaveVector,
                BlendMode = VfxBlendMode.AlphaPremultiplied,
                DelaySeconds = 0.07f, Count = 22,
                LifetimeMinSeconds = 0.7f, LifetimeMaxSeconds = 1.2f,
                SizeMin = 0.4f, SizeMax = 0.8f,
                SpawnOffset = new VfxVec3(0f, 0.12f, 0f), EmitRadius = 0.6f,
                Drag = 1.0f,
                ColorStops = new List<VfxColorStop>
                {
                    new VfxColorStop(0f, new VfxColor(0.60f, 0.52f, 0.48f, 0.42f)),
                    new VfxColorStop(0.6f, new VfxColor(0.40f, 0.33f, 0.30f, 0.20f)),
                    new VfxColorStop(1f, VfxColor.Transparent),
                },
                SizeCurve = new List<VfxFloatKey>
                {
                    new VfxFloatKey(0f, 0.6f), new VfxFloatKey(0.4f, 1.0f), new VfxFloatKey(1f, 1.4f),
                },
            }, VfxLayerPriority.Important) with { Beat = VfxBeatKind.EnvironmentResponse },
            VfxCatalogBuilders.Control("radius",
                VfxControlTarget.ParticleVelocity | VfxControlTarget.ParticleJitter,
                1f, 0.5f, BlinkMaxLength),
            VfxCatalogBuilders.Control("radius", VfxControlTarget.ParticleSize, 0.35f, 0.5f, 4f)));
        // The rune motes start at 0.03 seconds, ahead of the dust at 0.07, so the bright additive
        // edge reads first. Both their motion and their size follow "radius", like the dust.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(
            VfxCatalogBuilders.ParticleLayer("warcry.runefront", new ParticleEmitterSpec
            {
                Id = "warcry.runefront", MaskShape = VfxParticleMaskShape.DitherMote,
                Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.DitherMote),
                MotionPattern = ParticleMotionPattern.ShockwaveVector,
                BlendMode = VfxBlendMode.Additive, DelaySeconds = 0.03f, Count = 24,
                LifetimeMinSeconds = 0.5f, LifetimeMaxSeconds = 0.9f,
                SizeMin = 0.1f, SizeMax = 0.2f,
                SpawnOffset = new VfxVec3(0f, 0.15f, 0f), EmitRadius = 0.6f,
                ColorStops = new List<VfxColorStop>
                {
                    new VfxColorStop(0f, new VfxColor(0.75f, 0.55f, 0.95f, 0.85f)),
                    new VfxColorStop(1f, VfxColor.Transparent),
                },
            }, VfxLayerPriority.Important) with { Beat = VfxBeatKind.DirectionalBurst, ThemeSlot = VfxThemeSlot.Primary },
            VfxCatalogBuilders.Control("radius",
                VfxControlTarget.ParticleVelocity | VfxControlTarget.ParticleJitter,
                1f, 0.5f, BlinkMaxLength),
            VfxCatalogBuilders.Control("radius", VfxControlTarget.ParticleSize, 0.25f, 0.5f, 3f)));
        // The ground crack is the only war shout layer without controls. Its footprint is fixed by
        // the 2 by 0.03 by 2 plane scale and the shader's own 0.8 radius, and the plane sits 0.04
        // above the origin. The shader is found through the file path and the "ground-sigil" key
        // given here, and its settings are passed as named values.
        spec.Layers.Add(
            VfxCatalogBuilders.MeshLayer("warcry.crack",
                VfxMeshKind.Plane, new VfxTimeline(0.03f, 1f, 0.1f, 0.5f),
                new VfxColor(0.12f, 0.09f, 0.16f, 0.22f),
                new VfxColor(0.45f, 0.30f, 0.60f, 0.08f), VfxBlendMode.AlphaPremultiplied,
                VfxCatalogBuilders.WithParams(
                    VfxCatalogBuilders.Shader("ForgeGroundSigilSdfShader", "ground-sigil",
                        "Assets/Shaders/ForgeGroundSigilSdfShader.sdsl",
                        ("shape", "wardArcs")),
                    ("radius", 0.8f),
                    ("edgeWidth", 0.06f),
                    ("crackAmount", 0.9f),
                    ("noiseAmount", 0.28f)),
                position: new VfxVec3(0, 0.04f, 0), null, scale: new VfxVec3(2f, 0.03f, 2f),
                VfxQualityTier.Performance, VfxGrowthEase.Linear, 0f, VfxMeshFadeStyle.Alpha, true) with
            {
                Beat = VfxBeatKind.Residue,
            });
        // The color, the 3 peak intensity and the 10 radius appear both in the LightLayer call and
        // in the Light spec set by the with expression; change both together so they match.
        // "power" then scales the intensity.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(
            VfxCatalogBuilders.LightLayer("warcry.light",
                new VfxTimeline(0f, 0.7f, 0.02f, 0.5f),
                new VfxColor(0.65f, 0.45f, 0.9f, 1f), 3f, 10f, new VfxVec3(0, 1, 0)) with
            {
                Beat = VfxBeatKind.Contact,
                ThemeSlot = VfxThemeSlot.Primary,
                Light = new LightLayerSpec { Color = new VfxColor(0.65f, 0.45f, 0.9f, 1f), PeakIntensity = 3f, Radius = 10f },
            },
            VfxCatalogBuilders.Control("power", VfxControlTarget.LightIntensity, 0.5f, 0.5f, 2f)));
        // From level 2, eight motes taken from the preset rise at 1.1 upward. LocalStick anchoring
        // keeps them with the caster instead of spreading with the wave, and "power" scales how
        // many there are.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(
            VfxCatalogBuilders.ParticleLayer("warcry.risers",
                ParticleEmitterPresets.Mote("warcry.risers", 8) with
                {
                    LifetimeMinSeconds = 0.6f, LifetimeMaxSeconds = 1.1f,
                    SpawnOffset = new VfxVec3(0, 0.5f, 0),
                    PositionJitter = new VfxVec3(0.4f, 0.3f, 0.4f),
                    VelocityBase = new VfxVec3(0, 1.1f, 0),
                    AnchorSpace = VfxAnchorSpace.LocalStick,
                }, VfxLayerPriority.Accent) with
            {
                Beat = VfxBeatKind.Sustain,
                ThemeSlot = VfxThemeSlot.Primary,
                MinLevel = 2,
            },
            VfxCatalogBuilders.Control("power", VfxControlTarget.ParticleCount, 0.5f, 0.5f, 2f)));
        // High density only: a second, slower aftershock.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(
            VfxCatalogBuilders.ParticleLayer("warcry.echo",
                new ParticleEmitterSpec
                {
                    Id = "warcry.echo", MaskShape = VfxParticleMaskShape.DitherMote,
                    Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.DitherMote),
                    MotionPattern = ParticleMotionPattern.ShockwaveVector,
                    BlendMode = VfxBlendMode.Additive, DelaySeconds = 0.22f,
                    Count = 12, LifetimeMinSeconds = 1.0f, LifetimeMaxSeconds = 1.4f,
                    SizeMin = 0.08f, SizeMax = 0.16f,
                    SpawnOffset = new VfxVec3(0f, 0.18f, 0f), EmitRadius = 0.5f,
                    Drag = 0.6f,
                    ColorStops = new List<VfxColorStop>
                    {
                        new VfxColorStop(0f, new VfxColor(0.6f, 0.42f, 0.85f, 0.5f)),
                        new VfxColorStop(1f, VfxColor.Transparent),
                    },
                }, VfxLayerPriority.Accent, VfxQualityTier.Balanced) with
            {
                Beat = VfxBeatKind.DirectionalBurst, ThemeSlot = VfxThemeSlot.Secondary, MinLevel = 3,
            },
            VfxCatalogBuilders.Control("radius",
                VfxControlTarget.ParticleVelocity | VfxControlTarget.ParticleJitter,
                1f, 0.5f, BlinkMaxLength),
            VfxCatalogBuilders.Control("radius", VfxControlTarget.ParticleSize, 0.25f, 0.5f, 3f)));
        // The updraft sets no MotionPattern. Its rise comes from the 0.7 upward base velocity, 0.8
        // drag and curl. At 0.25 seconds it has the latest delay of the layers here that set one,
        // so it rises after the wave has passed. Only its jitter follows "radius".
        spec.Layers.Add(VfxCatalogBuilders.WithControls(
            VfxCatalogBuilders.ParticleLayer("warcry.updraft",
                new ParticleEmitterSpec
                {
                    Id = "warcry.updraft", MaskShape = VfxParticleMaskShape.SmokeCurl,
                    Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.SmokeCurl),
                    BlendMode = VfxBlendMode.AlphaPremultiplied,
                    DelaySeconds = 0.25f, Count = 8,
                    LifetimeMinSeconds = 0.8f, LifetimeMaxSeconds = 1.3f,
                    SizeMin = 0.3f, SizeMax = 0.6f,
                    SpawnOffset = new VfxVec3(0f, 0.25f, 0f),
                    PositionJitter = new VfxVec3(0.6f, 0.2f, 0.6f),
                    VelocityBase = new VfxVec3(0f, 0.7f, 0f), Drag = 0.8f, CurlStrength = 0.4f,
                    ColorStops = new List<VfxColorStop>
                    {
                        new VfxColorStop(0f, new VfxColor(0.45f, 0.40f, 0.42f, 0.24f)),
                        new VfxColorStop(1f, VfxColor.Transparent),
                    },
                }, VfxLayerPriority.Accent, VfxQualityTier.Balanced) with
            {
                Beat = VfxBeatKind.Residue, MinLevel = 3,
            },
            VfxCatalogBuilders.Control("radius", VfxControlTarget.ParticleJitter, 0.5f, 0.5f, 6f)));
        // Maximum density only: a shockwave dome.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(
            VfxCatalogBuilders.MeshLayer("warcry.dome",
                VfxMeshKind.Sphere, new VfxTimeline(0.02f, 0.5f, 0.05f, 0.3f),
                new VfxColor(0.6f, 0.4f, 0.9f, 0.2f), VfxColor.Transparent,
                VfxBlendMode.Additive, null, position: new VfxVec3(0, 0.1f, 0), null, scale: new VfxVec3(1f, 0.5f, 1f),
                VfxQualityTier.Performance, VfxGrowthEase.EaseOutCubic, 0f, VfxMeshFadeStyle.Scale, false) with
            {
                ThemeSlot = VfxThemeSlot.Primary,
                MinLevel = 4,
            },
            VfxCatalogBuilders.Control("radius", VfxControlTarget.ScaleXz, 0.4f, 1f, 8f)));
        // At level 4, ten glow orbs rise in a flame column at 2.2 upward. RandomInitialAngle is
        // off so they all keep the same orientation, and they fade to a dark tint with zero alpha.
        // "power" scales both their count and their emission gain.
        spec.Layers.Add(VfxCatalogBuilders.WithControls(
            VfxCatalogBuilders.ParticleLayer("warcry.banner",
                new ParticleEmitterSpec
                {
                    Id = "warcry.banner", MaskShape = VfxParticleMaskShape.GlowOrb,
                    Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.GlowOrb),
                    MotionPattern = ParticleMotionPattern.FlameColumn,
                    BlendMode = VfxBlendMode.Additive, Count = 10,
                    LifetimeMinSeconds = 0.4f, LifetimeMaxSeconds = 0.8f,
                    SizeMin = 0.12f, SizeMax = 0.26f,
                    SpawnOffset = new VfxVec3(0f, 0.4f, 0f),
                    PositionJitter = new VfxVec3(0.15f, 0.1f, 0.15f),
                    VelocityBase = new VfxVec3(0f, 2.2f, 0f),
                    RandomInitialAngle = false, AnchorSpace = VfxAnchorSpace.LocalStick,
                    ColorStops = new List<VfxColorStop>
                    {
                        new VfxColorStop(0f, new VfxColor(0.75f, 0.55f, 1f, 0.8f)),
                        new VfxColorStop(1f, new VfxColor(0.3f, 0.15f, 0.5f, 0f)),
                    },
                }, VfxLayerPriority.Important) with
            {
                Beat = VfxBeatKind.Sustain, ThemeSlot = VfxThemeSlot.Primary, MinLevel = 4,
            },
            VfxCatalogBuilders.Control("power",
                VfxControlTarget.ParticleCount | VfxControlTarget.ParticleEmissionGain,
                0.6f, 0.4f, 2f)));
        // The camera shake is reserved for level 4. If NormalizedTime is read against the 1.6
        // second duration, 0.05 puts it at 0.08 seconds, just before the 0.1 second peak.
        spec.Events.Add(new VfxTimedEventSpec
        {
            Id = "warcry.shake",
            NormalizedTime = 0.05f,
            Action = VfxEventAction.CameraShake,
            Magnitude = 1f,
            MinLevel = 4,
        });
        // Each call builds a new spec, so changes a caller makes to the result don't carry over to
        // later calls.
        return spec;
    }

    // ------------------------------------------------------------------
    // skill.bolt-trail — projectile trail.
    private static VfxEffectSpec SkillBoltTrail()
    {
        // The trail lasts 6 seconds, which matches the light timeline below ending at 5.9 seconds.
        // It is marked Ambient, below the Skill importance of the war shout.
        var spec = new VfxEffectSpec
        {
            Id = "aldeto.skill.bolt-trail", Category = "skill.projectile",
            DurationSeconds = 6f, QualityTier = VfxQualityTier.Balanced,
            Budget = VfxBudgetSpec.CombatOneShot,
            PaletteId = "skill-bolt", PrimaryColor = new VfxColor(0.85f, 0.90f, 1f, 0.9f),
            SecondaryColor = new VfxColor(0.5f, 0.6f, 0.8f, 0.3f),
            Intent = new VfxEffectIntentSpec
            {
                Purpose = "Projectile motion trail",
                Importance = VfxImportanceTier.Ambient,
                PrimaryShape = "tapering ribbon",
                PeakSeconds = 0.2f,
            },
        };
        // This spec has no radius parameter, so nothing in it may name "radius"; only "power" and
        // the theme are available to bind.
        spec.Parameters.Add(ThemeParam(VfxTheme.Fire));
        spec.Parameters.Add(VfxCatalogBuilders.PowerParam(1f, 0.3f, 2f));
        // A default level spec. The sparks come in at level 2, and the glints and light at level
        // 3.
        spec.Levels = new VfxLevelSpec();
        // The bolt body has no start or end time and is a 0.34 radius sphere scaled by "power", so
        // a stronger bolt shows a larger body.
        spec.Proxies.Add(new VfxProxyBodySpec
        {
            Id = "bolt.body", Kind = VfxProxyBodyKind.Sphere, Radius = 0.34f,
            ScaleParameter = "power",
        });

        // The ribbon loops at 45 spawns per second with lifetimes of 0.35 to 0.45 seconds, so
        // about 45 × 0.45 ≈ 20 segments are alive at once. With almost no velocity or jitter and
        // WorldTrail anchoring, each segment stays near where it was spawned. Its size curve
        // shrinks from 1 to 0.1, which gives the tapering tail.
        var ribbon = VfxCatalogBuilders.ParticleLayer("trail.ribbon", new ParticleEmitterSpec
            {
                Id = "trail.ribbon", MaskShape = VfxParticleMaskShape.SoftCircle,
                Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.SoftCircle),
                BlendMode = VfxBlendMode.Additive, AlphaAdditive = 0.85f, Looping = true,
                SpawnRate = 45f, Count = 26, LifetimeMinSeconds = 0.35f, LifetimeMaxSeconds = 0.45f,
                SizeMin = 0.10f, SizeMax = 0.16f, PositionJitter = new VfxVec3(0.01f, 0.01f, 0.01f),
                VelocityBase = VfxVec3.Zero, VelocitySpread = new VfxVec3(0.02f, 0.02f, 0.02f),
                ShapeKind = VfxParticleShapeKind.Ribbon, AnchorSpace = VfxAnchorSpace.WorldTrail,
                ColorStops = new List<VfxColorStop>
                {
                    new VfxColorStop(0f, new VfxColor(0.85f, 0.9f, 1f, 0.8f)),
                    new VfxColorStop(1f, VfxColor.Transparent),
                },
                SizeCurve = new List<VfxFloatKey>
                {
                    new VfxFloatKey(0f, 1f), new VfxFloatKey(1f, 0.1f),
                },
            }, VfxLayerPriority.Core) with
        {
            Beat = VfxBeatKind.Sustain, ThemeSlot = VfxThemeSlot.Primary,
        };
        // The ribbon is the only trail layer without MinLevel, so it is the entire trail at the
        // lowest detail level.
        spec.Layers.Add(ribbon);

        // High detail adds sparks the trail leaves behind.
        spec.Layers.Add(
            VfxCatalogBuilders.ParticleLayer("trail.sparks",
                ParticleEmitterPresets.Spark("trail.sparks", 6) with
                {
                    Looping = true, SpawnRate = 10f, LifetimeMinSeconds = 0.25f,
                    LifetimeMaxSeconds = 0.5f, GravityY = -0.5f, Drag = 1.2f,
                    AnchorSpace = VfxAnchorSpace.WorldTrail,
                }, VfxLayerPriority.Accent) with
            {
                Beat = VfxBeatKind.Residue, ThemeSlot = VfxThemeSlot.Secondary, MinLevel = 2,
            });
        // Pale glints only at higher detail levels.
        spec.Layers.Add(
            VfxCatalogBuilders.ParticleLayer("trail.glints",
                new ParticleEmitterSpec
                {
                    Id = "trail.glints", MaskShape = VfxParticleMaskShape.DitherMote,
                    Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.DitherMote),
                    BlendMode = VfxBlendMode.Additive, Looping = true, SpawnRate = 5f,
                    Count = 5, LifetimeMinSeconds = 0.3f, LifetimeMaxSeconds = 0.5f,
                    SizeMin = 0.05f, SizeMax = 0.10f,
                    VelocitySpread = new VfxVec3(0.1f, 0.1f, 0.1f),
                    AnchorSpace = VfxAnchorSpace.WorldTrail,
                    ColorStops = new List<VfxColorStop>
                    {
                        new VfxColorStop(0f, new VfxColor(0.9f, 0.95f, 1f, 0.6f)),
                        new VfxColorStop(1f, VfxColor.Transparent),
                    },
                }, VfxLayerPriority.Accent, VfxQualityTier.Balanced) with
            {
                ThemeSlot = VfxThemeSlot.Primary, MinLevel = 3,
            });
        // The trail light runs from 0 to 5.9 seconds, almost the whole 6 second duration, and is
        // centered on the origin. Its color, 1.8 intensity and 5 radius are repeated in the Light
        // spec and must be kept in step there.
        spec.Layers.Add(VfxCatalogBuilders.LightLayer("trail.light",
            new VfxTimeline(0f, 5.9f, 0.05f, 0.3f),
            new VfxColor(0.8f, 0.88f, 1f, 1f), 1.8f, 5f, VfxVec3.Zero) with
        {
            ThemeSlot = VfxThemeSlot.Primary, MinLevel = 3,
            Light = new LightLayerSpec { Color = new VfxColor(0.8f, 0.88f, 1f, 1f), PeakIntensity = 1.8f, Radius = 5f },
        });
        // As with the war shout, the caller receives a newly built spec on every call.
        return spec;
    }
}
