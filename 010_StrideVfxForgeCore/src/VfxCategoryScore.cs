/*
 * Holds one category's score together with the weight attached to it.
 */
namespace StrideVfxForge.Core;

public sealed record VfxCategoryScore(
    VfxScoreCategory Category,
    double Score,
    double Weight);
