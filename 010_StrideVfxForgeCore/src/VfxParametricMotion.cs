using System.Collections.Generic;

namespace StrideVfxForge.Core;

/// <summary>
/// A closed-form motion law. A particle does not <i>walk</i> to a colour or a position the
/// way drag does. It reaches it by heaving an oscillation: velocity overshoots, settles,
/// overshoots the other way, settles.
///
/// <para>
/// A closed-form law is the only kind that can drive a particle's <i>velocity</i> directly. A
/// stochastic curve can supply a position, but there is nothing to differentiate to get a
/// velocity from it. A per-frame evaluation of a keyframed curve reads as a series of
/// teleports.
/// </para>
/// </summary>
public sealed record ParametricMotionSpec
{
    /// <summary>Which law.</summary>
    public VfxParametricKind Kind { get; init; }

    /// <summary>Generic amplitude — the heave of a liquid surface, the radius of an orbit.</summary>
    public float Amplitude { get; init; } = 0.5f;

    /// <summary>An amplitude that takes a direction. Default zero, which means "derive it
    /// from <see cref="Amplitude"/> and <see cref="Axis"/>" — so an item that sets only the
    /// scalar still heaves.</summary>
    public VfxVec3 AmplitudeVector { get; init; } = VfxVec3.Zero;

    /// <summary>The heave rate, in cycles per second, in phase units.</summary>
    public float FrequencyHz { get; init; } = 1.0f;

    /// <summary>A second frequency, as a ratio over <see cref="FrequencyHz"/>.</summary>
    public float FrequencyRatio { get; init; } = 2.0f;

    /// <summary>Static phase offset, in phase units.</summary>
    public float Phase { get; init; }

    /// <summary>Per-particle random offset, so a splash does not heave as one body.</summary>
    public float PhaseJitter { get; init; } = 1.0f;

    /// <summary>The axis the amplitude runs along when <see cref="AmplitudeVector"/> is
    /// zero.</summary>
    public VfxVec3 Axis { get; init; } = VfxVec3.Up;

    /// <summary>A radius that grows along the heave, as a fraction of amplitude per unit.</summary>
    public float RadialGrowth { get; init; }

    /// <summary>A rate added along the heave <i>axis</i>.</summary>
    public float AxialRise { get; init; }
}

/// <summary>
/// A motion <i>curve</i>: velocity waypoints or a closed-form law, with the parameters that
/// shape it.
/// </summary>
public sealed record VfxMotionCurveSpec
{
    /// <summary>The velocity waypoints — phase in [0,1], value in world units <i>per phase
    /// unit</i>. Empty for a non-stochastic curve.</summary>
    public List<VfxVectorKey> Waypoints { get; init; } = new();

    /// <summary>Interpolation between adjacent waypoints.</summary>
    public VfxCurveEase Ease { get; init; }

    /// <summary>Which closed-form law, or <c>null</c> for the stochastic curve.</summary>
    public VfxParametricKind? Parametric { get; init; }

    /// <summary>Generic amplitude, in world units per phase unit.</summary>
    public float Amplitude { get; init; } = 1.0f;

    /// <summary>Heave rate, cycles per phase unit.</summary>
    public float FrequencyHz { get; init; } = 1.0f;

    /// <summary>Static phase offset, in phase units.</summary>
    public float Phase { get; init; }

    /// <summary>Direction.</summary>
    public VfxVec3 Axis { get; init; } = VfxVec3.Up;

    /// <summary>Grows the radius along the heave, as a fraction of amplitude per unit.</summary>
    public float RadialGrowth { get; init; }

    /// <summary>A rate along <see cref="Axis"/>.</summary>
    public float AxialRise { get; init; }
}
