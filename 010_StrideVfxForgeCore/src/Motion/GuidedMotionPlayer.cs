/*
 * Drives a body along a path in one of two ways: in Timed mode it writes the pose directly each
 * frame, and in Physical mode it returns a force and torque for each physics step. Path, mode,
 * signal and parameter requests are buffered under `_gate` and applied only when `ConsumeCommands`
 * runs at the start of `UpdateFrame` or `BeforePhysicsStep`. The anchor pose is the exception: it
 * is published without the lock and read through `Volatile`. `AdvanceGuide` moves guide time and
 * samples the path. In Physical mode a caller pairs `BeforePhysicsStep` with `AfterPhysicsStep`
 * for each step. Completion and other outcomes are queued as events, which callers drain with
 * `TryDequeueEvent`.
 */
using System.Numerics;

namespace StrideVfxForge.Core.Motion;

public sealed class GuidedMotionPlayer : IMotionPlayback, IDisposable
{
    private readonly object _gate = new();
    /// <summary>
    /// Pending signals, keyed by identity for deduplication. At most 64 can wait between updates.
    /// </summary>
    private readonly Queue<(string Signal, string Identity)> _signals = new();
    /// <summary>
    /// Identities already consumed. Together with the pending check in `Signal`, each identity
    /// takes effect at most once for the player's lifetime.
    /// </summary>
    private readonly HashSet<string> _deliveredSignals = new(StringComparer.Ordinal);
    private readonly Queue<MotionEvent> _events = new();
    /// <summary>
    /// Body ids touched in the previous physics step. A contact counts as new only if it is in
    /// `_nextContacts` but absent here.
    /// </summary>
    private readonly HashSet<long> _contacts = [];
    private readonly HashSet<long> _nextContacts = [];
    private MotionRecipe _recipe;
    private MotionBodyState _state;
    /// <summary>
    /// Written by `Interlocked.Exchange` outside the lock. `_anchor` is the normalized copy taken
    /// under the lock by `RefreshAnchor`.
    /// </summary>
    private MotionAnchorPose? _publishedAnchor;
    private MotionAnchorPose _anchor = MotionAnchorPose.At(Vector3.Zero);
    private MotionPathSpec? _requestedPath;
    private MotionMode? _requestedMode;
    private MotionMode _mode;
    private MotionStage _stage;
    private readonly Dictionary<string, float> _scalars = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Vector3> _vectors = new(StringComparer.Ordinal);
    private MotionPathSample _guide;
    private float _guideTime;
    private float _simulationAge;
    private float _realAge;
    private float _missingAge;
    private float _waitAge;
    private float _recoveryRemaining;
    private float _blendRemaining;
    private Vector3 _blendOffset;
    private Quaternion _blendRotation = Quaternion.Identity;
    private bool _hasAnchor;
    private bool _waiting;
    private bool _released;
    private int _contactCount;
    private long _sequence;
    private Func<MotionPathContext, MotionPathSample>? _customPath;
    /// <summary>
    /// Cached recipe with the scalar and vector overrides applied. Setting a scalar, a vector or a
    /// new path resets it to null so `Sample` rebuilds it.
    /// </summary>
    private MotionRecipe? _parameterRecipe;

    public GuidedMotionPlayer(MotionRecipe recipe, MotionBodyState initialState)
    {
        ArgumentNullException.ThrowIfNull(recipe);
        // The path is frozen before `Validate` runs, so validation sees the copied, read-only
        // arrays.
        recipe = recipe with { Path = FreezePath(recipe.Path) };
        recipe.Validate();
        ValidateState(initialState);
        _recipe = recipe;
        _state = initialState with { Rotation = Quaternion.Normalize(initialState.Rotation) };
        _mode = recipe.Mode;
        // A `FreeFlightAtSeconds` of 0 starts in free flight. A negative value never triggers the
        // release in `AdvanceGuide`.
        _stage = recipe.FreeFlightAtSeconds == 0 ? MotionStage.FreeFlight : MotionStage.Guided;
        _guide = new(initialState.Position, initialState.LinearVelocity, initialState.Rotation, initialState.AngularVelocity);
        // Paths that need no anchor can advance without waiting for the first `PublishAnchor`.
        if (!RequiresAnchor) _hasAnchor = true;
    }

