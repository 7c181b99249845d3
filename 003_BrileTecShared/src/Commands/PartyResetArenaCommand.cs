using System.Numerics;

namespace BrileTec.Shared.Commands;

/// <summary>
/// Resets one arena of the player's party.
/// </summary>
/// <param name="PlayerId">Player requesting the reset.</param>
/// <param name="ArenaIndex">Arena slot to reset.</param>
public readonly record struct PartyResetArenaCommand(int PlayerId, int ArenaIndex);
