/*
 * Reasons a structure's recovery can be held back, with None meaning nothing blocks it. The
 * explicit values keep each number fixed.
 */
namespace BrileTec.Simulation.Building
{
    internal enum StructureRecoveryBlock
    {
        None = 0,
        Destroyed = 1,
        Incomplete = 2,
        Suspended = 3,
        NoPassiveRate = 4,
        CaptureRunning = 5,
        CombatLocked = 6,
        AtMaximum = 7,
    }
}
