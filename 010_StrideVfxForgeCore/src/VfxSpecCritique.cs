/*
 * Immutable record holding an effect spec's critique: numeric scores, a palette verdict and timing
 * flags.
 */
namespace StrideVfxForge.Core;

public sealed record VfxSpecCritique(
    double PaletteHarmony, string PaletteVerdict,
    double ValueStructure,
    double TimingEnvelope, float ReconstructedPeakAtNormalized, bool TimingUnimodal,
    bool AmbientLoop, double CentricSpawn,
    double Crowding);
