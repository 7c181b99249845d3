/*
 * Declares the contract for an asynchronous agent conversation model, plus byte-backed enums for
 * commitment kinds and memory-reset scopes.
 */
using System.Text.Json.Serialization;

namespace GameAgent.Abstractions;

public interface IAgentConversationModel
{
    Task<AgentConversationModelResult> ConverseAsync(
        AgentConversationContext context, CancellationToken cancellationToken);
}

public enum AgentCommitmentKind : byte
{
    Routine = 0,
    Follow = 1,
    Wait = 2,
    Assist = 3,
    Retreat = 4,
    Guard = 5,
    Cooperate = 6
}

public enum AgentMemoryResetMode : byte
{
    Working = 0,
    Learned = 1,
    Relationships = 2,
    Directives = 3,
    /// <summary>
    /// All is its own value, not a combination of the other modes.
    /// </summary>
    All = 4
}
