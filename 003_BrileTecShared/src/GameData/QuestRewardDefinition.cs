/*
 * Holds a quest's rewards as experience, money and a list of items.
 */
using System.Collections.Generic;

namespace BrileTec.Shared.GameData;

public sealed class QuestRewardDefinition
{
    public int Experience { get; set; }

    public int Money { get; set; }

    /// <summary>
    /// Starts empty rather than null, unless a caller assigns null.
    /// </summary>
    public List<QuestRewardItem> Items { get; set; } = new();
}
