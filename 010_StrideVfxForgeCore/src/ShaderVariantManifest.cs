/*
 * Immutable records listing shader variants, each tying an effect and layer to an SDSL path, key
 * and values.
 */
namespace StrideVfxForge.Core;

public sealed record ShaderVariantManifest(IReadOnlyList<ShaderVariantRecord> Variants)
{
    /// <summary>
    /// Read from Variants on each access; nothing is cached.
    /// </summary>
    public int Count => Variants.Count;
}

public sealed record ShaderVariantRecord(
    string EffectId,
    string LayerId,
    string ShaderFamily,
    string EffectName,
    string SdslPath,
    string VariantKey,
    IReadOnlyDictionary<string, string> VariantValues);
