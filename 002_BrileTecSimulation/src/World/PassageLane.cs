using System.Numerics;
using BrileTec.Shared.Debug;
using BrileTec.Simulation.Geography;
using BrileTec.Simulation.Identity;
using ProceduralGridOptions = BrileTec.Simulation.Exploration.ProceduralGridOptions;

namespace BrileTec.Simulation.World;

/// <summary>
/// Main is the default value, 0.
/// </summary>
public enum PassageLane : byte
{
    Main,
    Trail
}
