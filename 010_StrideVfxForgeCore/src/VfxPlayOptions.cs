namespace StrideVfxForge.Core;

/// <summary>
/// Caller-facing alternative to setting fields on a mutable <see cref="VfxSpawnContext"/>.
///
/// This type adds an immutable object-initializer surface that is converted into a
/// <see cref="VfxSpawnContext"/> on demand.
/// </summary>
public sealed record VfxPlayOptions
{
    public VfxVec3 Position { get; init; } = VfxVec3.Zero;

    public VfxVec3 Direction { get; init; } = VfxVec3.Forward;

    /// <summary>
    /// Resolve spec LOD by this integer. Default level is 2.
    /// </summary>
    public int Level { get; init; } = VfxLevelGenerator.DefaultLevel;

    /// <summary>
    /// Per-spawn budget override passed to the spawn context.
    /// </summary>
    public VfxQualityTier QualityTier { get; init; } = VfxQualityTier.Balanced;

    public float Intensity { get; init; } = 1f;

    public float CameraDistance { get; init; }

    public bool IsVisible { get; init; } = true;

    public int Seed { get; init; }

    public IReadOnlyDictionary<string, VfxParameterValue>? Parameters { get; init; }

    public IVfxAnchor? Anchor { get; init; }

    public IReadOnlyDictionary<string, IVfxAnchor>? Anchors { get; init; }

    public string? Tag { get; init; }

    public long OwnerId { get; init; } = -1;

    public IVfxVisibilityPolicy? VisibilityPolicy { get; init; }

    public VfxVisibilityHideMode VisibilityHideMode { get; init; } = VfxVisibilityHideMode.Hide;

    /// <summary>
    /// Uses the record's own QualityTier, which is Balanced unless the caller set it.
    /// </summary>
    public VfxSpawnContext ToContext() => ToContext(QualityTier);

    /// <summary>
    /// The tier argument stands in for QualityTier on this call only, and the record is left
    /// unchanged. Direction goes through VfxMath.NormalizeOrForward rather than being copied. Every
    /// other option, including null Parameters, Anchors and Tag, is passed as set.
    /// </summary>
    public VfxSpawnContext ToContext(VfxQualityTier qualityTierOverride) =>
        new(
            Position,
            VfxMath.NormalizeOrForward(Direction),
            Intensity,
            Seed,
            qualityTierOverride,
            CameraDistance,
            IsVisible,
            Parameters,
            Level,
            Anchor,
            Anchors,
            Tag,
            OwnerId,
            VisibilityPolicy,
            VisibilityHideMode);
}
