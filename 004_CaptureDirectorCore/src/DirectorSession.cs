/*
 * Runs one capture session. Start validates the shot, then acquires the scene, the camera (unless
 * the move is Gameplay) and the presentation layers. Each `_owns` flag is raised before its call,
 * so a failed acquisition is still undone. Update must be called with a non-decreasing clock: it
 * leaves warmup, checks readiness, smooths the subject, drives the camera and finishes at the
 * total length. Finish, Cancel and Fail release resources in reverse order. A flag stays set while
 * its restore keeps throwing, which blocks Start until RetryRestore succeeds.
 */
namespace CaptureDirector.Core;

using System.Numerics;

public sealed class DirectorSession(ISceneDirector scene, ICameraRig camera, IPresentationLayers presentation)
{
    private readonly ISceneDirector _scene = scene;
    private readonly ICameraRig _camera = camera;
    private readonly IPresentationLayers _presentation = presentation;
    private bool _ownsScene;
    private bool _ownsCamera;
    private bool _ownsPresentation;
    /// <summary>
    /// Shot time zero, which is the start call's clock plus the warmup.
    /// </summary>
    private double _started;
    private double _lastTime;
    private bool _recordAfterWarmup;
    private Vector3? _filteredSubject;

    public SessionState State { get; private set; }
    public ShotDefinition? Shot { get; private set; }
    public SceneReceipt? SceneReceipt { get; private set; }
    public string? Error { get; private set; }
    public double ElapsedSeconds { get; private set; }
    /// <summary>
    /// Finalizing is not active, so Update stops driving the camera after Finish.
    /// </summary>
    public bool Active => State is SessionState.Preparing or SessionState.Prepared or SessionState.Recording;

    public void Start(ShotDefinition shot, HostCapabilities capabilities, double now, bool record, double warmupSeconds = 0)
    {
        if (Active || State == SessionState.Finalizing || _ownsScene || _ownsCamera || _ownsPresentation) throw new InvalidOperationException("Previous session still owns resources.");
        if (!double.IsFinite(now)) throw new ArgumentException("Invalid clock.");
        if (!double.IsFinite(warmupSeconds) || warmupSeconds is < 0 or > 30) throw new ArgumentException("Warmup must be between zero and thirty seconds.");
        shot.Validate(capabilities);
        State = SessionState.Preparing; Shot = shot; SceneReceipt = null; Error = null; ElapsedSeconds = 0;
        // Example: with now = 10 and a 2 s warmup, elapsed stays 0 until the clock reaches 12.
        _started = now + warmupSeconds; _lastTime = now; _recordAfterWarmup = record;
        _filteredSubject = null;
        try
        {
            _ownsScene = true; SceneReceipt = _scene.Prepare(shot);
            string? readiness = _scene.CheckReady(shot);
            if (readiness is not null) throw new InvalidOperationException(readiness);
            if (shot.Camera.Move != CameraMove.Gameplay) { _ownsCamera = true; _camera.Begin(); }
            _ownsPresentation = true; _presentation.Apply(shot.Presentation.Resolve());
            // A positive warmup keeps the session in Preparing; Update later switches it to
            // Recording or Prepared.
            State = warmupSeconds > 0 ? SessionState.Preparing : record ? SessionState.Recording : SessionState.Prepared;
            // Make first state visible to the host or bridge immediately.
            Update(now);
        }
        catch (Exception exception) { Fail(exception.Message); throw; }
    }

    public void Update(double now)
    {
        if (!Active || Shot is null) return;
        try
        {
            // Any failure in this block goes to Fail, which releases resources without rethrowing.
            if (!double.IsFinite(now) || now < _lastTime) throw new InvalidOperationException("Capture clock moved backwards.");
            double delta = now - _lastTime;
            _lastTime = now;
            ElapsedSeconds = Math.Max(0, now - _started);
            // The `_recordAfterWarmup` flag chosen at Start decides the state reached once the
            // warmup ends.
            if (State == SessionState.Preparing && now >= _started) State = _recordAfterWarmup ? SessionState.Recording : SessionState.Prepared;
            string? readiness = _scene.CheckReady(Shot); if (readiness is not null) throw new InvalidOperationException(readiness);
            Vector3? subject = null;
            if (Shot.Camera.Move is CameraMove.Follow or CameraMove.Orbit)
            {
                if (!_scene.TryResolveSubject(Shot.Camera.Subject, out Vector3 rawSubject)) throw new InvalidOperationException("Capture subject disappeared.");
                // The previous filtered value and the frame delta feed the smoothing; on the first
                // frame of a session it is null.
                _filteredSubject = SubjectSmoothing.Step(_filteredSubject, rawSubject, delta, Shot.Camera.FollowHalfLifeSeconds);
                subject = _filteredSubject;
            }
            // Gameplay shots leave the host camera untouched, matching Start, which never begins
            // the rig for them.
            if (Shot.Camera.Move != CameraMove.Gameplay) _camera.Apply(CameraTimeline.Evaluate(Shot, ElapsedSeconds, subject));
            // Finish leaves the session in Finalizing, or in Failed if a restore threw; the host
            // then calls Complete.
            if (ElapsedSeconds >= Shot.TotalSeconds) Finish();
        }
        catch (Exception exception) { Fail(exception.Message); }
    }

    public void Finish()
    {
        State = SessionState.Finalizing; Restore();
        // Error is cleared at Start, so here it is set only by a cleanup failure during this
        // Restore.
        if (Error is not null) State = SessionState.Failed;
    }

    public void Complete()
    {
        if (State != SessionState.Finalizing) throw new InvalidOperationException("Session is not finalizing.");
        State = SessionState.Complete;
    }

    public void Cancel()
    {
        State = SessionState.Cancelled; Restore();
        if (Error is not null) State = SessionState.Failed;
    }

    public void Fail(string error)
    {
        // Error is set before Restore so that cleanup messages are appended to it rather than
        // replacing it.
        Error = error; State = SessionState.Failed; Restore();
    }

    /// <summary>
    /// This only retries restores whose ownership flags are still raised.
    /// </summary>
    public void RetryRestore() => Restore();

    private void Restore()
    {
        // The order is the reverse of acquisition in Start.
        RestoreOne(ref _ownsPresentation, _presentation.Restore);
        RestoreOne(ref _ownsCamera, _camera.Restore);
        RestoreOne(ref _ownsScene, _scene.Restore);
    }

    private void RestoreOne(ref bool owned, Action restore)
    {
        if (!owned) return;
        // The flag is cleared only on success. On failure the message is chained, for example "A"
        // plus "B" becomes "A; cleanup: B", and the state becomes Failed.
        try { restore(); owned = false; }
        catch (Exception exception) { Error = string.IsNullOrEmpty(Error) ? exception.Message : Error + "; cleanup: " + exception.Message; State = SessionState.Failed; }
    }
}

public sealed record HostCapabilities(string HostId, string CoordinateSystem, Projection Projection, bool Staging, bool ProcessAudio, bool CustomPresentation, string[] Scenes);
public sealed record SceneReceipt(string Scene, int Seed, string BuildIdentity, string ContentIdentity, bool Staged, string[] HumanParticipants, string[] BotParticipants)
{
    public string? SessionId { get; init; }
    public IReadOnlyList<SceneEventReceipt> Events { get; init; } = [];
}
public sealed record SceneEventReceipt(string Action, double Seconds, long SimulationTick, string Outcome);
/// <summary>
/// Bgra holds the raw pixel bytes of one frame with its size and timestamp in seconds.
/// </summary>
public readonly record struct VideoFrame(ReadOnlyMemory<byte> Bgra, int Width, int Height, double Seconds);
