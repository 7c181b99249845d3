/*
 * Declares the library version constants, the enumerations that specs and the runtime choose from,
 * and the string codes that validation reports use. Nothing here holds behaviour or state. The
 * numeric value of every plain enum member is its position in the declaration, counting from zero,
 * so inserting a member mid-list renumbers every member after it.
 */
namespace StrideVfxForge.Core;

/// <summary>
/// Both values are const, so they are copied into any assembly compiled against them and change
/// there only when that assembly is rebuilt.
/// </summary>
public static class VfxVersion
{
    public const string Library = "0.1.0";
    public const int SchemaVersion = 1;
}

/// <summary>
/// Ambient is 0 and Ultimate is 5, following declaration order.
/// </summary>
public enum VfxImportanceTier { Ambient, NormalHit, CriticalHit, Skill, EliteSkill, Ultimate }
/// <summary>
/// The warmup plan below rejects values that Enum.IsDefined does not accept, so a cast such as
/// (VfxQualityTier)7 throws there rather than being used.
/// </summary>
public enum VfxQualityTier { Performance, Balanced, Quality, Cinematic }
/// <summary>
/// The warmup plan skips ChildEffect layers when it picks sample ages and handles child spawns
/// through SpawnEffect events instead.
/// </summary>
public enum VfxLayerKind { Particle, Mesh, Material, Fullscreen, Light, ChildEffect, Ribbon, Decal }
public enum VfxLayerPriority { Core, Important, Accent }
public enum VfxScoreCategory { Readability, Color, ValueContrast, TimingImpact, Motion, Cleanliness }
public enum VfxBeatKind { Anticipation, Contact, DirectionalBurst, EnvironmentResponse, Sustain, Residue, Orchestrated }
public enum VfxParameterType { Float, Int, Bool, Vector2, Vector3, Color, String }
public enum VfxSpawnDistribution { Uniform, Gaussian, InverseGaussian }
public enum VfxStopMode { Immediate, FadeOut, LetFinish }
public enum VfxBlendMode { AlphaPremultiplied, Additive, Screen, Multiply, DistortionVector, AlphaStraight, Opaque }
public enum VfxMeshKind { Cube, Sphere, Disc, Plane, Ring, Ribbon, Beam, Capsule, ConePatch, TesseractHull, LightningStrip, SoftGlowDisc }
public enum VfxMeshFadeStyle { Scale, Alpha }
public enum VfxGrowthEase { Linear, EaseOutCubic, EaseOutExpo }

public enum VfxEmitPlacement { Volume, Surface, Shell }
public enum VfxAnchorSpace { WorldTrail, LocalStick, EffectRoot }
public enum VfxParametricKind { Orbit, Spiral, Helix, Lissajous, SineWave, Rose, Torus }

/// <summary>
/// The 21 shapes take values 0 to 20. The trailing comma lets a new shape be appended after
/// ForkSpark without renumbering the existing ones.
/// </summary>
public enum VfxParticleMaskShape {
    SoftCircle,
    Star,
    Streak,
    Smoke,
    Shard,
    Ring,
    SparkCross,
    GlowOrb,
    FlameTongue,
    ThinRing,
    FlameLick,
    EmberStreak,
    SmokeCurl,
    PlasmaLobe,
    DitherMote,
    AerialHaze,
    Leaf,
    Petal,
    Droplet,
    SpikeBolt,
    ForkSpark,
}

