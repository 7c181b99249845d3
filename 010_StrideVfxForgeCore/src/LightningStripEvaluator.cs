/*
 * Turns a LightningStripSpec into node positions. Counts are limited by quality and level, and
 * Sample places each node from hash noise keyed to a frame index, so the bolt holds its shape
 * within a frame and jumps at each refresh.
 */
namespace StrideVfxForge.Core;

public static class LightningStripEvaluator
{
    public const int MaximumNodes = 48, MaximumBranches = 3, BranchNodes = 6;
    /// <summary>
    /// With the default 40 nodes this gives 16 on Performance, 32 on Balanced and 40 otherwise,
    /// never fewer than 8.
    /// </summary>
    public static int NodeCount(LightningStripSpec spec, VfxQualityTier quality) =>
        Math.Clamp(spec.Nodes, 8, quality == VfxQualityTier.Performance ? 16 : quality == VfxQualityTier.Balanced ? 32 : MaximumNodes);
    /// <summary>
    /// Branches 3 at level 4 gives 3, or 1 on Performance; level 1 gives 0.
    /// </summary>
    public static int BranchCount(LightningStripSpec spec, VfxQualityTier quality, int level = 4) =>
        Math.Clamp(spec.Branches, 0, Math.Min(Math.Clamp(level - 1, 0, MaximumBranches), quality == VfxQualityTier.Performance ? 1 : MaximumBranches));
    public static VfxVec3 Sample(LightningStripSpec spec, int node, int count, int seed, float seconds, int branch = -1)
    {
        float n = Math.Clamp((float)node / Math.Max(1, count - 1), 0, 1);
        // At 24 Hz, 0.1 seconds is frame 2; non-finite or negative time counts as 0.
        int frame = (int)MathF.Floor(Math.Max(0, float.IsFinite(seconds) ? seconds : 0) * Math.Clamp(spec.RefreshHz, 1, 60));
        float amp = Math.Clamp(float.IsFinite(spec.Displacement) ? spec.Displacement : 0, 0, .4f);
        if (branch < 0)
        {
            float taper = MathF.Sin(MathF.PI * n);
            // Pins both ends to the axis, while Y runs from -.5 to .5.
            if (node == 0 || node == count - 1) taper = 0;
            return new VfxVec3(Noise(seed, frame, node, 0) * amp * taper, n - .5f, Noise(seed, frame, node, 1) * amp * taper);
        }
        // With count 16, branch 1 starts at node (int)(.41*15) = 6. NodeCount's minimum of 8 keeps
        // the 1 to count-2 range valid.
        int source = Math.Clamp((int)((.22f + branch * .19f) * (count - 1)), 1, count - 2);
        var origin = Sample(spec, source, count, seed, seconds);
        // outward reaches 1 at node 5, blending from the trunk toward a per-branch noise target.
        float outward = Math.Clamp(node / 5f, 0, 1);
        float startX = origin.X * (1 - outward) + Noise(seed, frame, branch + 71, 2) * amp * outward;
        float startZ = origin.Z * (1 - outward) + Noise(seed, frame, branch + 71, 3) * amp * outward;
        float taperB = MathF.Sin(MathF.PI * outward) * amp * .22f;
        return new VfxVec3(Math.Clamp(startX + Noise(seed, frame, node + branch * 17, 4) * taperB, -amp, amp), origin.Y + outward * .11f,
            Math.Clamp(startZ + Noise(seed, frame, node + branch * 17, 5) * taperB, -amp, amp));
    }
    static float Noise(int seed, int frame, int node, int lane)
    {
        unchecked
        {
            uint v = (uint)(seed ^ frame * (int)0x9E37_79B9 ^ node * unchecked((int)0x85EB_CA6B) ^ lane * unchecked((int)0xC2B2_AE35));
            v = (v ^ (v >> 16)) * 0x7FEB_352D; v = (v ^ (v >> 15)) * 0x846C_A68B; v ^= v >> 16;
            // Maps the low 24 bits onto -1 through 1.
            return (v & 0xFFFFFF) / 8_388_607.5f - 1;
        }
    }
}
