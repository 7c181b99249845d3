namespace StrideVfxForge.Core;

/// <summary>Camera distance thresholds and hysteresis used by distance-driven LOD.</summary>
public sealed record VfxDistanceLodSettings(float NearDistance = 18f, float FarDistance = 38f, float MinimumScale = .3f, float Hysteresis = 3f)
{
    /// <summary>Returns the next effect scale for a distance measured from the active presentation origin.</summary>
    public float Resolve(float distance, float previous)
    {
        // Unusable distances keep the current scale instead of throwing.
        if (!float.IsFinite(distance) || distance < 0)
        {
            return previous;
        }
        if (!float.IsFinite(FarDistance) || !float.IsFinite(NearDistance) || !float.IsFinite(MinimumScale) || !float.IsFinite(Hysteresis) || NearDistance < 0 || FarDistance <= NearDistance || MinimumScale is < 0 or > 1 || Hysteresis < 0)
        {
            throw new InvalidOperationException("Distance LOD configuration is invalid.");
        }
        // Hysteresis widens both thresholds. With the defaults, a reduced effect returns to full
        // only below 15, and a full effect drops to .3 only beyond 41.
        if (previous < 1) { return distance < NearDistance - Hysteresis ? 1 : previous; }
        return distance > FarDistance + Hysteresis ? MinimumScale : 1;
    }
}
