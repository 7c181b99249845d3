using System;
using System.Collections.Generic;

namespace StrideVfxForge.Core;

/// <summary>
/// Public facade around <see cref="VfxRuntime"/> that gives gameplay callers a
/// single, copy/paste-friendly entry point for:
///
///   1. <b>Fire/play by effect ID</b>, optionally at a position with an intensity
///      multiplier and a detail level.
///   2. <b>Stop/cleanup by handle</b>, with selectable fade mode and duration.
///   3. <b>Check whether a handle is still alive</b> — safe to call on
///      default-initialised handles.
///
///   - <b>Stable IDs</b>: <see cref="Play(string, VfxPlayOptions?)"/> takes the
///     registered effect id string verbatim.
///   - <b>No reflection / no Type.GetType</b>: every call is direct.
///   - <b>Handles are minimal</b>: a <see cref="VfxHandle"/> is a readonly struct
///     wrapping a short string id — constructing one is a stack copy.
///
/// WRAPPER CONTRACT (when hooked into a Stride scene):
///   This type is a pure C# controller — it knows nothing about Stride scenes,
///   UI, entities, or render state. A caller wires it to the engine by:
///     1. Constructing one <see cref="VfxController"/> per
///        <see cref="VfxRuntime"/>, and registering the project's effect
///        specs into that runtime.
///     2. Driving the runtime from a frame tick:
///        per-frame: <c>controller.Tick(deltaSeconds);</c>
///     3. Spawning: <c>VfxHandle h = controller.Play("id", new VfxVec3());</c>
///     4. Stopping by handle: <c>h.Stop();</c> or <c>controller.Stop(h.Id);</c>
/// </summary>
public sealed class VfxController
{
    private readonly VfxRuntime _runtime;

    public VfxController(VfxRuntime runtime)
    {
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
    }

    /// <summary>
    /// Convenience — builds a default <see cref="VfxRuntime"/> with the supplied
    /// engine-host adapter. Pair with <see cref="Register(VfxEffectSpec)"/>.
    /// </summary>
    public VfxController(IVfxEffectHost? host = null)
        : this(new VfxRuntime(host))
    {
    }

    /// <summary>
    /// The wrapped runtime. Exposed as a power-user escape hatch — gameplay code
    /// should normally stay on <see cref="VfxController"/>'s surface.
    /// </summary>
    public VfxRuntime Runtime => _runtime;

    /// <summary>
    /// Optional callback invoked when <see cref="Play(string, VfxPlayOptions?)"/>
    /// is rejected by the runtime. Args are <c>(effectId, reason)</c>; exceptions
    /// thrown by handlers are swallowed.
    /// </summary>
    public event Action<string, string>? SpawnRejected;

    /// <summary>
    /// Register one effect spec with the runtime.
    /// </summary>
    public void Register(VfxEffectSpec effect)
    {
        ArgumentNullException.ThrowIfNull(effect);
        _runtime.Register(effect);
    }

    /// <summary>Bulk register effect specs.</summary>
    public void RegisterRange(IEnumerable<VfxEffectSpec> effects)
    {
        ArgumentNullException.ThrowIfNull(effects);
        _runtime.RegisterRange(effects);
    }

    /// <summary>
    /// Per-frame tick — advances the wrapped runtime.
    /// </summary>
    public void Tick(float deltaTimeSeconds)
    {
        _runtime.Tick(deltaTimeSeconds);
    }

    /// <summary>
    /// Play a registered effect by its stable string ID. Returns a
    /// <see cref="VfxHandle"/> wrapping the spawned instance — or a default
    /// (<see cref="VfxHandle.IsValid"/> == false) handle if the runtime
    /// rejected the spawn, in which case <see cref="SpawnRejected"/> is raised.
    /// </summary>
    public VfxHandle Play(string effectId, VfxPlayOptions? options = null)
    {
        return Play(effectId, options, qualityTierOverride: null);
    }

    /// <summary>
    /// Same as <see cref="Play(string, VfxPlayOptions?)"/> but applies an
    /// explicit quality-tier override to the spawn context.
    /// </summary>
    public VfxHandle Play(string effectId, VfxPlayOptions? options, VfxQualityTier? qualityTierOverride)
    {
        // Whitespace-only ids are rejected as well as empty ones, so a blank id throws rather than
        // reaching the runtime and raising SpawnRejected.
        if (string.IsNullOrWhiteSpace(effectId))
            throw new ArgumentException("effectId must be a non-empty registered effect id.", nameof(effectId));

        // A null options object means all defaults; it is created here so the range checks below
        // always have something to read.
        options ??= new VfxPlayOptions();
        // Detail level is accepted only as 1, 2, 3 or 4; 0 and 5 both throw, and the exception
        // names options rather than Level since Level is a member of it.
        if (options.Level is < 1 or > 4)
            throw new ArgumentOutOfRangeException(nameof(options), options.Level,
                "VfxPlayOptions.Level must be in 1..4.");
        // Zero intensity is allowed and passes through to the spawn; only negative values throw.
        if (options.Intensity < 0f)
            throw new ArgumentOutOfRangeException(nameof(options), options.Intensity,
                "VfxPlayOptions.Intensity must be ≥ 0.");

        // Without an override the options choose their own tier via the parameterless ToContext;
        // the override variant is used only when a tier is explicitly supplied.
        var ctx = qualityTierOverride.HasValue
            ? options.ToContext(qualityTierOverride.Value)
            : options.ToContext();
        var result = _runtime.Spawn(effectId, ctx);
        // Success alone is not enough: a null Handle would yield a handle that is never valid, so
        // that case is treated as a rejection and reported.
        if (result is { Success: true, Handle: not null })
        {
            return new VfxHandle(this, result.Handle);
        }

        // Rejection is reported through the event and a default handle, not an exception, so
        // callers check IsValid on the result.
        RaiseSpawnRejected(effectId, result.Error);
        return default;
    }

