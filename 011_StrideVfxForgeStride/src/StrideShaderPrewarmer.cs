/*
 * Builds a shader variant manifest from the given effects, then derives from it the distinct
 * effect names and the distinct non-blank SDSL paths. Both lists ignore case and are sorted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using StrideVfxForge.Core;

namespace StrideVfxForge.Stride;

public static class StrideShaderPrewarmer
{
    public static StrideShaderPrewarmPlan CreatePlan(IEnumerable<VfxEffectSpec> effects)
    {
        var manifest = ShaderVariantManifestBuilder.Build(effects.ToArray());
        var effectNames = manifest.Variants
            .Select(v => v.EffectName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Blank paths are dropped. Names that differ only in case collapse to the first one met.
        var sdslPaths = manifest.Variants
            .Select(v => v.SdslPath)
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return new StrideShaderPrewarmPlan(manifest, effectNames, sdslPaths);
    }
}
