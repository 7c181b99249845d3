/*
 * Asks to accept the quest with the given id as offered by a specific NPC, on behalf of the
 * issuing player.
 */
namespace BrileTec.Simulation.Input;

public sealed class QuestAcceptInputCommand : PlayerOrderedInputCommand
{
    public int NpcId { get; }
    public int QuestId { get; }

    public QuestAcceptInputCommand(int tick, int playerId, int npcId, int questId, int commandId = 0)
        : base(tick, playerId, commandId)
    {
        NpcId = npcId;
        QuestId = questId;
    }
}
