/*
 * Pairs a frame quality value with its time in seconds.
 */
namespace StrideVfxForge.Core;

public readonly record struct VfxFrameSample(
    float AtSeconds,
    VfxFrameQuality Quality);
