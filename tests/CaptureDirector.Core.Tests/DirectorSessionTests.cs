/*
 * Exercises DirectorSession against one fake Host that plays all three roles it needs (scene,
 * camera rig and presentation layers) and writes each call into a shared log. A session is started
 * with a shot, the host capabilities and an absolute clock time, then moved on by Update calls
 * that also take absolute times. The log checks show setup running scene, camera, presentation and
 * the restores running in the reverse order, after completion, cancel or failure. CameraTimeline
 * is tested on its own for eases, a fixed camera, an orbit, and a follow move that has no subject.
 */
using System.Numerics;
using CaptureDirector.Core;

namespace CaptureDirector.Core.Tests;

public class DirectorSessionTests
{
    /// <summary>
    /// The three Restore methods are explicit interface implementations, so each role logs its own
    /// restore; the two Apply overloads differ by parameter type.
    /// </summary>
    private sealed class Host(List<string> log) : ISceneDirector, ICameraRig, IPresentationLayers
    {
        /// <summary>
        /// Public and mutable, so a test can set it to NaN to make a following camera lose its
        /// subject.
        /// </summary>
        public Vector3 Subject = new(10, 0, 0);
        /// <summary>
        /// Null means ready; any other text is returned by CheckReady and becomes the message of
        /// Start's exception.
        /// </summary>
        public string? NotReady;
        public List<CameraPose> Poses { get; } = [];
        public SceneReceipt Prepare(ShotDefinition shot) { log.Add("scene.prepare"); return new(shot.Scene, 7, "build", "content", true, [], []); }
        public string? CheckReady(ShotDefinition shot) => NotReady;
        /// <summary>
        /// Resolution succeeds only for "hero", and the position is always the current Subject.
        /// </summary>
        public bool TryResolveSubject(string? subject, out Vector3 position) { position = Subject; return subject == "hero"; }
        void ISceneDirector.Restore() => log.Add("scene.restore");
        public void Begin() => log.Add("camera.begin");
        public void Apply(CameraPose pose) => Poses.Add(pose);
        void ICameraRig.Restore() => log.Add("camera.restore");
        public void Apply(Presentation presentation) => log.Add("presentation.apply:" + presentation.Hud);
        void IPresentationLayers.Restore() => log.Add("presentation.restore");
    }

    private static readonly HostCapabilities Capabilities = new("game", "y-up", Projection.Perspective, true, false, true, ["arena"]);

    /// <summary>
    /// The keyframes go from x 0 at 0 s to x 8 with field of view 65 at 4 s, and the evaluation
    /// results below show the track starting after the 1-second handle: timeline time t maps to
    /// keyframe time t - 1.
    /// </summary>
    private static ShotDefinition Shot(CameraMove move = CameraMove.Keyframed, Interpolation ease = Interpolation.Linear) => new()
    {
        Id = "shot-1", Scene = "arena", HandleSeconds = 1, DurationSeconds = 4,
        Presentation = new Presentation { Profile = PresentationProfile.Clean },
        Camera = new CameraTrack
        {
            Move = move, Interpolation = ease, Subject = "hero", Offset = new Vector3(0, 2, -5),
            Keyframes = [new(0, new CameraPose { Position = Vector3.Zero }), new(4, new CameraPose { Position = new Vector3(8, 0, 0), FieldOfView = 65 })]
        }
    };

    [Fact]
    public void SessionRecordsShotAndRestoresInReverseOrder()
    {
        var log = new List<string>();
        var host = new Host(log);
        var session = new DirectorSession(host, host, host);
        // With 0.5 s of warmup from time 100, the session stays Preparing until 100.5.
        session.Start(Shot(), Capabilities, now: 100, record: true, warmupSeconds: 0.5);
        Assert.Equal(SessionState.Preparing, session.State);
        Assert.Equal("arena", session.SceneReceipt!.Scene);
        session.Update(100.5);
        Assert.Equal(SessionState.Recording, session.State);
        // Recording began at 100.5, so elapsed is 3; subtracting the 1 s handle gives keyframe
        // time 2, halfway through, hence x 4.
        session.Update(103.5);
        Assert.Equal(3, session.ElapsedSeconds);
        Assert.Equal(4, host.Poses[^1].Position.X, 3);
        // Six seconds in, past the 1 s handle and 4 s duration, the session is Finalizing, and
        // only Complete moves it on.
        session.Update(106.5);
        Assert.Equal(SessionState.Finalizing, session.State);
        session.Complete();
        Assert.Equal(SessionState.Complete, session.State);
        Assert.Equal(["scene.prepare", "camera.begin", "presentation.apply:False", "presentation.restore", "camera.restore", "scene.restore"], log);
    }

