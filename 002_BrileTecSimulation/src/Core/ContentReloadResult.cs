using System;

namespace BrileTec.Simulation.Core;

/// <summary>
/// Outcome of a live content reload: whether it applied, the message (the loaded directory, or
/// why it failed), when, the row counts now live and the identity of the content.
/// </summary>
public sealed record ContentReloadResult(
    bool Success,
    string Message,
    int AppliedTick,
    DateTimeOffset AppliedAtUtc,
    int ItemTemplates,
    int Classes,
    int Skills,
    int Creatures,
    int Quests,
    int Npcs,
    int Shops,
    int CraftingStations,
    int CraftingRecipes,
    int BuildPieces,
    int MaterialPickups,
    string ContentHash,
    string ContentVersion,
    int GameplayContractVersion,
    int ProtocolVersion);
