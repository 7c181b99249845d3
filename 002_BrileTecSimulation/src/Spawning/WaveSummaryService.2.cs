/*
 * Builds the text shown when an arena's wave is cleared: a per-player kill list, a readable
 * duration, and the final message that combines them with the arena number.
 */
using System.Collections.Generic;

namespace BrileTec.Simulation.Spawning;

/// <summary>
/// Pure wave 結算摘要 helpers。
/// </summary>
internal static class WaveSummaryService
{
    public static string BuildKillSummary(
        IReadOnlyDictionary<int, int> playerKillCounts,
        System.Func<int, string> resolvePlayerName)
    {
        // This empty string makes BuildWaveClearMessage drop the kill part.
        if (playerKillCounts.Count == 0)
            return string.Empty;

        var parts = new List<string>(playerKillCounts.Count);
        // Entries follow the dictionary's enumeration order, each formatted as "name: kills" and
        // joined with commas.
        foreach ((int playerId, int kills) in playerKillCounts)
        {
            string name = resolvePlayerName(playerId);
            parts.Add($"{name}: {kills}");
        }

        return string.Join(", ", parts);
    }

    public static string FormatDuration(float durationSeconds)
    {
        // Under a minute shows one decimal in the current culture's format, so 42.34 gives
        // "42.3s".
        if (durationSeconds < 60f)
            return $"{durationSeconds:F1}s";

        // Minutes and seconds are truncated rather than rounded, and seconds are not zero-padded,
        // so 125.7 gives "2m5s".
        int minutes = (int)(durationSeconds / 60f);
        int seconds = (int)(durationSeconds % 60f);
        return $"{minutes}m{seconds}s";
    }

    public static string BuildWaveClearMessage(int arenaIndex, string durationText, string killSummary)
    {
        // The arena index is zero-based, so index 0 is shown as Arena 1.
        if (string.IsNullOrEmpty(killSummary))
            return $"Arena {arenaIndex + 1}: Cleared in {durationText}";

        return $"Arena {arenaIndex + 1}: Cleared in {durationText} - {killSummary}";
    }
}
