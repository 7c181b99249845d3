/*
 * Names, by id, the world pickup that the issuing player claims at the given tick.
 */
namespace BrileTec.Simulation.Input;

public sealed class WorldPickupClaimInputCommand : PlayerOrderedInputCommand
{
    public int PickupId { get; }

    public WorldPickupClaimInputCommand(int tick, int playerId, int pickupId, int commandId = 0)
        : base(tick, playerId, commandId)
    {
        PickupId = pickupId;
    }
}
