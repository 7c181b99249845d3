/*
 * Defines the spec records for an effect: proxy bodies with a timed, optionally parameter-driven
 * scale curve; layers that combine timing, transform, motion, quality and level gating, and
 * optional particle, mesh, material, fullscreen or light sub-specs; and controls that tie a named
 * parameter to layer targets.
 */
namespace StrideVfxForge.Core;

public sealed record VfxProxyBodySpec
{
    public required string Id { get; init; }
    public VfxProxyBodyKind Kind { get; init; }
    /// <summary>
    /// Both box and sphere sizes are stored, and the defaults give a 1x1x1 box and a sphere of
    /// diameter 1.
    /// </summary>
    public VfxVec3 HalfExtents { get; init; } = new(0.5f, 0.5f, 0.5f);
    public float Radius { get; init; } = 0.5f;
    public VfxVec3 LocalOffset { get; init; } = VfxVec3.Zero;
    public string? FollowLayerId { get; init; }
    public float StartSeconds { get; init; }
    public float EndSeconds { get; init; }
    /// <summary>
    /// Record equality compares this list by reference, so two specs holding equal keys in separate
    /// lists are not equal.
    /// </summary>
    public List<VfxFloatKey> ScaleCurve { get; init; } = [];
    public VfxCurveEase ScaleCurveEase { get; init; }
    public string? ScaleParameter { get; init; }
}

public sealed record VfxLayerSpec
{
    public required string Id { get; init; }
    public VfxLayerKind Kind { get; init; }
    public VfxLayerPriority Priority { get; init; } = VfxLayerPriority.Important;
    public VfxBeatKind Beat { get; init; } = VfxBeatKind.Sustain;
    public VfxQualityTier MinQualityTier { get; init; }
    public int MinLevel { get; init; } = 1;
    public string? AnchorKey { get; init; }
    public VfxThemeSlot ThemeSlot { get; init; }
    public VfxTimeline Timeline { get; init; } = VfxTimeline.Instant;
    public VfxTransformSpec Transform { get; init; } = VfxTransformSpec.Identity;
    public VfxMotionCurveSpec Motion { get; init; }
    public VfxVec3 AngularVelocityDegrees { get; init; } = VfxVec3.Zero;
    public ParticleEmitterSpec? Particle { get; init; }
    /// <summary>
    /// Unlike the init-only members, Mesh and Controls keep setters, so they can change after
    /// construction; a copy made with `with` shares the same Controls list.
    /// </summary>
    public MeshLayerSpec? Mesh { get; set; }
    public MaterialLayerSpec? Material { get; init; }
    public FullscreenLayerSpec? Fullscreen { get; init; }
    public LightLayerSpec? Light { get; init; }
    public string? ChildEffectId { get; init; }
    public List<VfxLayerControlSpec> Controls { get; set; } = [];
}

public sealed record VfxLayerControlSpec
{
    public required string ParameterName { get; init; }
    public VfxControlTarget Targets { get; init; } = VfxControlTarget.ScaleXz;
    public float Weight { get; init; } = 1f;
    public float MinMultiplier { get; init; } = 0.1f;
    public float MaxMultiplier { get; init; } = 3f;
}
