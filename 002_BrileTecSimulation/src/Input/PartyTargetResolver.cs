using System;
using System.Collections.Generic;

namespace BrileTec.Simulation.Input;

/// <summary>
/// Resolves the player a /party command names: a spawned player whose display name matches,
/// ignoring case and surrounding spaces. Two matches are ambiguous and resolve to nobody.
/// </summary>
internal static class PartyTargetResolver
{
    public static PlayerState? ResolveUniqueSpawnedByName(IReadOnlyList<PlayerState> players, string name, out bool ambiguous)
    {
        ambiguous = false;
        string wanted = (name ?? string.Empty).Trim();
        if (wanted.Length == 0)
            return null;

        PlayerState? match = null;
        foreach (PlayerState player in players)
        {
            if (!player.IsSpawned || !string.Equals(player.DisplayName?.Trim(), wanted, StringComparison.OrdinalIgnoreCase))
                continue;
            if (match is not null)
            {
                ambiguous = true;
                return null;
            }
            match = player;
        }
        return match;
    }
}
