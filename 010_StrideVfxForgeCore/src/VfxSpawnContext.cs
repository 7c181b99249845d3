namespace StrideVfxForge.Core;

/// <summary>
/// Everything one spawn needs besides the effect id. The positional order is the order
/// <see cref="VfxPlayOptions.ToContext(VfxQualityTier)"/> passes; callers use named arguments
/// and <c>with</c> for the optional tail.
/// </summary>
public sealed record VfxSpawnContext(
    VfxVec3 Position,
    VfxVec3 Direction,
    float Intensity,
    int Seed,
    VfxQualityTier QualityTier = VfxQualityTier.Balanced,
    float CameraDistance = 0f,
    bool IsVisible = true,
    IReadOnlyDictionary<string, VfxParameterValue>? ParameterOverrides = null,
    int Level = VfxLevelGenerator.DefaultLevel,
    IVfxAnchor? Anchor = null,
    IReadOnlyDictionary<string, IVfxAnchor>? Anchors = null,
    string? Tag = null,
    long OwnerId = -1,
    IVfxVisibilityPolicy? VisibilityPolicy = null,
    VfxVisibilityHideMode VisibilityHideMode = VfxVisibilityHideMode.Hide);
