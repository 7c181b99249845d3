/*
 * Names, by id, the gold drop that the issuing player claims at the given tick.
 */
namespace BrileTec.Simulation.Input;

public sealed class GoldClaimInputCommand : PlayerOrderedInputCommand
{
    public int GoldDropId { get; }

    public GoldClaimInputCommand(int tick, int playerId, int goldDropId, int commandId = 0)
        : base(tick, playerId, commandId)
    {
        GoldDropId = goldDropId;
    }
}
