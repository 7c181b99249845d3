/*
 * Commands for the conversation layer. One relays a chat payload, optionally only when the sending
 * player is spawned in the payload's arena. The other advances the conversation generation of
 * agents and players sharing a key.
 */
using BrileTec.Shared.Commands;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Systems;
using BrileTec.Simulation.AI;

namespace BrileTec.Simulation.Input;

public sealed record ConversationDeliveryInputCommand(int Tick, ChatMessagePayload Payload, bool ValidateSpeaker = false) : ICommand
{
    public void Apply(SimulationContext context, ChatSystem chat)
    {
        if (chat is null) return;
        // With validation on, a sender who is missing, unspawned or in a different arena has the
        // payload dropped silently.
        if (ValidateSpeaker && (context.GetPlayerIfExists(Payload.SenderEntityId)?.IsSpawned != true || context.GetPlayerIfExists(Payload.SenderEntityId)!.ArenaIndex != Payload.ArenaIndex)) return;
        chat.EmitServerPayload(Payload);
    }
}

public sealed record ConversationGenerationInputCommand(int Tick, string AgentKey, long Generation) : IOrderedCommand
{
    /// <summary>
    /// A fixed source of int.MinValue and a command id of zero give every generation command the
    /// same ordering key.
    /// </summary>
    public int SourceEntityId => int.MinValue;
    public int CommandId => 0;
    public void Apply(SimulationContext context)
    {
        foreach (AIAgentState agent in context.GetAllAgents())
            if (agent.AgentKey == AgentKey && Generation >= agent.ConversationGeneration)
            {
                // Only a strictly newer generation clears control: with 3 stored, 4 clears the
                // override, 3 keeps it and 2 is skipped by the check above.
                if (Generation > agent.ConversationGeneration) agent.ControlOverride = null;
                agent.ConversationGeneration = Generation;
            }
        // Players react only to a strictly newer generation, which also zeroes movement input and
        // drops any pending locomotion action.
        foreach (PlayerState player in context.GetAllPlayers())
            if (player.ResidentKey == AgentKey && Generation > player.ConversationGeneration)
            { player.ConversationGeneration = Generation; player.InputX = player.InputY = 0; player.RunRequested = player.CrouchRequested = false; player.PendingLocomotionAction = null; player.PendingLocomotionActionUntilTick = 0; }
    }
}
