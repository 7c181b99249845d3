using BrileTec.Simulation.AI;

namespace BrileTec.Simulation.Input;

/// <summary>
/// Sets an arena's squad doctrine. This is a system command: its source is a fixed system id and its
/// command id is derived from the arena index.
/// </summary>
public sealed class SetSquadDoctrineCommand : IOrderedCommand
{
    /// <summary>Source id used for system commands that have no player source.</summary>
    public const int SystemSourceId = -1000;

    /// <inheritdoc />
    public int Tick { get; }
    public int ArenaIndex { get; }
    public SquadDoctrine Doctrine { get; }
    /// <inheritdoc />
    public int CommandId { get; }
    /// <summary>
    /// Every doctrine command reports the same system source, whatever the arena.
    /// </summary>
    public int SourceEntityId => SystemSourceId;

    /// <param name="tick">The tick the doctrine becomes active.</param>
    /// <param name="arenaIndex">The arena receiving the doctrine.</param>
    /// <param name="doctrine">The doctrine to apply.</param>
    public SetSquadDoctrineCommand(int tick, int arenaIndex, SquadDoctrine doctrine)
    {
        Tick = tick;
        ArenaIndex = arenaIndex;
        Doctrine = doctrine;
        // Adding 1 keeps the id nonzero: arena 0 gets id 1, not the 0 that other commands default
        // to. Each arena therefore gets its own fixed id.
        CommandId = arenaIndex + 1;
    }
}
