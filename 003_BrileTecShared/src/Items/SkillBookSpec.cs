using BrileTec.Shared.GameData;

namespace BrileTec.Shared.Items;

/// <summary>Mastery + requirement table for one skill book item.</summary>
public sealed class SkillBookSpec
{
    public int SkillId { get; set; }

    /// <summary>
    /// Default used when data leaves the value unset; the shown code never checks it against the
    /// thresholds.
    /// </summary>
    public int BaseMastery { get; set; } = 10;

    /// <summary>Player stat checked against the threshold trio.</summary>
    public SkillLearningStat RequirementStat { get; set; }

    /// <summary>Min stat value for the T1 entry.</summary>
    public int Tier1Threshold { get; set; }

    /// <summary>Min stat value for the T2 entry.</summary>
    public int Tier2Threshold { get; set; }

    /// <summary>Min stat value for the T3 entry.</summary>
    public int Tier3Threshold { get; set; }
}
