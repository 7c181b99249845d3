using System;

namespace StrideVfxForge.Core;

/// <summary>
/// A lightweight, runtime-only handle to a live VFX instance.
///
/// PERFORMANCE — what it preserves:
/// <list type="bullet">
///   <item><description>The handle is a <c>readonly struct</c> → constructing one
///     and passing it around is a stack copy of the short <see cref="Id"/> string
///     reference + a controller reference. No heap allocation at create.</description></item>
///   <item><description>The handle NEVER holds a direct callback / Stride object /
///     pointer. All work delegates to the controller, which resolves the
///     instance by id.</description></item>
///   <item><description>No reflection.</description></item>
/// </list>
///
/// THE STALE-HANDLE CONTRACT:
/// A default-initialised handle is never valid, and every method on it is a
/// no-op returning <c>false</c>. For a spawned handle, liveness is decided by
/// the controller — use <see cref="IsAlive"/> to ask whether the instance is
/// still running.
/// </summary>
public readonly struct VfxHandle
{
    /// <summary>
    /// Null only in the default struct; every handle built through the constructor carries the
    /// controller that spawned it, so calls route back to that same runtime.
    /// </summary>
    private readonly VfxController? _controller;

    /// <summary>
    /// Internal so that only the controller mints non-default handles, which is what makes IsValid
    /// mean "came from a successful spawn".
    /// </summary>
    internal VfxHandle(VfxController controller, string id)
    {
        _controller = controller;
        Id = id;
    }

    /// <summary>
    /// The opaque instance handle string. <c>null</c> for the default-initialised
    /// struct. Exposed so callers can log it or pass it around for diagnostics.
    /// </summary>
    public string? Id { get; }

    /// <summary>
    /// True when the handle was created by a successful controller spawn, i.e.
    /// it has a controller and a non-empty id. False for default-initialised
    /// handles. Does not check whether the instance is still running — see
    /// <see cref="IsAlive"/>.
    /// </summary>
    public bool IsValid => _controller is not null && !string.IsNullOrEmpty(Id);

    /// <summary>
    /// True when the handle is valid and the controller reports it as a
    /// currently-alive instance.
    /// </summary>
    public bool IsAlive => IsValid && _controller!.IsAlive(Id!);

    /// <summary>
    /// Stop this instance. No-op returning <c>false</c> on a default handle.
    /// See <see cref="VfxController.Stop(string, VfxStopMode, float)"/>.
    /// </summary>
    public bool Stop(VfxStopMode mode = VfxStopMode.FadeOut, float fadeSeconds = 0.6f)
    {
        // The fade check runs before the validity check, so a non-positive fadeSeconds throws even
        // on a default handle instead of returning false.
        if (fadeSeconds <= 0f)
            throw new ArgumentOutOfRangeException(nameof(fadeSeconds), fadeSeconds, "fadeSeconds must be positive.");
        // IsValid guarantees both _controller and Id are non-null here, which is what the
        // null-forgiving operators rely on; short-circuiting keeps a default handle from ever
        // reaching the controller.
        return IsValid && _controller!.Stop(Id!, mode, fadeSeconds);
    }

    /// <summary>
    /// Update this instance's named numeric parameters. No-op returning
    /// <c>false</c> on a default handle. See
    /// <see cref="VfxController.UpdateParameters(string, System.Collections.Generic.IReadOnlyDictionary{string, VfxParameterValue})"/>.
    /// </summary>
    public bool UpdateParameters(System.Collections.Generic.IReadOnlyDictionary<string, VfxParameterValue> overrides)
    {
        // A null dictionary throws even on a default handle, matching the eager argument check in
        // Stop.
        ArgumentNullException.ThrowIfNull(overrides);
        return IsValid && _controller!.UpdateParameters(Id!, overrides);
    }
}
