/*
 * Internal byte-backed nested publish mode with a single member, SameTick.
 */
namespace BrileTec.Simulation.Core;

internal enum NestedPublishMode : byte
{
    SameTick
}
