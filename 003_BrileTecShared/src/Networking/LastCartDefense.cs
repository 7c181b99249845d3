namespace BrileTec.Shared.Networking;

/// <summary>
/// Canonical Last Cart defensive station responsibilities, endpoint identities,
/// and ritual timings. Endpoints are fixed control authorities bound to the two
/// ordered channelling anchors; they are distinct from the wedge, Look, and
/// journal gates. Avatar movement is deliberately outside this constant to
/// preserve the independently-authored visual placement.
/// </summary>
public static class LastCartDefense
{
    public const int EndpointAId = 990008;
    public const int EndpointBId = 990009;

    /// <summary>Loaded pulses are separated by basis-relative defenders.</summary>
    public const float PulseSeconds = 1.5f;

    /// <summary>One advance may arrest one defender for this duration.</summary>
    public const float StunSeconds = 0.25f;

    /// <summary>The compact common enabled-idle-or-defending radius.</summary>
    public const float EndpointReach = 2.0f;
    /// <summary>
    /// Three targets per 1.5-second pulse works out to two per second.
    /// </summary>
    public const int TargetsPerPulse = 3;

    /// <summary>
    /// Basis-relative suggested horizontal offsets around the wedge, measured
    /// in grid units. The fixed eight-unit planet-ID ordering independently
    /// applies on every client and the authority.
    /// </summary>
    public const float EndpointSeparation = 6.0f;
    /// <summary>
    /// Stepping from 8 by 2 up to the maximum of 12 yields the distances 8, 10 and 12.
    /// </summary>
    public const int SuggestedDistance = 8;
    public const int MaxSuggestedDistance = 12;
    public const int SuggestedDistanceStep = 2;
    /// <summary>
    /// Eight orientations spread over a full turn are 45 degrees apart.
    /// </summary>
    public const int OrientationCandidates = 8;
}
