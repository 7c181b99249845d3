/*
 * Bundles an effect's overall score and grade with category scores, sub-metrics and
 * recommendations.
 */
namespace StrideVfxForge.Core;

public sealed record VfxScorecard(
    string EffectId,
    double Overall,
    string Grade,
    IReadOnlyList<VfxCategoryScore> Categories,
    IReadOnlyList<VfxSubMetric> SubMetrics,
    IReadOnlyList<string> Recommendations);
