/*
 * Defines two short ground-contact splash effects for weather as complete effect specs, each with
 * one droplet particle layer. The first is rain breaking on the ground and the second is droplets
 * on shallow water. CreateEffects is the only public entry point and calls both private factories,
 * so each call builds fresh specs. Each factory fills the effect-level fields, then builds its
 * layer with VfxCatalogBuilders.ParticleLayer. It copies that layer with a with expression to set
 * the beat and timeline. The public id constants double as the spec ids, so callers can match
 * effects by them.
 */
using System.Numerics;
using StrideVfxForge.Core;

namespace StrideVfxForge.Core;

public static class WeatherEffectCatalog
{
    /// <summary>
    /// Public so outside code can refer to the rain splash by the same string the spec carries as
    /// its Id.
    /// </summary>
    public const string RainContactEffectId = "weather.rain.contact";
    public const string WaterContactEffectId = "weather.water.contact";

    /// <summary>
    /// Returns a new two-element list in a fixed order, rain first and water second. Nothing is
    /// cached, so edits to a returned spec never reach later calls.
    /// </summary>
    public static IReadOnlyList<VfxEffectSpec> CreateEffects() => [RainContact(), WaterContact()];

    /// <summary>
    /// The rain splash spawns three droplets that live 0.18 to 0.25 seconds, so the longest
    /// lifetime equals DurationSeconds and the timeline's second value; retime all three together.
    /// Colour stops fade in from transparent by 0.1, dim to alpha 0.22 by 0.65 and vanish at 1.
    /// Size keys rise from 0.75 to 1 at 0.35, then shrink to 0.3. An upward base velocity of 0.7
    /// against GravityY of -7 gives a small hop that falls back.
    /// </summary>
    private static VfxEffectSpec RainContact() => new()
    {
        Id = RainContactEffectId,
        Category = "weather.contact",
        DurationSeconds = 0.25f,
        QualityTier = VfxQualityTier.Performance,
        Budget = new VfxBudgetSpec(48, 1, 0, 96f, true),
        PrimaryColor = new VfxColor(0.68f, 0.82f, 0.88f, 0.42f),
        SecondaryColor = VfxColor.Transparent,
        Intent = new VfxEffectIntentSpec
        {
            Purpose = "Tiny rain drops breaking at the real ground contact",
            Importance = VfxImportanceTier.Ambient,
            PrimaryShape = "two or three uneven droplets",
            PeakSeconds = 0.025f
        },
        Layers =
        {
            VfxCatalogBuilders.ParticleLayer("rain.contact.droplets", new ParticleEmitterSpec
            {
                Id = "rain.contact.droplets",
                MaskShape = VfxParticleMaskShape.Droplet,
                Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.Droplet),
                MotionPattern = ParticleMotionPattern.RadialBurst,
                RadialBias = 0.05f,
                BlendMode = VfxBlendMode.AlphaPremultiplied,
                ShapeKind = VfxParticleShapeKind.VelocityAligned,
                VelocityStretchFactor = 0.6f,
                Count = 3,
                SoftEdgeDistance = 0.015f,
                LifetimeMinSeconds = 0.18f,
                LifetimeMaxSeconds = 0.25f,
                SizeMin = 0.025f,
                SizeMax = 0.05f,
                SpawnOffset = new VfxVec3(0f, 0.012f, 0f),
                PositionJitter = new VfxVec3(0.025f, 0.005f, 0.025f),
                VelocityBase = new VfxVec3(0.035f, 0.7f, -0.025f),
                VelocitySpread = new VfxVec3(0.45f, 0.14f, 0.36f),
                GravityY = -7f,
                Drag = 1.2f,
                RandomInitialAngle = false,
                ColorStops =
                [
                    new VfxColorStop(0f, VfxColor.Transparent),
                    new VfxColorStop(0.1f, new VfxColor(0.68f, 0.82f, 0.88f, 0.42f)),
                    new VfxColorStop(0.65f, new VfxColor(0.65f, 0.79f, 0.86f, 0.22f)),
                    new VfxColorStop(1f, VfxColor.Transparent)
                ],
                SizeCurve =
                [
                    new VfxFloatKey(0f, 0.75f),
                    new VfxFloatKey(0.35f, 1f),
                    new VfxFloatKey(1f, 0.3f)
                ]
            }, VfxLayerPriority.Accent, VfxQualityTier.Performance) with
            {
                Beat = VfxBeatKind.EnvironmentResponse,
                Timeline = new VfxTimeline(0f, 0.25f, 0.005f, 0.06f)
            }
        }
    };

    /// <summary>
    /// Shallow-water counterpart of the rain splash with the same layout, scaled down. It spawns
    /// two droplets with lifetimes of 0.12 to 0.2 seconds, again capped by the 0.2 second duration
    /// and timeline. Upward speed drops to 0.53 against gravity of -6, and the size curve ends at
    /// 0.2. There is only the droplet layer, which matches the stated intent of no ring.
    /// </summary>
    private static VfxEffectSpec WaterContact() => new()
    {
        Id = WaterContactEffectId,
        Category = "weather.contact",
        DurationSeconds = 0.2f,
        QualityTier = VfxQualityTier.Performance,
        Budget = new VfxBudgetSpec(40, 1, 0, 96f, true),
        PrimaryColor = new VfxColor(0.60f, 0.80f, 0.88f, 0.34f),
        SecondaryColor = VfxColor.Transparent,
        Intent = new VfxEffectIntentSpec
        {
            Purpose = "Fine droplets at an actual foot or rain contact on shallow water",
            Importance = VfxImportanceTier.Ambient,
            PrimaryShape = "two uneven droplets without a ring",
            PeakSeconds = 0.02f
        },
        Layers =
        {
            VfxCatalogBuilders.ParticleLayer("water.contact.droplets", new ParticleEmitterSpec
            {
                Id = "water.contact.droplets",
                MaskShape = VfxParticleMaskShape.Droplet,
                Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.Droplet),
                MotionPattern = ParticleMotionPattern.RadialBurst,
                RadialBias = 0.04f,
                BlendMode = VfxBlendMode.AlphaPremultiplied,
                ShapeKind = VfxParticleShapeKind.VelocityAligned,
                VelocityStretchFactor = 0.45f,
                Count = 2,
                SoftEdgeDistance = 0.014f,
                LifetimeMinSeconds = 0.12f,
                LifetimeMaxSeconds = 0.2f,
                SizeMin = 0.02f,
                SizeMax = 0.042f,
                SpawnOffset = new VfxVec3(0f, 0.008f, 0f),
                PositionJitter = new VfxVec3(0.022f, 0.004f, 0.022f),
                VelocityBase = new VfxVec3(0.025f, 0.53f, -0.02f),
                VelocitySpread = new VfxVec3(0.34f, 0.12f, 0.31f),
                GravityY = -6f,
                Drag = 1.35f,
                RandomInitialAngle = false,
                ColorStops =
                [
                    new VfxColorStop(0f, VfxColor.Transparent),
                    new VfxColorStop(0.12f, new VfxColor(0.64f, 0.82f, 0.89f, 0.34f)),
                    new VfxColorStop(0.7f, new VfxColor(0.57f, 0.76f, 0.85f, 0.18f)),
                    new VfxColorStop(1f, VfxColor.Transparent)
                ],
                SizeCurve =
                [
                    new VfxFloatKey(0f, 0.7f),
                    new VfxFloatKey(0.35f, 1f),
                    new VfxFloatKey(1f, 0.2f)
                ]
            }, VfxLayerPriority.Accent, VfxQualityTier.Performance) with
            {
                Beat = VfxBeatKind.EnvironmentResponse,
                Timeline = new VfxTimeline(0f, 0.2f, 0.004f, 0.05f)
            }
        }
    };
}
