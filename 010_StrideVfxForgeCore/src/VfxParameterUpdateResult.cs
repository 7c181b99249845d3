namespace StrideVfxForge.Core;

/// <summary>Outcome of a live parameter update: how many instances took it, or why none did.</summary>
public sealed record VfxParameterUpdateResult(bool Success, int Count, string? Error = null)
{
    public static VfxParameterUpdateResult Failed(string error) => new(false, 0, error);
}
