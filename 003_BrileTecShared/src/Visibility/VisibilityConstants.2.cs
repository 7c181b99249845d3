/*
 * Distance and size constants for visibility, with derived radii and their squares computed at
 * compile time from the base values.
 */
namespace BrileTec.Shared.Visibility
{
    public static class VisibilityConstants
    {
        public const float OccluderInwardTolerance = 0.06f;
        public const float ActorFootprintSampleRadius = 0.55f;
        public const float ShortOccluderMinHeight = 1.2f;
        public const float MaxVisibilityRadius = 116f;
        public const float MaxVisibilityRadiusSq =
            MaxVisibilityRadius * MaxVisibilityRadius;
        public const float VisibilityBuffer = 2f;
        /// <summary>
        /// The server filter radius is 116 + 2 = 118, and its square is 13924. The client removal
        /// radius is 118 × 2.5 = 295, and its square is 87025. Changing MaxVisibilityRadius or
        /// VisibilityBuffer therefore moves all of these values.
        /// </summary>
        public const float ServerFilterRadius =
            MaxVisibilityRadius + VisibilityBuffer;
        public const float ServerFilterRadiusSq =
            ServerFilterRadius * ServerFilterRadius;
        public const float CloseFollowVisibilityRadiusScale = 1.5f;
        public const float ExtendedFilterRadius = 176f;
        public const float ExtendedFilterRadiusSq =
            ExtendedFilterRadius * ExtendedFilterRadius;
        public const float ClientRemovalRadiusMultiplier = 2.5f;
        public const float ClientRemovalRadius =
            ServerFilterRadius * ClientRemovalRadiusMultiplier;
        public const float ClientRemovalRadiusSq =
            ClientRemovalRadius * ClientRemovalRadius;
    }
}
