/*
 * Looks up a quest in the shared catalog to produce display text, falling back whenever the quest
 * is absent or its authored value is blank or malformed.
 */
namespace BrileTec.Shared.GameData;

public static class QuestDisplayMetadata
{
    /// <summary>
    /// Accepts exactly two uppercase ASCII letters followed by two digits, such as AB12; null or
    /// any other length fails.
    /// </summary>
    public static bool IsValidCode(string? code) =>
        code is { Length: 4 } && code[0] is >= 'A' and <= 'Z'
            && code[1] is >= 'A' and <= 'Z'
            && code[2] is >= '0' and <= '9'
            && code[3] is >= '0' and <= '9';

    /// <summary>
    /// An unknown id 7, or a stored code failing IsValidCode, yields Q7.
    /// </summary>
    public static string Code(int id) =>
        GameDataCatalog.Shared.TryGetQuest(id, out QuestDefinition? definition)
        && IsValidCode(definition.DisplayCode)
            ? definition.DisplayCode
            : $"Q{id}";
    public static string MapTitle(int id, string fallback) =>
        GameDataCatalog.Shared.TryGetQuest(id, out QuestDefinition? definition)
        && !string.IsNullOrWhiteSpace(definition.MapTitle) ? definition.MapTitle : fallback;
}
