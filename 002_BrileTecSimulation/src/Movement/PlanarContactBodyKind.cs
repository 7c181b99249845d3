/*
 * Internal byte-backed kinds of body used in planar contact checks, starting at 1 so zero is not a
 * named value.
 */
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Scenario;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Movement;

internal enum PlanarContactBodyKind : byte
{
    Player = 1,
    Agent = 2,
    Tower = 3
}
