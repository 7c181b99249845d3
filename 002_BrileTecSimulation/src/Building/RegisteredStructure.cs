/*
 * Declares byte-backed roof support kinds and the reasons a structure's recovery can be blocked.
 * None is the zero default for blocks.
 */
using System.Numerics;
using BrileTec.Shared.Chain;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Diagnostics;
using BrileTec.Simulation.Faction;

namespace BrileTec.Simulation.Building;

public enum RoofSupportKind : byte
{
    BuiltWall,
    StaticWall,
    DoorFrame
}

internal enum StructureRecoveryBlock
{
    None,
    Destroyed,
    Incomplete,
    Suspended,
    NoPassiveRate,
    CaptureRunning,
    CombatLocked,
    AtMaximum
}
