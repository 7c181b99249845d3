/*
 * Spawn outcome: the factories pair Success true with a handle, or false with an error.
 */
namespace StrideVfxForge.Core;

public sealed record VfxRuntimeSpawnResult(
    bool Success,
    string? Handle,
    string? Error)
{
    public static VfxRuntimeSpawnResult Failed(string error) => new(false, null, error);

    public static VfxRuntimeSpawnResult Spawned(string handle) => new(true, handle, null);
}
