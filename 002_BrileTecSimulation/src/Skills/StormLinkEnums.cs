/*
 * Internal enumerations for what a storm link is anchored to and which cast mode applies.
 */
namespace BrileTec.Simulation.Skills
{
    internal enum StormLinkAnchorKind : byte
    {
        None = 0,
        Entity = 1,
        Point = 2,
    }

    internal enum StormLinkCastMode : byte
    {
        FirstArrow = 0,
        Recast = 1,
        Blocked = 2,
    }
}
