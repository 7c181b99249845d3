using System.Collections.Concurrent;
using System.Text.Json;
using Stride.Core.Serialization;
using Stride.Core.Serialization.Serializers;

namespace Stride.Core.DataSerializers;

/// <summary>
/// Serializer factory entry point for this assembly.
/// </summary>
public static class BrileTec_SimulationSerializerFactory
{
    /// <summary>
    /// This flag is a plain static with no locking, so concurrent first calls can both pass the
    /// check.
    /// </summary>
    private static bool _initialized;

    /// <summary>
    /// Initializes the factory. Repeated calls have no effect.
    /// </summary>
    public static void Initialize()
    {
        if (_initialized)
        {
            return;
        }

        _initialized = true;
    }
}
