/*
 * Holds one immutable set of motion settings: path spec, mode and policies, timing, forces,
 * contact response, rotation and signal names, each with a default. Validate checks the recipe's
 * own values first and then passes the path spec to MotionPaths.Validate.
 */
using System.Numerics;

namespace StrideVfxForge.Core.Motion;

public sealed record MotionRecipe
{
    public MotionPathSpec Path { get; init; } = new();
    public MotionMode Mode { get; init; } = MotionMode.Physical;
    public MotionGuidePolicy GuidePolicy { get; init; }
    public MotionProgression Progression { get; init; }

    public float PathSpeed { get; init; } = 2f;
    public int Seed { get; init; }
    public float Duration { get; init; } = 1f;
    public float StartDelay { get; init; }
    public float MinimumVisibleTime { get; init; }
    public float MaxLifetime { get; init; } = 8f;
    public float MissingAnchorTimeout { get; init; } = 3f;
    public bool Loop { get; init; }
    public float Spring { get; init; } = 180f;
    public float Damping { get; init; } = 26f;
    public float MaxAcceleration { get; init; } = 160f;
    public float MaxSpeed { get; init; } = 18f;
    public Vector3 Gravity { get; init; } = new(0, -9.81f, 0);
    /// <summary>
    /// Validate accepts only values from 0 to 1 inclusive.
    /// </summary>
    public float GravityCompensation { get; init; } = 1f;
    public float Drag { get; init; } = 0.08f;
    public float Restitution { get; init; } = 0.45f;
    public float Friction { get; init; } = 0.6f;
    public float WaitDistance { get; init; } = 0.35f;
    /// <summary>
    /// Must not exceed WaitDistance: the defaults, 0.18 against 0.35, pass, while 0.4 against 0.35
    /// makes Validate throw.
    /// </summary>
    public float ResumeDistance { get; init; } = 0.18f;
    public float MaxGuideWait { get; init; } = 0.4f;
    public float ArrivalDistance { get; init; } = 0.055f;
    public float ArrivalSpeed { get; init; } = 0.65f;
    public float ModeBlendSeconds { get; init; } = 0.12f;
    /// <summary>
    /// Validate only requires this to be finite, so this negative default passes even though the
    /// timings above must be zero or more.
    /// </summary>
    public float FreeFlightAtSeconds { get; init; } = -1f;
    public float ContactRecoverySeconds { get; init; } = 0.14f;
    public int EndAfterContacts { get; init; }
    public bool ResumeGuidanceAfterContact { get; init; } = true;
    public Quaternion LocalRotation { get; init; } = Quaternion.Identity;
    public Vector3 SpinRadiansPerSecond { get; init; }
    public float RotationSpring { get; init; } = 0.06f;
    public float RotationDamping { get; init; } = 0.015f;
    public float MaxTorque { get; init; } = 0.2f;
    public string CompleteSignal { get; init; } = "complete";
    public string ReleaseSignal { get; init; } = "release";

    public void Validate()
    {
        ArgumentNullException.ThrowIfNull(Path);
        // Each float in the array must be finite and at least zero, so zero is accepted there,
        // while Duration and MaxLifetime must be strictly positive. Any single failure throws the
        // same general exception, which doesn't name the field.
        if (!Enum.IsDefined(Mode) || !Enum.IsDefined(GuidePolicy) || !Enum.IsDefined(Progression) ||
            !float.IsFinite(Duration) || Duration <= 0 || !float.IsFinite(MaxLifetime) || MaxLifetime <= 0 ||
            (new[] { PathSpeed, StartDelay, MinimumVisibleTime, MissingAnchorTimeout, Spring, Damping, MaxAcceleration, MaxSpeed,
        Drag, Restitution, Friction, WaitDistance, ResumeDistance, MaxGuideWait, ArrivalDistance, ArrivalSpeed,
        ModeBlendSeconds, ContactRecoverySeconds, RotationSpring, RotationDamping, MaxTorque }.Any(v => !float.IsFinite(v) || v < 0)) ||
            ResumeDistance > WaitDistance || !float.IsFinite(GravityCompensation) || GravityCompensation < 0 ||
            GravityCompensation > 1 || !float.IsFinite(FreeFlightAtSeconds) || EndAfterContacts < 0 ||
            !MotionMath.IsFinite(Gravity) || !MotionMath.IsFinite(SpinRadiansPerSecond) || !MotionMath.IsFinite(LocalRotation))
            throw new ArgumentException("Invalid motion timing, force, rotation or lifecycle settings.");
        // Runs only after every check above passes, and the earlier null check keeps null from
        // reaching it.
        MotionPaths.Validate(Path);
    }
}
