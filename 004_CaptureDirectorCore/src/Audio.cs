/*
 * Value records for captured PCM16 audio blocks and for capture progress, discontinuity and
 * failure status.
 */
namespace CaptureDirector.Core;

/// <summary>One block of captured PCM16 audio.</summary>
public readonly record struct AudioBlock(
    ReadOnlyMemory<byte> Pcm16,
    long SampleFrame,
    double Seconds
);

public sealed record AudioCaptureStatus(
    long SampleFrames,
    double? FirstPacketSeconds,
    int Discontinuities,
    string? Failure
);
