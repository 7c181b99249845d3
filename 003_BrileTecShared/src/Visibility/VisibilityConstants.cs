/*
 * Holds distance and size constants for visibility, with squared forms so distance checks can
 * compare squared lengths; 116 squared is 13456.
 */
namespace BrileTec.Shared.Visibility;

public static class VisibilityConstants
{
    public const float OccluderInwardTolerance = 0.06f;
    public const float ActorFootprintSampleRadius = 0.55f;
    public const float ShortOccluderMinHeight = 1.2f;
    public const float MaxVisibilityRadius = 116f;
    public const float MaxVisibilityRadiusSq = MaxVisibilityRadius * MaxVisibilityRadius;
    public const float VisibilityBuffer = 2f;
    /// <summary>
    /// 116 plus the buffer of 2 gives 118, squared 13924.
    /// </summary>
    public const float ServerFilterRadius = MaxVisibilityRadius + VisibilityBuffer;
    public const float ServerFilterRadiusSq = ServerFilterRadius * ServerFilterRadius;
    public const float CloseFollowVisibilityRadiusScale = 1.5f;
    public const float ExtendedFilterRadius = 176f;
    /// <summary>
    /// 176 squared is 30976.
    /// </summary>
    public const float ExtendedFilterRadiusSq = ExtendedFilterRadius * ExtendedFilterRadius;
    public const float ClientRemovalRadiusMultiplier = 2.5f;
    /// <summary>
    /// 118 times 2.5 gives 295, squared 87025, well beyond the server filter radius.
    /// </summary>
    public const float ClientRemovalRadius = ServerFilterRadius * ClientRemovalRadiusMultiplier;
    public const float ClientRemovalRadiusSq = ClientRemovalRadius * ClientRemovalRadius;
}
