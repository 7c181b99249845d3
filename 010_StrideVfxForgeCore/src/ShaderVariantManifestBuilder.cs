/*
 * Flattens a set of effect specs into a shader variant manifest. It builds one record per shader
 * found on each layer of each effect, in input order. EnumerateShaders supplies each layer's
 * shaders, and Build turns each one into a record with a canonical variant key string and a
 * case-insensitive copy of its variant keys.
 */
namespace StrideVfxForge.Core;

public static class ShaderVariantManifestBuilder
{
    public static ShaderVariantManifest Build(IEnumerable<VfxEffectSpec> effects)
    {
        ArgumentNullException.ThrowIfNull(effects);
        List<ShaderVariantRecord> records = [];
        foreach (VfxEffectSpec effect in effects)
        {
            foreach (VfxLayerSpec layer in effect.Layers)
            {
                foreach (ShaderEffectSpec? shader in EnumerateShaders(layer))
                {
                    if (shader.VariantKeys.Count == 0)
                    {
                        records.Add(new(
                            effect.Id, layer.Id, shader.ShaderFamily,
                            shader.EffectName, shader.SdslPath, "default",
                            new Dictionary<string, string>()
                        ));
                    }
                    else
                    {
                        // Sorting keys case-insensitively makes the key string independent of
                        // dictionary order, so {b=2, A=1} becomes "A=1;b=2"; shaders with no
                        // variant keys get "default" instead.
                        var key = string.Join(";", shader.VariantKeys
                            .OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                            .Select(kv => kv.Key + "=" + kv.Value));
                        records.Add(new(
                            effect.Id, layer.Id, shader.ShaderFamily,
                            shader.EffectName, shader.SdslPath, key,
                            new Dictionary<string, string>(
                                shader.VariantKeys, StringComparer.OrdinalIgnoreCase
                            )
                        ));
                    }
                }
            }
        }
        return new(records);
    }

    /// <summary>
    /// Yields up to four shaders per layer, in mesh, material, fullscreen, particle order, and
    /// skips null sections, so a layer with none of them adds no records.
    /// </summary>
    private static IEnumerable<ShaderEffectSpec> EnumerateShaders(VfxLayerSpec layer)
    {
        if (layer.Mesh?.Shader is not null)
            yield return layer.Mesh.Shader;
        if (layer.Material?.Shader is not null)
            yield return layer.Material.Shader;
        if (layer.Fullscreen?.Shader is not null)
            yield return layer.Fullscreen.Shader;
        if (layer.Particle?.Shader is not null)
            yield return layer.Particle.Shader;
    }
}