    public MotionRecipe Recipe { get { lock (_gate) return _recipe; } }
    public MotionMode Mode { get { lock (_gate) return _mode; } }
    public MotionStage Stage { get { lock (_gate) return _stage; } }
    public MotionBodyState State { get { lock (_gate) return _state; } }
    public MotionPathSample Guide { get { lock (_gate) return _guide; } }
    public float GuideTime { get { lock (_gate) return _guideTime; } }
    public bool IsComplete { get { lock (_gate) return _stage == MotionStage.Completed; } }
    public GuidedMotionPlayer Core => this;
    /// <summary>
    /// Relative paths and Collection paths are sampled around the anchor, so motion waits for one
    /// and can time out without one.
    /// </summary>
    private bool RequiresAnchor => _recipe.Path.RelativeToAnchor || _recipe.Path.Kind == MotionPathKind.Collection;

    public void PublishAnchor(MotionAnchorPose anchor)
    {
        ArgumentNullException.ThrowIfNull(anchor);
        // Invalid anchors skip the finite check and are stored as-is. They count as "no live
        // anchor" and feed the missing-anchor timeout.
        if (anchor.IsValid)
        {
            if (!MotionMath.IsFinite(anchor.Position) || !MotionMath.IsFinite(anchor.Rotation) ||
                !MotionMath.IsFinite(anchor.LinearVelocity) || !MotionMath.IsFinite(anchor.AngularVelocity))
                throw new ArgumentException("Anchor pose is not finite.", nameof(anchor));
        }
        Interlocked.Exchange(ref _publishedAnchor, anchor);
    }

    public void PublishPath(MotionPathSpec path)
    {
        var frozen = FreezePath(path);
        lock (_gate) _requestedPath = frozen;
    }

