/*
 * Asks to take every item from one loot container, identified by id, for the issuing player.
 */
namespace BrileTec.Simulation.Input;

public sealed class LootTakeAllInputCommand : PlayerOrderedInputCommand
{
    public int ContainerId { get; }

    public LootTakeAllInputCommand(int tick, int playerId, int containerId, int commandId = 0)
        : base(tick, playerId, commandId)
    {
        ContainerId = containerId;
    }
}
