/*
 * Shared vocabulary for guided motion: enums for mode, progression, path kind, guide policy, stage
 * and event kind, and immutable record structs that carry path samples, path evaluation context,
 * drive output, contacts and events between the other motion types.
 */
using System.Numerics;

namespace StrideVfxForge.Core.Motion;

public enum MotionMode { Timed, Physical }
public enum MotionProgression { Duration, DistanceSpeed }
public enum MotionPathKind { Collection, Parametric, Waypoints, Ballistic }
public enum MotionGuidePolicy { NeverWait, WaitForFollower }
public enum MotionStage { Guided, FreeFlight, ContactRecovery, Completed }
public enum MotionEventKind { Contact, Arrived, Signal, Cancelled, Expired, AnchorLost, Fallback }

/// <summary>
/// A record struct compares by value, so two samples with the same pose and velocities are equal.
/// </summary>
public readonly record struct MotionPathSample(
    Vector3 Position,
    Vector3 Velocity,
    Quaternion Rotation,
    Vector3 AngularVelocity);

public readonly record struct MotionPathContext(
    float GuideTime,
    float Duration,
    MotionAnchorPose Anchor,
    int Seed,
    IReadOnlyDictionary<string, float> Scalars,
    IReadOnlyDictionary<string, Vector3> Vectors);

public readonly record struct MotionDriveOutput(
    Vector3 Acceleration,
    Vector3 Torque);

public readonly record struct MotionContact(
    long OtherBodyId,
    Vector3 Position,
    Vector3 Normal);

/// <summary>
/// Signal and OtherBodyId default to null and 0 when a caller omits them.
/// </summary>
public readonly record struct MotionEvent(
    long Sequence,
    MotionEventKind Kind,
    MotionBodyState State,
    string? Signal = null,
    long OtherBodyId = 0);
