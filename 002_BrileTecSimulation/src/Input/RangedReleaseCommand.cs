/*
 * Carries a player's ranged release at a given tick as an ordered command, with a horizontal aim
 * direction on X and Z.
 */
namespace BrileTec.Simulation.Input;

public sealed class RangedReleaseCommand : IOrderedCommand
{
    public int Tick { get; }
    public int PlayerId { get; }
    /// <summary>
    /// The player is its own source entity.
    /// </summary>
    public int SourceEntityId => PlayerId;
    public float DirectionX { get; }
    public float DirectionZ { get; }
    public int CommandId { get; }

    public RangedReleaseCommand(int tick, int playerId, float directionX, float directionZ, int commandId = 0)
    {
        Tick = tick;
        PlayerId = playerId;
        DirectionX = directionX;
        DirectionZ = directionZ;
        CommandId = commandId;
    }
}
