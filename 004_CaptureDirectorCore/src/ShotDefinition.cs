using System.Numerics;

namespace CaptureDirector.Core;

/// <summary>
/// One scripted shot: the scene to stage, the camera track and the presentation. The recorded
/// time is the duration with a handle before and after it.
/// </summary>
public sealed record ShotDefinition
{
    public string Id { get; init; } = "";
    public string Scene { get; init; } = "";
    public double HandleSeconds { get; init; }
    public double DurationSeconds { get; init; }
    public double TotalSeconds => HandleSeconds + DurationSeconds + HandleSeconds;
    public CameraTrack Camera { get; init; } = new();
    public Presentation Presentation { get; init; } = new();

    public static bool Finite(Vector3 value) => float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z);

    /// <summary>
    /// Throws ArgumentException when the shot cannot run on a host with these capabilities.
    /// </summary>
    public void Validate(HostCapabilities capabilities)
    {
        if (string.IsNullOrWhiteSpace(Id)) throw new ArgumentException("Shot id is required.");
        if (!capabilities.Scenes.Contains(Scene, StringComparer.Ordinal)) throw new ArgumentException($"Scene '{Scene}' is not offered by the host.");
        if (!double.IsFinite(HandleSeconds) || HandleSeconds is < 0 or > 10) throw new ArgumentException("Handle must be between zero and ten seconds.");
        if (!double.IsFinite(DurationSeconds) || DurationSeconds is <= 0 or > 600) throw new ArgumentException("Duration must be above zero and at most six hundred seconds.");
        if (Camera is null || !Enum.IsDefined(Camera.Move) || !Enum.IsDefined(Camera.Interpolation)) throw new ArgumentException("Invalid camera track.");
        if (Presentation is null || !Enum.IsDefined(Presentation.Profile) || Presentation.Windows is null) throw new ArgumentException("Invalid presentation.");
        if (Presentation.Profile != PresentationProfile.Native && !capabilities.CustomPresentation) throw new ArgumentException("The host does not support custom presentation.");
        if (Camera.Move == CameraMove.Gameplay) return;
        if (Camera.Move is CameraMove.Follow or CameraMove.Orbit &&
            (string.IsNullOrWhiteSpace(Camera.Subject) || !Finite(Camera.Offset) || !float.IsFinite(Camera.OrbitDegrees) ||
             !double.IsFinite(Camera.FollowHalfLifeSeconds) || Camera.FollowHalfLifeSeconds < 0))
            throw new ArgumentException("Follow and orbit need a subject and finite settings.");
        CameraKeyframe[] keyframes = Camera.Keyframes;
        if (keyframes is null || keyframes.Length == 0) throw new ArgumentException("No camera keyframes.");
        double previous = 0;
        foreach (CameraKeyframe keyframe in keyframes)
        {
            CameraPose pose = keyframe.Pose;
            if (!double.IsFinite(keyframe.Seconds) || keyframe.Seconds < previous || keyframe.Seconds > DurationSeconds) throw new ArgumentException("Keyframes must be in order within the duration.");
            if (pose is null || !Finite(pose.Position) || !float.IsFinite(pose.Rotation.X) || !float.IsFinite(pose.Rotation.Y) ||
                !float.IsFinite(pose.Rotation.Z) || !float.IsFinite(pose.Rotation.W) || pose.Rotation.LengthSquared() < 1e-6f)
                throw new ArgumentException("Camera pose must be finite.");
            if (pose.Projection != capabilities.Projection) throw new ArgumentException("Camera projection differs from the host's.");
            if (!float.IsFinite(pose.FieldOfView) || pose.FieldOfView is <= 0 or >= 180 || !float.IsFinite(pose.OrthographicHeight) || pose.OrthographicHeight <= 0)
                throw new ArgumentException("Camera lens is out of range.");
            previous = keyframe.Seconds;
        }
    }
}

public enum Projection
{
    Perspective,
    Orthographic
}

/// <summary>
/// Fixed holds the first keyframe; Keyframed moves along the keyframes; Follow and Orbit place the
/// camera at the subject plus offset; Gameplay leaves the game's own camera in place.
/// </summary>
public enum CameraMove
{
    Fixed,
    Keyframed,
    Follow,
    Orbit,
    Gameplay
}

public enum Interpolation
{
    Linear,
    Smooth,
    Cinematic
}

public enum PresentationProfile
{
    Native,
    Clean,
    Cinematic
}

public enum SessionState
{
    Idle,
    Preparing,
    Prepared,
    Recording,
    Finalizing,
    Complete,
    Cancelled,
    Failed
}

/// <summary>
/// Exponential smoothing of a moving subject: after one half-life the filtered point has covered
/// half the distance to the raw one. The first step, or a half-life of zero, takes the raw point.
/// </summary>
public static class SubjectSmoothing
{
    public static Vector3 Step(Vector3? previous, Vector3 raw, double deltaSeconds, double halfLifeSeconds)
    {
        if (previous is not { } last || halfLifeSeconds <= 0) return raw;
        float weight = (float)(1 - Math.Pow(2, -Math.Max(0, deltaSeconds) / halfLifeSeconds));
        return Vector3.Lerp(last, raw, weight);
    }
}
