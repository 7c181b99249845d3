/*
 * Declares resident decision categories and an asynchronous, cancellable contract that turns a
 * decision brief into a result.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace GameAgent.Abstractions;

public enum ResidentDecisionKind
{
    Routine,
    Reflection,
    Combat,
    Danger,
    Conversation
}

public interface IResidentDecisionModel
{
    Task<ResidentDecisionResult> DecideAsync(
        ResidentDecisionBrief brief,
        CancellationToken cancellationToken);
}
