/*
 * Declares the contract through which a binder hands out disposable surface leases that take
 * parameters, normalized age and opacity, plus the four position-initializer kinds.
 */
using System.Text.Json.Serialization;
using StrideVfxForge.Core;

namespace StrideVfxForge.Stride;

public interface IStrideVfxSurfaceLease : System.IDisposable
{
    void Update(
        StrideVfxForge.Core.VfxParameterBinding parameters,
        float normalizedAge,
        float opacity);
}

public interface IStrideVfxSurfaceBinder
{
    IStrideVfxSurfaceLease Bind(StrideVfxSurfaceBindingRequest request);
}

public enum ForgePositionInitializerKind
{
    Shape,
    Ring,
    Distributed,
    Box,
}
