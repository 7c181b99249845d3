/*
 * Computes where a shot's virtual camera is at a given time. The shot time is offset by the handle
 * and clamped to the shot duration. Unless the move is Fixed, the pose is interpolated between the
 * keyframes that bracket that time, with easing applied. For Follow and Orbit moves, the result is
 * then placed at the subject plus an offset, and for Orbit that offset is swung around the
 * subject.
 */
namespace CaptureDirector.Core;

using System.Numerics;

/// <summary>Complete virtual-camera track sampled in scene world space.</summary>
public static class CameraTimeline
{
    public static CameraPose Evaluate(ShotDefinition shot, double elapsedSeconds, Vector3? subject = null)
    {
        if (!double.IsFinite(elapsedSeconds)) throw new ArgumentException("Invalid timeline time.");
        // Example: with a 1 s handle and a 5 s duration, an elapsed time of 0.5 gives 0 and 7
        // gives 5.
        double time = Math.Clamp(elapsedSeconds - shot.HandleSeconds, 0d, shot.DurationSeconds);
        CameraTrack track = shot.Camera;
        CameraKeyframe[] keyframes = track.Keyframes;
        if (keyframes.Length == 0) throw new ArgumentException("No camera keyframes.");
        CameraPose pose = keyframes[0].Pose;
        if (track.Move != CameraMove.Fixed)
        {
            // This is the fallback when the time lies past every keyframe; the loop overwrites it
            // only when it finds a bracketing pair.
            pose = keyframes[^1].Pose;
            for (int index = 1; index < keyframes.Length; index++)
            {
                if (time <= keyframes[index].Seconds)
                {
                    // Example: with keyframes at 2 s and 4 s and a time of 3, progress is 0.5. A
                    // time before the first keyframe clamps to 0.
                    float progress = (float)Math.Clamp((time - keyframes[index - 1].Seconds) / (keyframes[index].Seconds - keyframes[index - 1].Seconds), 0d, 1d);
                    progress = Ease(progress, track.Interpolation);
                    CameraPose a = keyframes[index - 1].Pose;
                    CameraPose b = keyframes[index].Pose;
                    pose = a with
                    {
                        Position = Vector3.Lerp(a.Position, b.Position, progress),
                        Rotation = Quaternion.Slerp(a.Rotation, b.Rotation, progress),
                        FieldOfView = a.FieldOfView + (b.FieldOfView - a.FieldOfView) * progress,
                        OrthographicHeight = a.OrthographicHeight + (b.OrthographicHeight - a.OrthographicHeight) * progress
                    };
                    break;
                }
            }
        }
        if (track.Move is CameraMove.Follow or CameraMove.Orbit)
        {
            if (subject is not { } subjectPosition || !ShotDefinition.Finite(subjectPosition)) throw new InvalidOperationException("Camera subject is unavailable.");
            Vector3 offset = track.Offset;
            if (track.Move == CameraMove.Orbit)
            {
                // Yaw grows with the eased fraction of the shot. With 90 orbit degrees at half the
                // duration and linear easing, it is 45°. It turns about Z for orthographic poses
                // and about Y otherwise.
                Quaternion yaw = Quaternion.CreateFromAxisAngle(pose.Projection == Projection.Orthographic ? Vector3.UnitZ : Vector3.UnitY, track.OrbitDegrees * MathF.PI / 180f * Ease((float)(time / shot.DurationSeconds), track.Interpolation));
                offset = Vector3.Transform(offset, yaw);
                // Yaw is premultiplied, so the interpolated orientation turns together with the
                // offset.
                pose = pose with { Rotation = Quaternion.Normalize(yaw * pose.Rotation) };
            }
            // Only the position is replaced; rotation, field of view and height keep their
            // evaluated values.
            pose = pose with { Position = subjectPosition + offset };
        }
        return pose;
    }

    public static float Ease(float progress, Interpolation interpolation)
    {
        float p = Math.Clamp(progress, 0f, 1f);
        // Smooth is 3p²−2p³ and Cinematic is 6p⁵−15p⁴+10p³, and both map 0→0 and 1→1. At p = 0.25,
        // Smooth gives 0.15625 and Cinematic gives about 0.1035.
        return interpolation switch
        {
            Interpolation.Smooth => p * p * (3f - 2f * p),
            Interpolation.Cinematic => p * p * p * (p * (p * 6f - 15f) + 10f),
            _ => p
        };
    }
}
