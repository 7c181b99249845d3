namespace StrideVfxForge.Core;

/// <summary>
/// A custom shader a layer draws with. VariantKeys select compile-time permutations,
/// ShaderParams are authored constants, and ParameterSchema lists the effect parameters the host
/// forwards to the shader each update.
/// </summary>
public sealed record ShaderEffectSpec
{
    public string EffectName { get; init; } = string.Empty;
    public string ShaderFamily { get; init; } = string.Empty;
    public string? SdslPath { get; init; }
    public Dictionary<string, string> VariantKeys { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, float> ShaderParams { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public List<VfxParameterDefinition> ParameterSchema { get; init; } = new();
}
