using System.Collections.Generic;

namespace BrileTec.Shared.GameData.Scenario;

/// <summary>
/// One data-authored decision point (a row of scenario/decisionPoints.json): what opens it, who
/// may see it, the dialog it shows and the journal entries it can unlock.
/// </summary>
public sealed class DecisionPointDefinition
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>Higher priority is offered first when several points match.</summary>
    public int Priority { get; set; }
    public bool OncePerPlayer { get; set; } = true;
    public int CooldownSeconds { get; set; }
    /// <summary>Zero keeps the prompt open until answered.</summary>
    public int TtlSeconds { get; set; }
    public bool Dismissable { get; set; } = true;
    /// <summary>Null takes the default (true) when projected to the client.</summary>
    public bool? Locking { get; set; }
    public bool? AutoOpen { get; set; }
    public ScenarioTrigger Trigger { get; set; } = new();
    public ScenarioCondition? Conditions { get; set; }
    public ScenarioDialog Dialog { get; set; } = new();
    public List<ScenarioJournalEntry> JournalEntries { get; set; } = new();

    public bool ResolveLocking() => Locking ?? true;

    public bool ResolveAutoOpen() => AutoOpen ?? true;
}

public sealed class ScenarioTrigger
{
    public ScenarioTriggerKind Kind { get; set; }
    public int NpcId { get; set; }
    public int MinWave { get; set; }
    public float ThresholdPct { get; set; }
    public int ArenaIndex { get; set; }
}

public sealed class ScenarioDialog
{
    public string Speaker { get; set; } = string.Empty;
    public int SpeakerNpcId { get; set; }
    public string Text { get; set; } = string.Empty;
    public List<ScenarioDialogOption> Options { get; set; } = new();
}

public sealed class ScenarioDialogOption
{
    /// <summary>Option 0 is reserved for dismiss.</summary>
    public int Id { get; set; }
    public string Label { get; set; } = string.Empty;
    public ScenarioDialogOptionKind Kind { get; set; }
    public ScenarioCondition? Requires { get; set; }
    public List<ScenarioEffect> Effects { get; set; } = new();
    /// <summary>Zero means no follow-up prompt.</summary>
    public int NextDialogId { get; set; }
}

public sealed class ScenarioEffect
{
    public ScenarioEffectType Type { get; set; }
    public int QuestId { get; set; }
    public int ItemTemplateId { get; set; }
    public int Quantity { get; set; }
    public int Amount { get; set; }
    public string? Flag { get; set; }
    public string? Text { get; set; }
}
