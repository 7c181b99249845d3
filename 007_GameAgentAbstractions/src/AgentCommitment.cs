/*
 * Immutable record of a commitment of a given kind, tied to an account, target entity and X/Z
 * point, expiring at a set time.
 */
namespace GameAgent.Abstractions;

public sealed record AgentCommitment(
    AgentCommitmentKind Kind,
    string AccountId,
    int TargetEntityId,
    float X,
    float Z,
    DateTimeOffset ExpiresUtc,
    bool Directive = false,
    string MessageId = "")
{
    public int? ArenaIndex { get; init; }

    public string AuthorityStamp { get; init; }
}
