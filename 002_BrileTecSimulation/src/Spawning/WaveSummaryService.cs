/*
 * Formats the text reported when an arena's wave is cleared: per-player kill counts, a short
 * duration and the final message.
 */
using System;
using System.Collections.Generic;

namespace BrileTec.Simulation.Spawning;

internal static class WaveSummaryService
{
    public static string BuildKillSummary(
        IReadOnlyDictionary<int, int> playerKillCounts,
        Func<int, string> resolvePlayerName)
    {
        // An empty summary makes BuildWaveClearMessage drop the kill suffix.
        if (playerKillCounts.Count == 0)
        {
            return string.Empty;
        }

        var entries = new List<string>(playerKillCounts.Count);
        foreach (var kvp in playerKillCounts)
        {
            string playerName = resolvePlayerName(kvp.Key);
            entries.Add($"{playerName}: {kvp.Value}");
        }

        return string.Join(", ", entries);
    }

    /// <summary>
    /// Under a minute shows one decimal, as 45.3s; otherwise both parts are truncated, so 125.7
    /// becomes 2m5s.
    /// </summary>
    public static string FormatDuration(float durationSeconds)
        => durationSeconds < 60.0f
            ? $"{durationSeconds:F1}s"
            : $"{(int)(durationSeconds / 60.0f)}m{(int)(durationSeconds % 60.0f)}s";

    /// <summary>
    /// arenaIndex is zero-based, so index 0 is shown as Arena 1.
    /// </summary>
    public static string BuildWaveClearMessage(int arenaIndex, string durationText, string killSummary)
        => string.IsNullOrEmpty(killSummary)
            ? $"Arena {arenaIndex + 1}: Cleared in {durationText}"
            : $"Arena {arenaIndex + 1}: Cleared in {durationText} - {killSummary}";
}
