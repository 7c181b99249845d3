/*
 * Defines the serializable contract for a player-facing decision panel. Each enum carries a
 * string-enum JSON converter, so its values are written as names instead of byte numbers. A
 * DecisionInstance combines options, a presentation and optional vote state, and each option
 * carries its own list of effects. The only logic is ballot counting in DecisionVoteState and the
 * IsActive check on DecisionInstance.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BrileTec.Shared.Decisions;

/// <summary>
/// Dynamic player-facing decision panel contract. The server owns live state and
/// replicates bounded snapshots; the client hosts a closed set of templates.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<DecisionKind>))]
public enum DecisionKind : byte
{
    /// <summary>
    /// Zero is the default for a new instance, so an unset kind reads as None.
    /// </summary>
    None = 0,
    SinglePlayerChoice,
    DirectedRequest,
    MultiPartyVote,
    Confirmation,
}

[JsonConverter(typeof(JsonStringEnumConverter<DecisionScope>))]
public enum DecisionScope : byte
{
    Player = 0,
    Team,
    Arena,
    Global,
}

[JsonConverter(typeof(JsonStringEnumConverter<DecisionStatus>))]
public enum DecisionStatus : byte
{
    /// <summary>
    /// Active is zero, so a newly constructed DecisionInstance reports IsActive as true until
    /// Status is changed.
    /// </summary>
    Active = 0,
    Approved,
    Rejected,
    Expired,
    Cancelled,
}

[JsonConverter(typeof(JsonStringEnumConverter<DecisionTemplate>))]
public enum DecisionTemplate : byte
{
    /// <summary>
    /// Zero makes ApproveReject the template of a freshly created DecisionPresentation.
    /// </summary>
    ApproveReject = 0,
    SelectList,
    Form,
    Notice,
}

[JsonConverter(typeof(JsonStringEnumConverter<DecisionInputKind>))]
public enum DecisionInputKind : byte
{
    Button = 0,
    Select,
    Combo,
    FreeText,
    Form,
}

[JsonConverter(typeof(JsonStringEnumConverter<DecisionLifecycleKind>))]
public enum DecisionLifecycleKind : byte
{
    /// <summary>
    /// Manual is zero, so it is the lifecycle of any instance that never sets one.
    /// </summary>
    Manual = 0,
    Timed,
    ConditionCheck,
    EventSubscription,
}

[JsonConverter(typeof(JsonStringEnumConverter<DecisionEffectType>))]
public enum DecisionEffectType : byte
{
    None = 0,
    SendMessage,
    GrantQuest,
    GiveGold,
    GiveItem,
    SetFlag,
    StartWave,
    CancelWave,
    FormParty,
    SetDiplomacy,
    StartTimer,
}

public sealed class DecisionVoteState
{
    public List<int> EligibleVoterIds { get; set; } = new();
    /// <summary>Voter player id → chosen option id.</summary>
    public Dictionary<int, int> Ballots { get; set; } = new();
    /// <summary>
    /// Nothing in this class compares vote counts against this value.
    /// </summary>
    public int RequiredVotes { get; set; }

    /// <summary>
    /// Scans every ballot value and counts the matches, with no check against EligibleVoterIds.
    /// Ballots are keyed by voter id, so each voter adds at most one count. For example, ballots
    /// {7→2, 9→2, 11→3} give CountFor(2) = 2, CountFor(3) = 1, and 0 for any other option.
    /// </summary>
    public int CountFor(int optionId)
    {
        int n = 0;
        foreach (int v in Ballots.Values)
        {
            if (v == optionId)
            {
                n++;
            }
        }
        return n;
    }
}

public sealed class DecisionPresentation
{
    public DecisionTemplate Template { get; set; }
    /// <summary>Modal lock intent.</summary>
    public bool Locking { get; set; }
    public bool AlwaysOnTop { get; set; }
    /// <summary>
    /// Defaults to true, while the other two flags default to false.
    /// </summary>
    public bool Dismissable { get; set; } = true;
}

public sealed class DecisionEffect
{
    /// <summary>What the client does with the record on decision close.</summary>
    public DecisionEffectType Type { get; set; }
    public int TargetPlayerId { get; set; }
    public int ArenaIndex { get; set; }
    public string Flag { get; set; } = string.Empty;
    public int Amount { get; set; }
    public int QuestId { get; set; }
    public string Text { get; set; } = string.Empty;
    /// <summary>Typed reward template id.</summary>
    public int ItemTemplateId { get; set; }
    /// <summary>
    /// Defaults to 1 rather than 0, so an effect built without setting a quantity still carries one
    /// unit.
    /// </summary>
    public int Quantity { get; set; } = 1;
    public int TeamId { get; set; }
    public int TimerSeconds { get; set; }
}

public sealed class DecisionOption
{
    public int Id { get; set; }
    public bool Enabled { get; set; } = true;
    public bool IsApproval { get; set; }
    public List<DecisionEffect> Effects { get; set; } = new();
}

public sealed class DecisionInstance
{
    public long Id { get; set; }
    public DecisionKind Kind { get; set; }
    public DecisionScope Scope { get; set; }
    public int ScopeId { get; set; }
    public int CreatedByPlayerId { get; set; }
    /// <summary>Directed request audience; 0 for self/broadcast forms.</summary>
    public int RequesterPlayerId { get; set; }
    public int TargetPlayerId { get; set; }
    public string TitleKey { get; set; } = string.Empty;
    public string PromptKey { get; set; } = string.Empty;
    public DecisionLifecycleKind Lifecycle { get; set; }
    public int CreatedTick { get; set; }
    public int ExpiresTick { get; set; }
    public List<DecisionOption> Options { get; set; } = new();
    public DecisionPresentation Presentation { get; set; } = new();
    public DecisionStatus Status { get; set; }
    /// <summary>
    /// Unlike the other reference members, this one starts as null, so any code that reads it must
    /// handle null.
    /// </summary>
    public DecisionVoteState? Vote { get; set; }
    public int DecidedByPlayerId { get; set; }
    public int ChosenOptionId { get; set; }
    public int ResolvedTick { get; set; }
    /// <summary>Optional logical event subscription.</summary>
    public string EventKey { get; set; } = string.Empty;

    public bool IsActive => Status == DecisionStatus.Active;
}
