/*
 * Records a player's request to interact with the NPC identified by NpcId at the given tick.
 */
namespace BrileTec.Simulation.Input;

public sealed class NpcInteractInputCommand : PlayerOrderedInputCommand
{
    public int NpcId { get; }

    public NpcInteractInputCommand(int tick, int playerId, int npcId, int commandId = 0)
        : base(tick, playerId, commandId)
    {
        NpcId = npcId;
    }
}
