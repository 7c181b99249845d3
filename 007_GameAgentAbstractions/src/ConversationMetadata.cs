/*
 * Immutable bag of optional conversation fields whose strings default to empty and whose enums
 * default to Speech, None and All, so unset fields still read as defined values.
 */
namespace GameAgent.Abstractions;

public sealed record ConversationMetadata
{
    public string MessageId { get; init; } = "";
    public string ReplyTo { get; init; } = "";
    public string AgentKey { get; init; } = "";
    public string RecipientName { get; init; } = "";
    public ConversationMessageKind Kind { get; init; } = ConversationMessageKind.Speech;
    public ConversationDisposition Disposition { get; init; } = ConversationDisposition.None;
    /// <summary>
    /// Defaults to -1, which stays distinct from any zero or positive count that is actually set.
    /// </summary>
    public int Remaining { get; init; } = -1;
    public ConversationRecipient[] Recipients { get; init; } = [];
    public AgentAdministrationView? Administration { get; init; }
    public AgentMemoryResetMode ResetMode { get; init; } = AgentMemoryResetMode.All;
    public bool Reset { get; init; }
    public bool Confirmed { get; init; }
    /// <summary>
    /// Takes the shared retention constant when unset, rather than zero.
    /// </summary>
    public int RetentionDays { get; init; } = AgentMemoryRetention.DefaultDays;
    public AgentInferenceConfiguration? InferenceConfiguration { get; init; }
    public bool TravelToAgent { get; init; }
}