    [Fact]
    public void CancelFailAndLostSubjectRestoreEverything()
    {
        var log = new List<string>();
        var host = new Host(log);
        var session = new DirectorSession(host, host, host);
        session.Start(Shot(), Capabilities, 0, record: true);
        session.Cancel();
        Assert.Equal(SessionState.Cancelled, session.State);
        Assert.Equal(["presentation.restore", "camera.restore", "scene.restore"], log[^3..]);

        // A Follow shot whose subject turns NaN fails on the next Update with a set Error and
        // restores all three roles.
        session.Start(Shot(CameraMove.Follow), Capabilities, 10, record: true);
        host.Subject = new Vector3(float.NaN, 0, 0);
        session.Update(11);
        Assert.Equal(SessionState.Failed, session.State);
        Assert.Equal("Camera subject is unavailable.", session.Error);
        Assert.Equal(["presentation.restore", "camera.restore", "scene.restore"], log[^3..]);

        host.NotReady = "map still loading";
        // When the host is not ready, Start throws with the host's text; the state stays Failed
        // and the log ends with the scene's restore.
        var refused = Assert.Throws<InvalidOperationException>(() => session.Start(Shot(), Capabilities, 20, record: false));
        Assert.Equal("map still loading", refused.Message);
        Assert.Equal(SessionState.Failed, session.State);
        Assert.Equal(["scene.restore"], log[^1..]);
    }

    [Fact]
    public void InvalidShotIsRefusedBeforeTouchingTheHost()
    {
        var log = new List<string>();
        var host = new Host(log);
        var session = new DirectorSession(host, host, host);
        // An infinite keyframe position and a zero duration both throw ArgumentException with the
        // log still empty and the state Idle, so validation runs before any host call.
        var badPoint = Shot() with { Camera = Shot().Camera with { Keyframes = [new(0, new CameraPose { Position = new Vector3(float.PositiveInfinity, 0, 0) })] } };
        Assert.Throws<ArgumentException>(() => session.Start(badPoint, Capabilities, 0, true));
        Assert.Throws<ArgumentException>(() => session.Start(Shot() with { DurationSeconds = 0 }, Capabilities, 0, true));
        Assert.Empty(log);
        Assert.Equal(SessionState.Idle, session.State);
    }

    [Fact]
    public void TimelineEvaluatesStartMiddleEndWithEases()
    {
        var linear = Shot();
        Assert.Equal(0, CameraTimeline.Evaluate(linear, 0.5).Position.X, 3);
        // At t 2 the keyframe time is 1 of 4, so x = 8 * 0.25 = 2; at t 0.5, still inside the
        // handle, x stays 0, and at t 9, past the end, it holds at 8.
        Assert.Equal(2, CameraTimeline.Evaluate(linear, 2).Position.X, 3);
        // At t 3 the track is halfway, so the field of view is halfway between the first
        // keyframe's value and 65.
        Assert.Equal(55, CameraTimeline.Evaluate(linear, 3).FieldOfView, 3);
        Assert.Equal(8, CameraTimeline.Evaluate(linear, 9).Position.X, 3);
        // At a quarter of the move smoothstep gives 0.15625 and smootherstep 0.103515625.
        Assert.Equal(1.25, CameraTimeline.Evaluate(Shot(ease: Interpolation.Smooth), 2).Position.X, 3);
        Assert.Equal(0.828125, CameraTimeline.Evaluate(Shot(ease: Interpolation.Cinematic), 2).Position.X, 3);
        Assert.Equal(0, CameraTimeline.Evaluate(Shot(CameraMove.Fixed), 3).Position.X, 3);

        // At the end of a 90-degree orbit around subject (10, 0, 0), the offset's -5 on z has
        // turned to -5 on x, giving (5, 2, 0) with the height of 2 kept.
        var orbit = CameraTimeline.Evaluate(Shot(CameraMove.Orbit) with { Camera = Shot(CameraMove.Orbit).Camera with { OrbitDegrees = 90 } }, 5, new Vector3(10, 0, 0));
        Assert.Equal(new Vector3(5, 2, 0), orbit.Position, new Vec3Comparer());
        // Follow needs a subject position, so evaluating without one throws.
        Assert.Throws<InvalidOperationException>(() => CameraTimeline.Evaluate(Shot(CameraMove.Follow), 2));
    }

    /// <summary>
    /// Vectors count as equal within 1e-4; GetHashCode returns 0 for every vector so that
    /// equal-within-tolerance vectors never land in different buckets.
    /// </summary>
    private sealed class Vec3Comparer : IEqualityComparer<Vector3>
    {
        public bool Equals(Vector3 a, Vector3 b) => Vector3.Distance(a, b) < 1e-4f;
        public int GetHashCode(Vector3 v) => 0;
    }
}
