namespace StrideVfxForge.Core;

/// <summary>
/// Per-effect spawn budget: how many instances may live at once, how many particle and mesh-like
/// layers survive selection, how far from the camera it may spawn, and whether an invisible spawn
/// is refused. A record struct, so reading one of the shared presets gives a copy that may be
/// edited freely.
/// </summary>
public record struct VfxBudgetSpec(
    int MaxActiveInstances,
    int MaxParticleLayers,
    int MaxMeshLayers,
    float MaxDistance,
    bool RespectVisibility = false)
{
    /// <summary>Short combat bursts: many at once, full layer set, culled at mid range.</summary>
    public static VfxBudgetSpec CombatOneShot => new(32, 12, 12, 80f);
    /// <summary>Long-lived loops (fixtures, auras): few instances, fewer layers.</summary>
    public static VfxBudgetSpec AmbientLoop => new(12, 5, 6, 60f);
    /// <summary>Frequent small hit feedback.</summary>
    public static VfxBudgetSpec CombatFeedback => new(48, 8, 10, 70f);
    /// <summary>Hero moments: one or two at a time, no layer cap worth speaking of, visible from afar.</summary>
    public static VfxBudgetSpec Cinematic => new(4, 24, 24, 200f);
}
