/*
 * Records that carry commander input into the simulation. One applies a commander decision through
 * the owning player's squads and, once the decision is accepted, acknowledges its message in the
 * conversation channel. The other assigns an agent key to a commander actor only when owner, group
 * automation and epoch all match.
 */
using System;
using BrileTec.Shared.AI;
using BrileTec.Shared.Commands;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Systems;
using System.Linq;

namespace BrileTec.Simulation.Input;

public sealed record CommanderDecisionInputCommand(int Tick, int OwnerId, int GroupId, int CommanderId, int Epoch,
    int SourceTick, CommanderActivity Activity, float X, float Z, string AgentKey = "",
    long Generation = 0, string MessageId = "") : IOrderedCommand
{
    /// <summary>
    /// For ordering, the commander is the source entity and the source tick serves as the command
    /// id.
    /// </summary>
    public int SourceEntityId => CommanderId;
    public int CommandId => SourceTick;
    public void Apply(SimulationContext context, ChatSystem? chat = null)
    {
        PlayerState? owner = context.GetPlayerIfExists(OwnerId);
        // A missing owner gives null, which fails the != true test just as a rejected decision
        // does, so nothing below runs.
        if (owner?.PlayerSquads.ApplyCommanderDecision(context, this) != true) return;
        AIAgentState? commander = context.GetAgentIfExists(CommanderId);
        // The receipt makes the acknowledgement one-shot: a repeat with the same message id still
        // reapplies the decision but emits no second chat message, and an empty id never
        // acknowledges.
        if (commander is null || MessageId.Length == 0 || commander.LastConversationReceipt == MessageId) return;
        commander.LastConversationReceipt = MessageId;
        // Sender fields are zero and empty, and the message goes to the commander's arena as an
        // acknowledged commander order.
        chat?.EmitServerPayload(new ChatMessagePayload(0, "", "", ChatChannel.Conversation, commander.ArenaIndex,
            new GameAgent.Abstractions.ConversationMetadata
            {
                MessageId = MessageId, AgentKey = AgentKey, RecipientName = commander.DisplayName,
                Kind = GameAgent.Abstractions.ConversationMessageKind.CommanderOrder,
                Disposition = GameAgent.Abstractions.ConversationDisposition.Acknowledged,
            }, 0));
    }
}

public sealed record CommanderIdentityInputCommand(int Tick, int OwnerId, int GroupId, int ActorId, int Epoch, string Key) : ICommand
{
    public void Apply(SimulationContext context)
    {
        PlayerState? player = context.GetPlayerIfExists(OwnerId);
        AIAgentState? actor = context.GetAgentIfExists(ActorId);
        // The group is found in a fresh capture of the owner's squads at the current tick; a
        // missing player or group leaves this null and the key unset.
        SquadGroupView? group = player?.PlayerSquads.Capture(context, OwnerId, context.CurrentTick).Groups.FirstOrDefault(g => g.Id == GroupId);
        // The key is only ever set once: an actor with a key already, a stale epoch, a different
        // commander or a key without the commander prefix all leave it unchanged.
        if (actor?.IsAlive == true && actor.IsSpawned && actor.AgentKey is null && actor.OwnerPlayerId == OwnerId &&
            group?.Automation is { } a && a.CommanderId == ActorId && a.Epoch == Epoch && Key.StartsWith("commander:", StringComparison.Ordinal))
            actor.AgentKey = Key;
    }
}
