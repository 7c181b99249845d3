using System.Text.Json;

namespace BrileTec.Simulation.UI;

/// <summary>
/// Defines the server-side computational fidelity modes.
/// </summary>
public enum ServerOptimizationMode
{
    /// <summary>
    /// Values are implicit, from 0 to 2, so inserting a member renumbers the later ones.
    /// </summary>
    Standard,
    Performance,
    Maximum
}
