/*
 * Byte-backed anchor kinds for a storm link; None is the default.
 */
using System.Numerics;
using BrileTec.Simulation.Combat;

namespace BrileTec.Simulation.Skills;

internal enum StormLinkAnchorKind : byte
{
    None,
    Entity,
    Point
}