    private void RaiseSpawnRejected(string effectId, string? reason)
    {
        // Copying the delegate to a local means a subscriber detaching between the null check and
        // the call cannot cause a null invocation.
        var handler = SpawnRejected;
        if (handler is null) return;
        // A blank or missing reason is replaced with fixed text so subscribers always receive a
        // non-empty reason string.
        try { handler(effectId, string.IsNullOrWhiteSpace(reason) ? "rejected (no reason reported)" : reason); }
        catch { /* never let a subscriber crash the spawn path */ }
    }

    /// <summary>
    /// Convenience overload — play an effect at a point. Equivalent to
    /// <see cref="Play(string, VfxPlayOptions?)"/> with
    /// <see cref="VfxPlayOptions.Position"/> and the level set.
    /// </summary>
    public VfxHandle Play(string effectId, VfxVec3 position, int level = VfxLevelGenerator.DefaultLevel)
    {
        // These checks repeat what the options-based Play does, so that a bad level throws with
        // the level parameter's name instead of options.
        if (string.IsNullOrWhiteSpace(effectId))
            throw new ArgumentException("effectId must be a non-empty registered effect id.", nameof(effectId));
        if (level is < 1 or > 4)
            throw new ArgumentOutOfRangeException(nameof(level), level, "level must be in 1..4.");
        // Intensity and every other option keep their VfxPlayOptions defaults; only Position and
        // Level are set here.
        return Play(effectId, new VfxPlayOptions { Position = position, Level = level });
    }

    /// <summary>
    /// Stop a specific instance by its handle. Returns the runtime's result.
    /// </summary>
    public bool Stop(string handle, VfxStopMode mode = VfxStopMode.FadeOut, float fadeSeconds = 0.6f)
    {
        if (string.IsNullOrWhiteSpace(handle))
            throw new ArgumentException("handle must be a non-empty instance handle.", nameof(handle));
        // Zero counts as invalid, so an instant stop still has to pass a positive fadeSeconds; how
        // the value is used under each mode is decided by the runtime.
        if (fadeSeconds <= 0f)
            throw new ArgumentOutOfRangeException(nameof(fadeSeconds), fadeSeconds, "fadeSeconds must be positive.");
        return _runtime.Stop(handle, mode, fadeSeconds);
    }

    /// <summary>
    /// Stop every active instance at once. <paramref name="effectId"/> narrows
    /// the wipe to instances of one effect. Returns the count stopped.
    /// </summary>
    public int StopAll(VfxStopMode mode = VfxStopMode.FadeOut, float fadeSeconds = 0.6f, string? effectId = null)
    {
        if (fadeSeconds <= 0f)
            throw new ArgumentOutOfRangeException(nameof(fadeSeconds), fadeSeconds, "fadeSeconds must be positive.");
        return _runtime.StopAll(mode, fadeSeconds, effectId);
    }

    /// <summary>
    /// Stop every active instance that carries the given tag. Returns the count stopped.
    /// </summary>
    public int StopByTag(string tag, VfxStopMode mode = VfxStopMode.FadeOut, float fadeSeconds = 0.6f)
    {
        if (string.IsNullOrWhiteSpace(tag))
            throw new ArgumentException("tag must be a non-empty group key.", nameof(tag));
        if (fadeSeconds <= 0f)
            throw new ArgumentOutOfRangeException(nameof(fadeSeconds), fadeSeconds, "fadeSeconds must be positive.");
        return _runtime.StopByTag(tag, mode, fadeSeconds);
    }

    /// <summary>
    /// Stop every active instance spawned with a matching opaque owner id.
    /// Returns the count stopped.
    /// </summary>
    public int StopByOwner(long ownerId, VfxStopMode mode = VfxStopMode.FadeOut, float fadeSeconds = 0.6f)
    {
        if (fadeSeconds <= 0f)
            throw new ArgumentOutOfRangeException(nameof(fadeSeconds), fadeSeconds, "fadeSeconds must be positive.");
        return _runtime.StopByOwner(ownerId, mode, fadeSeconds);
    }

    /// <summary>
    /// Update a live instance's named numeric parameters WITHOUT stop/replaying.
    /// Returns <c>true</c> when the runtime accepted the update.
    /// </summary>
    public bool UpdateParameters(string handle, System.Collections.Generic.IReadOnlyDictionary<string, VfxParameterValue> overrides)
    {
        if (string.IsNullOrWhiteSpace(handle))
            throw new ArgumentException("handle must be a non-empty instance handle or effect id.", nameof(handle));
        ArgumentNullException.ThrowIfNull(overrides);

        // Only the Success flag is surfaced, so any error detail from the runtime is dropped at
        // this layer.
        return _runtime.UpdateParameters(handle, overrides).Success;
    }

    /// <summary>
    /// True when the runtime reports the given handle as a currently-alive
    /// instance. Returns <c>false</c> for null or empty handles.
    /// </summary>
    public bool IsAlive(string? handle)
    {
        // A null or empty handle returns false without calling the runtime, which is why
        // VfxHandle.IsAlive is safe on default handles; a whitespace-only string still goes
        // through.
        return !string.IsNullOrEmpty(handle) && _runtime.IsHandleAlive(handle);
    }

    /// <summary>
    /// Look up an instance by handle through the runtime.
    /// </summary>
    public bool TryGetInstance(string handle, out ActiveVfxInstance? instance)
    {
        // Unlike the other handle-taking members, this one performs no argument check and passes
        // the handle straight to the runtime.
        return _runtime.TryGetActiveByHandle(handle, out instance);
    }
}
