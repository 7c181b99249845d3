/*
 * Internal byte-backed severity levels for a failed simulation tick stage.
 */
namespace BrileTec.Simulation.Core;

internal enum StageFailureSeverity : byte
{
    Recoverable,
    TickInvalidating,
    WorldFatal
}
