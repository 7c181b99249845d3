/*
 * Internal immutable stop request: mode, starting age and fade length in seconds.
 */
namespace StrideVfxForge.Core;

internal sealed record VfxStopState(
    VfxStopMode Mode,
    float StartAge,
    float FadeSeconds);