/// <summary>
/// Being internal, this enum is visible only inside this assembly, so no public member can expose
/// it.
/// </summary>
internal enum SkillVisualFamily { Nova, Beam, Earth, Fire, Movement, Ward, Mind }
public enum VfxParticleShapeKind { Billboard, Ribbon, Trail, VelocityAligned }
public enum ParticleMotionPattern { RadialBurst, OrbitalCore, RisingSmoke, DirectionalStreak, ShockwaveVector, FlameColumn, AscendingSpiral }
public enum VfxParticleEmitShape { Box, Sphere, Disc, Cone, Ring, Line, Torus, Point }
/// <summary>
/// None has value 0, so an unset field or default(VfxThemeSlot) reads as None.
/// </summary>
public enum VfxThemeSlot { None, Primary, Secondary }
public enum VfxLightKind { Point, Spot }
public enum VfxLightPulse { None, Sine, Square, Triangle }
public enum VfxTheme { Neutral, Fire, Frost, Nature, Poison, Shadow, Holy, Arcane, Lightning, Steel, Radiance, Vital }
/// <summary>
/// Each member occupies its own bit, so targets combine with the | operator; for example, ScaleXz |
/// LightIntensity is 1 + 4 = 5. Test a target with &amp; or HasFlag. HasFlag(None) is true for
/// every value because None is 0.
/// </summary>
[Flags]
public enum VfxControlTarget
{
    None = 0,
    ScaleXz = 1 << 0,
    ScaleY = 1 << 1,
    LightIntensity = 1 << 2,
    LightRadius = 1 << 3,
    ParticleCount = 1 << 4,
    ParticleSize = 1 << 5,
    ParticleVelocity = 1 << 6,
    ParticleJitter = 1 << 7,
    ParticleEmissionGain = 1 << 8,
    ParticleParametricAmplitude = 1 << 9,
    /// <summary>
    /// PositionZ is 1 &lt;&lt; 10 = 1024, the highest bit in use, so a new target would take 1
    /// &lt;&lt; 11.
    /// </summary>
    PositionZ = 1 << 10,
}
public enum VfxCurveEase { Linear, Step, EaseIn, EaseOut, EaseInOut, Smooth }
public enum VfxProxyBodyKind { Box, Sphere }
/// <summary>
/// The warmup plan turns only SpawnEffect events into samples; the other actions add no warmup
/// entries.
/// </summary>
public enum VfxEventAction
{
    SpawnEffect,
    CameraShake,
    SetParameter,
}
/// <summary>
/// Codes follow a lowercase dotted subject.detail.problem pattern and are matched as exact strings.
/// Because they are const, renaming a value breaks every already-compiled consumer until it is
/// rebuilt.
/// </summary>
public static class VfxValidationCodes
{
    public const string EffectNull = "effect.null";
    public const string EffectIdEmpty = "effect.id.empty";
    public const string EffectDurationInvalid = "effect.duration.invalid";
    public const string EffectLayersEmpty = "effect.layers.empty";
    public const string EffectIntentPeakInvalid = "effect.intent.peak.invalid";
    public const string EffectIntentContactMissing = "effect.intent.contact.missing";
    public const string BudgetMaxActiveInvalid = "budget.maxActive.invalid";
    public const string BudgetLayersInvalid = "budget.layers.invalid";
    public const string BudgetDistanceInvalid = "budget.distance.invalid";
    public const string ParameterNameEmpty = "parameter.name.empty";
    public const string ParameterNameDuplicate = "parameter.name.duplicate";
    public const string ParameterDefaultType = "parameter.default.type";
    public const string ParameterRangeInvalid = "parameter.range.invalid";
    public const string LayerIdEmpty = "layer.id.empty";
    public const string LayerIdDuplicate = "layer.id.duplicate";
    public const string LayerTimelineDurationInvalid = "layer.timeline.duration.invalid";
    public const string LayerParticleMissing = "layer.particle.missing";
    public const string LayerMeshMissing = "layer.mesh.missing";
    public const string LayerMaterialMissing = "layer.material.missing";
    public const string LayerFullscreenMissing = "layer.fullscreen.missing";
    public const string LayerFullscreenFallbackOpacityInvalid = "layer.fullscreen.fallbackOpacity.invalid";
    public const string LayerLightMissing = "layer.light.missing";
    public const string LayerChildMissing = "layer.child.missing";
    public const string LayerControlParameterMissing = "layer.control.parameter.missing";
    public const string LayerControlTargetMissing = "layer.control.target.missing";
    public const string LayerControlMultiplierInvalid = "layer.control.multiplier.invalid";
    /// <summary>
    /// Particle codes use the particle prefix, while the motion, angular velocity and light codes
    /// that follow use their own prefixes.
    /// </summary>
    public const string ParticleIdEmpty = "particle.id.empty";
    public const string ParticleCountInvalid = "particle.count.invalid";
    public const string ParticleCountClamped = "particle.count.clamped";
    public const string ParticleSpawnRateInvalid = "particle.spawnRate.invalid";
    public const string ParticleLifetimeInvalid = "particle.lifetime.invalid";
    public const string ParticleSizeInvalid = "particle.size.invalid";
    public const string ParticleStretchInvalid = "particle.stretch.invalid";
    public const string ParticleNoiseScaleInvalid = "particle.noiseScale.invalid";
    public const string ParticleEmissionGainInvalid = "particle.emissionGain.invalid";
    public const string ParticleEmitShellThicknessInvalid = "particle.emitShellThickness.invalid";
    public const string ParticleEmitInnerRadiusInvalid = "particle.emitInnerRadius.invalid";
    public const string ParticleEmitAxisInvalid = "particle.emitAxis.invalid";
    public const string ParticleEmitConeInvalid = "particle.emitCone.invalid";
    public const string ParticleParametricInvalid = "particle.parametric.invalid";
    public const string ParticleInitialAngleInvalid = "particle.initialAngle.invalid";
    public const string ParticleSpinCurveKeyInvalid = "particle.spinCurve.key.invalid";
    public const string LayerMotionInvalid = "layer.motion.invalid";
    public const string LayerAngularVelocityInvalid = "layer.angularVelocity.invalid";
    public const string LightSpotAnglesInvalid = "light.spot.angles.invalid";
    public const string LightPulseInvalid = "light.pulse.invalid";
    public const string ProxyIdEmpty = "proxy.id.empty";
    public const string ProxyIdDuplicate = "proxy.id.duplicate";
    public const string ProxyDimensionsInvalid = "proxy.dimensions.invalid";
    public const string ProxyFollowLayerMissing = "proxy.followLayer.missing";
    public const string ProxyFollowLayerGated = "proxy.followLayer.gated";
    public const string ProxyWindowInvalid = "proxy.window.invalid";
    public const string ProxyScaleCurveInvalid = "proxy.scaleCurve.invalid";
    public const string ProxyScaleParameterMissing = "proxy.scaleParameter.missing";
    /// <summary>
    /// The shader codes cover an empty effect name and parameters that are invalid or shadowed.
    /// </summary>
    public const string ShaderEffectNameEmpty = "shader.effectName.empty";
    public const string ShaderParamsInvalid = "shader.params.invalid";
    public const string ShaderParamsShadowed = "shader.params.shadowed";
    /// <summary>The declared custom shader cannot consume the authored fade style.</summary>
    public const string MeshFadeStyleNoShader = "layer.mesh.fadeStyle.noShader";
    /// <summary>ground_conform compatibility codes.</summary>
    public const string GroundConformMeshKind = "layer.mesh.groundConform.meshKind";
    /// <summary>
    /// These codes share the layer.mesh.groundConform prefix, so a prefix match selects the whole
    /// group.
    /// </summary>
    public const string GroundConformNoShader = "layer.mesh.groundConform.noShader";
    public const string GroundConformFadeStyle = "layer.mesh.groundConform.fadeStyle";
    public const string GroundConformMoves = "layer.mesh.groundConform.moves";
    public const string GroundConformSuggested = "layer.mesh.groundConform.suggested";
    public const string GroundConformRotated = "layer.mesh.groundConform.rotated";
    public const string MaterialUnreachable = "layer.material.unreachable";
    public const string MaterialFallbackOpacityInvalid = "layer.material.fallbackOpacity.invalid";
    public const string ParticleBlendUnsupported = "layer.particle.blendMode.unsupported";
    public const string MeshBlendNeedsShader = "layer.mesh.blendMode.needsShader";
    /// <summary>
    /// The event codes cover an empty id, an invalid time and a missing target, mirroring the Id,
    /// NormalizedTime and TargetEffectId fields that the warmup plan reads.
    /// </summary>
    public const string EventIdEmpty = "event.id.empty";
    public const string EventTimeInvalid = "event.time.invalid";
    public const string EventTargetMissing = "event.target.missing";
}
/// <summary>
/// Info is 0, Warning is 1 and Error is 2, so a numeric comparison such as severity &gt;= Warning
/// follows declaration order.
/// </summary>
public enum VfxValidationSeverity { Info, Warning, Error }
public enum VfxVisibilityHideMode { Hide, Despawn }
