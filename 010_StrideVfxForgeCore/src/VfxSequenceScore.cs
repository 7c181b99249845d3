/*
 * Summarizes a frame sequence: frame count, peak energy and its normalized position, flicker with
 * a strobe flag, and motion coherence.
 */
namespace StrideVfxForge.Core;

public sealed record VfxSequenceScore(
    int FrameCount,
    double PeakEnergy,
    double PeakAtNormalized,
    double BuildSlope,
    double DecayMonotonicity,
    double FlickerIndex,
    bool StrobeSuspected,
    double SettleRatio,
    double MotionCoherence);
