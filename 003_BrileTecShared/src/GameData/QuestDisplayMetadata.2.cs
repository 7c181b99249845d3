/*
 * Looks quests up in the shared game data catalog, falling back when a quest is absent or its
 * authored value is unusable.
 */
namespace BrileTec.Shared.GameData;

/// <summary>Pure content display helpers shared by client and server presentation.</summary>
public static class QuestDisplayMetadata
{
    public static bool IsValidCode(string? code)
    {
        // Requires exactly two ASCII capitals then two digits, so "AB12" passes while null, "ab12"
        // or "AB1" fail.
        if (code is not { Length: 4 }
            || code[0] is < 'A' or > 'Z'
            || code[1] is < 'A' or > 'Z'
            || code[2] is < '0' or > '9'
            || code[3] is < '0' or > '9')
            return false;
        return true;
    }

    /// <summary>
    /// An unknown id or invalid code falls back to Q plus the id, e.g. 7 gives "Q7".
    /// </summary>
    public static string Code(int id) =>
        GameDataCatalog.Shared.TryGetQuest(id, out var quest) && IsValidCode(quest.DisplayCode)
            ? quest.DisplayCode
            : $"Q{id}";

    public static string MapTitle(int id, string fallback) =>
        GameDataCatalog.Shared.TryGetQuest(id, out var quest) && !string.IsNullOrWhiteSpace(quest.MapTitle)
            ? quest.MapTitle
            : fallback;
}
