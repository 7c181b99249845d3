/*
 * Lists the modifiers a wave can carry; None is 0, so a default-initialised value means no
 * modifier.
 */
using System.Security.Cryptography;
using BrileTec.Simulation.Core;

namespace BrileTec.Simulation.Spawning;

/// <summary>
/// Server-authoritative wave modifiers.
/// </summary>
public enum WaveModifier
{
    None = 0,
    Swift = 1,
    Tanky = 2,
    EliteHeavy = 3,
    MiniBoss = 4,
    Hazard = 5
}
