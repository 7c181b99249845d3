/*
 * Applies a replicated commander decision to its owner's squads and, when it is accepted, posts
 * one system chat response. With QueueOnly set, the decision is only queued on the squads.
 * Otherwise the squads apply it, and only a true result goes on to the commander. A chat payload
 * is emitted when MessageId is non-empty and differs from the commander's last receipt.
 */
using BrileTec.Shared.AI;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Systems;

namespace BrileTec.Simulation.Input;

/// <summary>
/// Replicated commander decision. SourceTick doubles as the command id.
/// </summary>
public sealed record CommanderDecisionInputCommand(
    int Tick,
    int OwnerId,
    int GroupId,
    int CommanderId,
    int Epoch,
    int SourceTick,
    CommanderActivity Activity,
    float X,
    float Z,
    string AgentKey = "",
    long Generation = 0,
    string MessageId = "",
    string DecisionId = "",
    int OrganizationRevision = -1,
    long MemoryGeneration = -1,
    float Aggression = 0.5f,
    float RetreatHealthRatio = 0.3f,
    int ArmyEpoch = -1,
    string Reason = "",
    string ModelStatus = "deterministic",
    bool QueueOnly = false) : IOrderedCommand
{
    public int SourceEntityId => CommanderId;
    /// <summary>
    /// Two decisions with the same SourceTick share this id.
    /// </summary>
    public int CommandId => SourceTick;

    public void Apply(SimulationContext context, ChatSystem? chat = null)
    {
        if (QueueOnly)
        {
            // Queued decisions skip applying and chat, and an unknown owner drops the command.
            context.GetPlayerIfExists(OwnerId)?.PlayerSquads.QueueDecision(this);
            return;
        }

        // A missing player gives null, which is not true, so it returns just like a rejected
        // decision.
        if (context.GetPlayerIfExists(OwnerId)?.PlayerSquads
            .ApplyCommanderDecision(context, this) != true)
        {
            return;
        }

        var commander = context.GetAgentIfExists(CommanderId);
        if (commander is null ||
            MessageId.Length == 0 ||
            commander.LastConversationReceipt == MessageId)
        {
            return;
        }

        // The receipt is set before emitting, even when chat is null, so a repeat with this
        // MessageId emits nothing.
        commander.LastConversationReceipt = MessageId;
        chat?.EmitServerPayload(new ChatMessagePayload(
            0, "", "", BrileTec.Shared.Commands.ChatChannel.System,
            commander.ArenaIndex,
            new GameAgent.Abstractions.ConversationMetadata
            {
                MessageId = MessageId,
                AgentKey = AgentKey,
                RecipientName = commander.DisplayName,
                Kind = GameAgent.Abstractions.ConversationMessageKind.Response,
                Disposition =
                    GameAgent.Abstractions.ConversationDisposition.AcceptedAsPlan
            },
            0));
    }
}
