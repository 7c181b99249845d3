/*
 * Immutable records carry a conversation turn: the context given to a model, the reply proposal,
 * and a result adding status, token counts and cost. An interface covers request slots and
 * spending reservations, and a final record holds inference settings.
 */
namespace GameAgent.Abstractions;

public sealed record AgentConversationProposal(
    string Reply,
    AgentCommitmentKind? Commitment,
    string[] Memories,
    bool Agree = false);

public sealed record AgentConversationContext(
    string AgentKey,
    string Name,
    string Message,
    string[] Recent,
    string[] Memories,
    string Situation,
    bool IsAdmin);

public sealed record AgentConversationModelResult(
    AgentConversationProposal Proposal,
    string Status,
    int InputTokens = 0,
    int OutputTokens = 0,
    decimal CostUsd = 0m);

public interface IAgentModelBudget
{
    /// <summary>
    /// Default body returns null, so an implementer that doesn't override it hands out no slot.
    /// </summary>
    System.IDisposable? TryAcquireRequestSlot() => null;
    bool TryReserve(string id, DateTimeOffset now, decimal maximum, out string reason);
    /// <summary>
    /// Default body returns false, refusing every local reservation unless overridden.
    /// </summary>
    bool TryReserveLocal(DateTimeOffset now) => false;
    void Complete(string id, decimal? actual);
}

public sealed record AgentInferenceConfiguration(
    string Provider = "near",
    string LocalModel = "",
    string LocalBaseUrl = "http://127.0.0.1:11434/v1");
