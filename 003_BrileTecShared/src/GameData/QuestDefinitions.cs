/*
 * Quest data as authored: each quest has prerequisites, objectives and rewards. An objective may
 * carry a map hint, and QuestLocationHint computes that hint's outer highlight radius. Lists,
 * arrays and the reward object start initialized, so an omitted section is empty rather than null.
 */
namespace BrileTec.Shared.GameData;

public sealed class QuestLocationHint
{
    public const float DefaultFarHighlightScale = 1.5f;
    public const float MinimumFarHighlightScale = 1f;
    public const float MaximumFarHighlightScale = 3f;

    public int ArenaIndex { get; set; }
    public float X { get; set; }
    public float Z { get; set; }

    public float? FarHighlightScale { get; set; }

    /// <summary>
    /// Multiplies Radius by the authored scale, or by 1.5 when none is set. The default Radius of 8
    /// gives 12, and a scale of 2 gives 16. The Minimum and Maximum constants are not applied here.
    /// </summary>
    public float ResolveFarRadius()
        => Radius * (FarHighlightScale ?? DefaultFarHighlightScale);

    public float Radius { get; set; } = 8f;

    public string Note { get; set; } = string.Empty;
}

public sealed class QuestObjectiveDefinition
{
    public QuestObjectiveType Type { get; set; }
    public int TargetId { get; set; }
    public int Count { get; set; } = 1;

    /// <summary>
    /// Optional display-only guidance.
    /// </summary>
    public QuestLocationHint? LocationHint { get; set; }
}

public sealed class QuestRewardItem
{
    public int ItemTemplateId { get; set; }
    public int Quantity { get; set; } = 1;
}

public sealed class QuestRewardDefinition
{
    public int Experience { get; set; }
    public int Money { get; set; }
    public List<QuestRewardItem> Items { get; set; } = new();
}

public sealed class QuestDefinition
{
    public int Id { get; set; }
    public QuestCategory Category { get; set; }
    public int SuggestedOrder { get; set; }
    public string JournalGroup { get; set; } = string.Empty;
    public string DisplayCode { get; set; } = string.Empty;
    public string MapTitle { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public int RequiredLevel { get; set; }
    /// <summary>
    /// Empty by default, so a quest without prerequisites lists no ids.
    /// </summary>
    public int[] RequiredQuestIds { get; set; } = Array.Empty<int>();
    public bool IsAuto { get; set; }
    public bool IsRepeatable { get; set; }
    public bool AutoStartWaveOnAccept { get; set; }
    public bool IsRetired { get; set; }
    public List<QuestObjectiveDefinition> Objectives { get; set; } = new();
    public QuestRewardDefinition Rewards { get; set; } = new();
}
