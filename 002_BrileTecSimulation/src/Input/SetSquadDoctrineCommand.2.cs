/*
 * Ordered command that sets the squad doctrine for one arena, issued under a fixed system source
 * id rather than a player or entity.
 */
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Numerics;
using System.Runtime.CompilerServices;
using BrileTec.Shared.Events;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Logging;

namespace BrileTec.Simulation.Input;

public sealed class SetSquadDoctrineCommand : IOrderedCommand
{
    public const int SystemSourceId = -1000;

    public int Tick { get; }
    public int SourceEntityId => SystemSourceId;
    public int ArenaIndex { get; }
    public SquadDoctrine Doctrine { get; }
    public int CommandId { get; }

    public SetSquadDoctrineCommand(int tick, int arenaIndex, SquadDoctrine doctrine)
    {
        Tick = tick;
        ArenaIndex = arenaIndex;
        Doctrine = doctrine;
        // The id is derived from the arena, so arena 0 gets 1 and arena 3 gets 4.
        CommandId = arenaIndex + 1;
    }
}
