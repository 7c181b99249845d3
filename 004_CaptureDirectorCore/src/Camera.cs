/*
 * Immutable records describe camera placement: a pose holding position, rotation and projection
 * settings, a keyframe pairing a time with a pose, and a track grouping a move, subject, offset
 * and keyframes.
 */
using System.Numerics;

namespace CaptureDirector.Core;

public sealed record CameraPose
{
    public Vector3 Position { get; init; }
    public Quaternion Rotation { get; init; } = Quaternion.Identity;
    public Projection Projection { get; init; } = Projection.Perspective;
    public float FieldOfView { get; init; } = 45;
    public float OrthographicHeight { get; init; } = 720;
}

public sealed record CameraKeyframe(double Seconds, CameraPose Pose);

public sealed record CameraTrack
{
    public CameraMove Move { get; init; }
    public Interpolation Interpolation { get; init; } = Interpolation.Smooth;
    public string? Subject { get; init; }
    public Vector3 Offset { get; init; }
    public float OrbitDegrees { get; init; } = 45;
    public double FollowHalfLifeSeconds { get; init; }
    /// <summary>
    /// Defaults to an empty array rather than null.
    /// </summary>
    public CameraKeyframe[] Keyframes { get; init; } = Array.Empty<CameraKeyframe>();
}
