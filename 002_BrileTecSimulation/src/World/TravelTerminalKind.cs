/*
 * Byte-backed travel terminal kinds; Waystone is the zero default.
 */
using System.Numerics;

namespace BrileTec.Simulation.World;

public enum TravelTerminalKind : byte
{
    Waystone,
    RegionEntrance,
    RegionReturn
}
