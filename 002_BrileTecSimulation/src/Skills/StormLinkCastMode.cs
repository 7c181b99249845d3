/*
 * Internal byte-backed cast modes for a storm link skill.
 */
namespace BrileTec.Simulation.Skills;

internal enum StormLinkCastMode : byte
{
    FirstArrow,
    Recast,
    Blocked
}
