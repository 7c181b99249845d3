/*
 * Immutable record of requested, succeeded and failed counts, elapsed time and error strings.
 */
using System;
using System.Collections.Generic;

namespace StrideVfxForge.Core;

public sealed record VfxPrewarmReport(
    int RequestedEffects,
    int Succeeded,
    int Failed,
    TimeSpan Elapsed,
    IReadOnlyList<string> Errors);