    private static MotionPathSpec FreezePath(MotionPathSpec path)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(path.Waypoints);
        ArgumentNullException.ThrowIfNull(path.AdditiveMotion);
        // The arrays are copied so later changes to the caller's collections cannot alter a path
        // already handed over.
        var frozen = path with
        {
            Waypoints = Array.AsReadOnly(path.Waypoints.ToArray()),
            AdditiveMotion = Array.AsReadOnly(path.AdditiveMotion.ToArray())
        };
        MotionPaths.Validate(frozen);
        return frozen;
    }

    public void SetPathEvaluator(Func<MotionPathContext, MotionPathSample>? evaluator) { lock (_gate) _customPath = evaluator; }
    public void SetScalar(string name, float value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        if (!float.IsFinite(value)) throw new ArgumentOutOfRangeException(nameof(value));
        // Up to 64 distinct names are allowed. Overwriting an existing name still works once the
        // limit is reached.
        lock (_gate) { if (_scalars.Count >= 64 && !_scalars.ContainsKey(name)) throw new InvalidOperationException("Motion scalar limit reached."); _scalars[name] = value; _parameterRecipe = null; }
    }
    public void SetVector(string name, Vector3 value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        if (!MotionMath.IsFinite(value)) throw new ArgumentOutOfRangeException(nameof(value));
        lock (_gate) { if (_vectors.Count >= 64 && !_vectors.ContainsKey(name)) throw new InvalidOperationException("Motion vector limit reached."); _vectors[name] = value; _parameterRecipe = null; }
    }
    public void SetMode(MotionMode mode) { if (!Enum.IsDefined(mode)) throw new ArgumentOutOfRangeException(nameof(mode)); lock (_gate) _requestedMode = mode; }
    public void Signal(string signal, string? identity = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(signal);
        lock (_gate)
        {
            if (_stage == MotionStage.Completed) return;
            var key = identity ?? signal;
            // Repeats of a delivered or pending identity are dropped silently. The full-queue
            // exception applies only to new identities.
            if (_deliveredSignals.Contains(key) || _signals.Any(item => item.Identity == key)) return;
            if (_signals.Count >= 64) throw new InvalidOperationException("Motion signal queue is full; drain updates before sending more commands.");
            _signals.Enqueue((signal, key));
        }
    }
    /// <summary>
    /// With no explicit identity the key is "cancel", so a second `Cancel` is ignored.
    /// </summary>
    public void Cancel() => Signal("cancel");

    public void UpdateFrame(float deltaTime)
    {
        // NaN, infinite or negative deltas are ignored. A zero delta still consumes commands and
        // checks the timeouts, but stops at the next return before advancing anything.
        if (!float.IsFinite(deltaTime) || deltaTime < 0) return;
        lock (_gate)
        {
            ConsumeCommands();
            if (_stage == MotionStage.Completed) return;
            _realAge += deltaTime;
            RefreshAnchor();
            // The missing time grows only while an anchor is required and none is live. Any frame
            // with a live anchor resets it to 0.
            _missingAge = RequiresAnchor && !HasLiveAnchor ? _missingAge + deltaTime : 0;
            if (_missingAge >= _recipe.MissingAnchorTimeout && RequiresAnchor && !HasLiveAnchor) { Complete(MotionEventKind.AnchorLost); return; }
            if (_realAge >= _recipe.MaxLifetime) { Complete(MotionEventKind.Expired); return; }
            // Physical mode advances only in `BeforePhysicsStep`. An anchor-bound path also stays
            // idle here until the first valid anchor arrives.
            if (_mode != MotionMode.Timed || deltaTime == 0 || !_hasAnchor) return;
            AdvanceGuide(deltaTime, false);
            if (_simulationAge < _recipe.StartDelay) return;
            // The factor is read before the countdown is reduced. With 0.5 s of blend time and
            // 0.25 s remaining, the factor is 0.5, so the pose sits halfway between the guide and
            // the body pose recorded by `ChangeMode`.
            var blend = _recipe.ModeBlendSeconds > 0 ? Math.Clamp(_blendRemaining / _recipe.ModeBlendSeconds, 0, 1) : 0;
            _state = new(_guide.Position + _blendOffset * blend, Quaternion.Slerp(_guide.Rotation, _blendRotation, blend), _guide.Velocity, _guide.AngularVelocity);
            _blendRemaining = MathF.Max(0, _blendRemaining - deltaTime);
            TryCompleteArrival();
        }
    }

    public void AdvanceTimed(float deltaTime) => UpdateFrame(deltaTime);

    public MotionDriveOutput BeforePhysicsStep(float step, MotionBodyState body)
    {
        // Invalid or non-positive steps return zero drive without touching state.
        if (!float.IsFinite(step) || step <= 0) return default;
        ValidateState(body);
        lock (_gate)
        {
            ConsumeCommands();
            if (_stage == MotionStage.Completed || _mode != MotionMode.Physical) return default;
            _state = body;
            RefreshAnchor();
            if (!_hasAnchor) return default;
            AdvanceGuide(step, true);
            // FreeFlight, ContactRecovery and the start delay all return zero drive, so the body
            // moves only under physics.
            if (_stage != MotionStage.Guided || _simulationAge < _recipe.StartDelay) return default;
            // Spring-damper toward the guide. Example: Spring 10, guide 1 m ahead along X,
            // velocities matched, gives 10 along X before gravity compensation and limiting.
            var force = _recipe.Spring * (_guide.Position - body.Position) + _recipe.Damping * (_guide.Velocity - body.LinearVelocity);
            // Subtracting `Gravity` scaled by the compensation factor cancels gravity; with
            // gravity (0,-9.8,0) and factor 1 this adds +9.8 on Y. The acceleration limit is
            // applied after compensation.
            force -= _recipe.Gravity * _recipe.GravityCompensation; force = MotionMath.Limit(force, _recipe.MaxAcceleration);
            var speed = body.LinearVelocity.Length();
            // Above `MaxSpeed`, only the force component that would speed the body further along
            // its velocity is removed. Braking and sideways components remain.
            if (speed > _recipe.MaxSpeed && speed > 0.00001f) { var dir = body.LinearVelocity / speed; force -= dir * MathF.Max(0, Vector3.Dot(force, dir)); }
            // q and -q are the same rotation. Flipping to non-negative W makes the torque take the
            // shorter arc.
            var error = Quaternion.Normalize(_guide.Rotation * Quaternion.Inverse(body.Rotation)); if (error.W < 0) error = new(-error.X, -error.Y, -error.Z, -error.W);
            var rotationError = new Vector3(error.X, error.Y, error.Z);
            // The vector part of the error is sin(θ/2) times the axis. Doubling it approximates θ
            // times the axis for small errors.
            var torque = 2 * _recipe.RotationSpring * rotationError + _recipe.RotationDamping * (_guide.AngularVelocity - body.AngularVelocity);
            return new(force, MotionMath.Limit(torque, _recipe.MaxTorque));
        }
    }

    public void AfterPhysicsStep(MotionBodyState body, IReadOnlyList<MotionContact>? contacts = null)
    {
        ValidateState(body);
        lock (_gate)
        {
            if (_stage == MotionStage.Completed || _mode != MotionMode.Physical) return;
            _state = body;
            // Null contacts leave the previous contact set untouched, while an empty list clears
            // it.
            if (contacts is not null)
            {
                _nextContacts.Clear();
                foreach (var contact in contacts)
                    if (_nextContacts.Add(contact.OtherBodyId) && !_contacts.Contains(contact.OtherBodyId))
                    {
                        _contactCount++;
                        Emit(MotionEventKind.Contact, null, contact.OtherBodyId);
                        _recoveryRemaining = _recipe.ContactRecoverySeconds;
                        // With zero recovery time the stage changes at once, using the same resume
                        // rule as the end of recovery in `AdvanceGuide`.
                        _stage = _recoveryRemaining > 0 ? MotionStage.ContactRecovery : _recipe.ResumeGuidanceAfterContact && !_released ? MotionStage.Guided : MotionStage.FreeFlight;
                    }
                _contacts.Clear(); _contacts.UnionWith(_nextContacts);
            }
            // An `EndAfterContacts` of 0 disables this rule. Reaching the count completes with
            // `Arrived`, not a contact-specific kind.
            if (_recipe.EndAfterContacts > 0 && _contactCount >= _recipe.EndAfterContacts) { Complete(MotionEventKind.Arrived); return; }
            TryCompleteArrival();
        }
    }

    public bool TryDequeueEvent(out MotionEvent item)
    {
        lock (_gate) return _events.TryDequeue(out item!);
    }

    public void FallbackToTimed()
    {
        lock (_gate)
        {
            if (_stage == MotionStage.Completed || _mode == MotionMode.Timed) return;
            // The event is emitted before the switch, so it carries the state at the moment of
            // fallback.
            Emit(MotionEventKind.Fallback); ChangeMode(MotionMode.Timed);
        }
    }

    private bool HasLiveAnchor => Volatile.Read(ref _publishedAnchor)?.IsValid == true;

    private void RefreshAnchor()
    {
        var published = Volatile.Read(ref _publishedAnchor);
        if (published is not null && published.IsValid)
        {
            _anchor = published with { Rotation = Quaternion.Normalize(published.Rotation) };
            _hasAnchor = true;
        }
    }

    private void ConsumeCommands()
    {
        if (_stage == MotionStage.Completed) return;
        // Only the path is replaced. Guide time and ages carry on, so the new path is sampled from
        // the current `_guideTime`.
        if (_requestedPath is not null)
        {
            _recipe = _recipe with { Path = _requestedPath };
            _requestedPath = null;
            _parameterRecipe = null;
        }
        if (_requestedMode is { } mode) { ChangeMode(mode); _requestedMode = null; }
        while (_signals.TryDequeue(out var item))
        {
            if (!_deliveredSignals.Add(item.Identity)) continue;
            // Cancel is checked before the recipe's own signals. `Complete` clears the remaining
            // queue, so later signals in the same batch are discarded.
            if (item.Signal == "cancel") { Complete(MotionEventKind.Cancelled, item.Signal); return; }
            if (item.Signal == _recipe.CompleteSignal) { Complete(MotionEventKind.Signal, item.Signal); return; }
            // Release still falls through and emits a `Signal` event.
            if (item.Signal == _recipe.ReleaseSignal) { _released = true; _stage = MotionStage.FreeFlight; }
            Emit(MotionEventKind.Signal, item.Signal);
        }
    }

    private void ChangeMode(MotionMode mode)
    {
        if (_mode == mode) return;
        _mode = mode;
        // Entering Physical drops any blend. Entering Timed records the body's offset from the
        // guide, so the timed pose eases from the body onto the path instead of jumping.
        if (mode != MotionMode.Timed) { _blendRemaining = 0; return; }
        _blendOffset = _state.Position - _guide.Position;
        _blendRotation = _state.Rotation;
        _blendRemaining = _recipe.ModeBlendSeconds;
    }

    private void AdvanceGuide(float step, bool physical)
    {
        var oldAge = _simulationAge; _simulationAge += step;
        // Only time past `StartDelay` counts. Example: delay 1, old age 0.9, step 0.2 gives
        // max(0,0.1) − max(0,−0.1) = 0.1.
        var activeStep = MathF.Max(0, _simulationAge - _recipe.StartDelay) - MathF.Max(0, oldAge - _recipe.StartDelay);
        if (activeStep == 0) return;
        // Contact recovery counts down in active time. It returns to Guided only if resuming is
        // allowed and the body has not been released.
        if (_recoveryRemaining > 0) { _recoveryRemaining = MathF.Max(0, _recoveryRemaining - activeStep); if (_recoveryRemaining == 0) _stage = _recipe.ResumeGuidanceAfterContact && !_released ? MotionStage.Guided : MotionStage.FreeFlight; }
        // The release is one-way. `_released` is never cleared, which also blocks guidance from
        // resuming after contact recovery.
        if (!_released && _recipe.FreeFlightAtSeconds >= 0 && _guideTime >= _recipe.FreeFlightAtSeconds) { _released = true; _stage = MotionStage.FreeFlight; }
        var current = Sample(_guideTime);
        var distance = Vector3.Distance(_state.Position, current.Position);
        // Waiting uses hysteresis: it starts beyond `WaitDistance` and stops only within
        // `ResumeDistance`. `_waitAge` never resets, so the total wait over the lifetime is capped
        // at `MaxGuideWait`.
        if (physical && _recipe.GuidePolicy == MotionGuidePolicy.WaitForFollower && _waitAge < _recipe.MaxGuideWait)
        {
            _waiting = _waiting ? distance > _recipe.ResumeDistance : distance > _recipe.WaitDistance;
            if (_waiting) { var waited = MathF.Min(activeStep, _recipe.MaxGuideWait - _waitAge); _waitAge += waited; activeStep -= waited; }
        }
        if (_recipe.Progression == MotionProgression.DistanceSpeed)
        {
            // Forward difference over 2 ms of guide time, which estimates path speed per guide
            // second.
            const float delta = 0.002f;
            var forward = Sample(_guideTime + delta);
            var velocity = (forward.Position - current.Position) / delta;
            var speed = _scalars.GetValueOrDefault("speed", _recipe.PathSpeed);
            // Example: a path moving 4 m per guide second with a target speed of 2 scales the step
            // by 0.5. The ratio is clamped to 0..32, and the 0.001 floor avoids division by zero
            // on stationary stretches.
            activeStep *= Math.Clamp(MathF.Max(0, speed) / MathF.Max(0.001f, velocity.Length()), 0, 32);
        }
        // A non-looping guide stops at `Duration`, which `TryCompleteArrival` relies on.
        var oldTime = _guideTime; _guideTime = _recipe.Loop ? _guideTime + activeStep : MathF.Min(_recipe.Duration, _guideTime + activeStep);
        // Guide seconds advanced per real second of the whole step. It is below 1 during the start
        // delay, while waiting or when slowed by distance speed.
        var progress = (_guideTime - oldTime) / step;
        _guide = Sample(_guideTime);
        // Path velocities assume guide time runs at rate 1. Adding the stationary-origin rate
        // times (progress − 1) rescales the path's own motion while keeping the anchor's motion at
        // full rate.
        if (MathF.Abs(progress - 1) > 0.0001f) { var rate = Sample(_guideTime, true); _guide = _guide with { Velocity = _guide.Velocity + rate.Velocity * (progress - 1), AngularVelocity = _guide.AngularVelocity + rate.AngularVelocity * (progress - 1) }; }
    }

    private MotionPathSample Sample(float time, bool stationaryOrigin = false)
    {
        var recipe = _parameterRecipe ?? _recipe;
        // The override recipe is built only without a custom evaluator. The evaluator receives the
        // scalar and vector dictionaries directly instead.
        if (_parameterRecipe is null && _customPath is null && (_scalars.Count > 0 || _vectors.Count > 0))
        {
            var path = _recipe.Path;
            recipe = _recipe with { Path = path with { FrequencyHz = _scalars.GetValueOrDefault("frequency", path.FrequencyHz), Phase = _scalars.GetValueOrDefault("phase", path.Phase), RadialGrowth = _scalars.GetValueOrDefault("radialGrowth", path.RadialGrowth), AxialRise = _scalars.GetValueOrDefault("axialRise", path.AxialRise), GroundHeight = _scalars.GetValueOrDefault("groundHeight", path.GroundHeight), Amplitude = _vectors.GetValueOrDefault("amplitude", path.Amplitude), Offset = _vectors.GetValueOrDefault("offset", path.Offset) } };
            _parameterRecipe = recipe;
        }
        var origin = stationaryOrigin ? _anchor with { LinearVelocity = Vector3.Zero, AngularVelocity = Vector3.Zero } : _anchor;
        var sample = _customPath?.Invoke(new(time, _recipe.Duration, origin, _recipe.Seed, _scalars, _vectors)) ?? MotionPaths.Evaluate(recipe, time, origin);
        // Every sample is checked, so a bad path or evaluator fails here and not inside the
        // physics or pose output.
        if (!MotionMath.IsFinite(sample.Position) || !MotionMath.IsFinite(sample.Velocity) || !MotionMath.IsFinite(sample.Rotation) || !MotionMath.IsFinite(sample.AngularVelocity)) throw new InvalidOperationException("Motion path evaluator returned a non-finite pose.");
        return sample;
    }

    private void TryCompleteArrival()
    {
        // Looping paths and free or recovering bodies never arrive by this route.
        if (_recipe.Loop || _stage is MotionStage.FreeFlight or MotionStage.ContactRecovery) return;
        if (_guideTime < _recipe.Duration || _simulationAge < _recipe.MinimumVisibleTime || _blendRemaining > 0) return;
        // Timed mode arrives once the guide has ended and the blend has finished. Physical mode
        // also needs the body within both the arrival distance and the arrival speed tolerance.
        if (_mode == MotionMode.Timed || (Vector3.Distance(_state.Position, _guide.Position) <= _recipe.ArrivalDistance && Vector3.Distance(_state.LinearVelocity, _guide.Velocity) <= _recipe.ArrivalSpeed))
            Complete(MotionEventKind.Arrived);
    }

    private void Complete(MotionEventKind kind, string? signal = null)
    {
        // Completion is idempotent, so only the first cause produces an event.
        if (_stage == MotionStage.Completed) return;
        _stage = MotionStage.Completed;
        Emit(kind, signal);
        _signals.Clear();
    }

    /// <summary>
    /// Sequence numbers start at 1 and increase for every event from this player.
    /// </summary>
    private void Emit(MotionEventKind kind, string? signal = null, long otherBodyId = 0L) => _events.Enqueue(new(++_sequence, kind, _state, signal, otherBodyId));

    private static void ValidateState(MotionBodyState state)
    {
        if (!MotionMath.IsFinite(state.Position) || !MotionMath.IsFinite(state.Rotation) || !MotionMath.IsFinite(state.LinearVelocity) || !MotionMath.IsFinite(state.AngularVelocity))
            throw new ArgumentException("Motion body state is not finite.", nameof(state));
    }

    /// <summary>
    /// The zero-length update makes `ConsumeCommands` deliver the cancel, so a `Cancelled` event is
    /// queued unless the player had already completed.
    /// </summary>
    public void Dispose() { Cancel(); UpdateFrame(0); }
}
