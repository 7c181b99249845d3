/*
 * Declares the contracts a rendering host can implement: anchor positions, bound spawning,
 * visibility tests, live emission scaling, a per-frame start, effect event delivery and aggregate
 * diagnostics.
 */
namespace StrideVfxForge.Core;

public interface IVfxAnchor
{
    bool TryGetWorldPosition(out VfxVec3 worldPosition);

    VfxVec3 Forward { get; }
}

public interface IVfxBoundEffectHost : IVfxEffectHost
{
    /// <summary>
    /// Success is the bool result; both out values are nullable, so callers check the result before
    /// reading hostHandle or failureReason.
    /// </summary>
    bool SpawnBound(VfxEffectSpec effect, VfxSpawnContext context, VfxParameterBinding binding, out string? hostHandle, out string? failureReason);
}

public interface IVfxVisibilityPolicy
{
    bool IsVisible(VfxVec3 worldPosition);
}

public interface IVfxLiveLodHost
{
    void SetEmissionScale(string hostHandle, float scale);
}

public interface IVfxFrameHost { void BeginFrame(); }
public interface IVfxEventSink { void OnEffectEvent(ActiveVfxInstance instance, VfxTimedEventSpec timedEvent); }
public interface IVfxDiagnosticHost
{
    /// <summary>Reports aggregate platform assets/capabilities for generic runtime diagnostics.</summary>
    VfxHostDiagnostics GetHostDiagnostics();
}
