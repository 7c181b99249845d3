/*
 * Groups a shader variant manifest with lists of effect names and SDSL paths into one record.
 */
using System.Collections.Generic;
using StrideVfxForge.Core;

namespace StrideVfxForge.Stride;

public sealed record StrideShaderPrewarmPlan(
    ShaderVariantManifest Manifest,
    IReadOnlyList<string> EffectNames,
    IReadOnlyList<string> SdslPaths);
