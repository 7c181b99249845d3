/*
 * Positional record that names one recipient by key, entity id, name and arena index.
 */
namespace GameAgent.Abstractions;

public sealed record ConversationRecipient(
    string AgentKey,
    int EntityId,
    string Name,
    int ArenaIndex);
