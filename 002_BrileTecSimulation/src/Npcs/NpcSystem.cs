/*
 * Builds NPC runtime state from the game-data catalog and decides whether a player may interact
 * with an NPC. Initialize turns each catalog NPC row into an NpcState and hands it to the shared
 * SimulationContext. TryInteract later reads the player and the NPC back from that context, so it
 * depends on Initialize having run. A successful interaction yields an event tagged with a single
 * kind, chosen by a fixed priority over the NPC's shop, crafting, quest and trainer data.
 */
using System;
using BrileTec.Shared;
using BrileTec.Shared.Events;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Logging;

namespace BrileTec.Simulation.Npcs;

/// <summary>
/// Per-NPC record: a shop or crafting id of 0 or below means the NPC has none, and an empty
/// QuestIds array means it has no quests.
/// </summary>
public sealed class NpcState
{
    public int NpcId { get; }
    public string Name { get; set; } = string.Empty;
    public float X { get; set; }
    public float Z { get; set; }
    public int ArenaIndex { get; set; }
    public int ShopId { get; set; }
    public int CraftingStationId { get; set; }
    public int[] QuestIds { get; set; } = Array.Empty<int>();
    public bool ClassTrainer { get; set; }
    public float InteractionRadius { get; set; } = 2.2f;

    public NpcState(int npcId) => NpcId = npcId;
}

public sealed class NpcSystem
{
    /// <summary>
    /// Radius that Initialize gives every NPC; it is a little wider than the NpcState default.
    /// </summary>
    private const float DefaultInteractRange = 2.4f;

    private readonly SimulationContext _context;
    private readonly GameDataCatalog _data;

    public NpcSystem(SimulationContext context, GameDataCatalog data)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _data = data ?? throw new ArgumentNullException(nameof(data));
    }

    public void Initialize()
    {
        foreach (var definition in _data.Npcs.Values)
        {
            // Missing shop or crafting ids become 0, which ResolveInteractionKind reads as "none".
            // Every NPC gets the same interaction radius, whatever the 2.2 default in NpcState
            // says. Rows place an NPC around the centre of its arena, as travel terminals are.
            var center = _context.MultiArena?.GetArenaCenter(definition.ArenaIndex) ?? default;
            var npc = new NpcState(definition.Id)
            {
                Name = definition.Name,
                X = center.X + definition.X,
                Z = center.Z + definition.Z,
                ArenaIndex = definition.ArenaIndex,
                ShopId = definition.ShopId ?? 0,
                CraftingStationId = definition.CraftingStationId ?? 0,
                QuestIds = definition.QuestIds,
                ClassTrainer = definition.ClassTrainer,
                InteractionRadius = DefaultInteractRange
            };
            _context.UpsertNpc(npc);
        }
        SimLogger.Info($"NPC system initialized ({_data.Npcs.Count} npc(s)).");
    }

    /// <summary>
    /// Checks run in order and stop at the first failure, which returns false with player-facing
    /// rejection text and a default interaction. Only when every check passes is the event filled
    /// in and rejection left null.
    /// </summary>
    public bool TryInteract(int playerId, int npcId, int currentTick, out NpcInteractionEvent interaction, out string? rejection)
    {
        rejection = null;
        interaction = default;

        var player = _context.GetPlayerIfExists(playerId);
        if (player is null || !player.IsSpawned)
        {
            rejection = "Player not ready.";
            return false;
        }

        var npc = _context.GetNpcIfExists(npcId);
        if (npc is null)
        {
            rejection = "NPC not found.";
            return false;
        }

        if (player.ArenaIndex != npc.ArenaIndex)
        {
            rejection = "NPC is in a different arena.";
            return false;
        }

        var dx = player.X - npc.X;
        var dz = player.Y - npc.Z;
        var distSq = dx * dx + dz * dz;
        // Squared distances are compared so no square root is needed, and the radius is floored at
        // 0.5 so a zero or negative radius still allows contact. With the usual 2.4 the limit is
        // 5.76, so a player offset by 2 and 1.5 (6.25) is told to move closer.
        var range = Math.Max(0.5f, npc.InteractionRadius);
        if (distSq > range * range)
        {
            rejection = "Move closer to interact.";
            return false;
        }

        var kind = ResolveInteractionKind(npc);
        interaction = new NpcInteractionEvent(playerId, npc.NpcId, npc.ShopId, npc.CraftingStationId, kind, currentTick);
        return true;
    }

    /// <summary>
    /// Priority order: trainer only when the NPC has neither a crafting station nor a shop, then
    /// crafting over shop, then quests, and Dialogue when nothing else applies.
    /// </summary>
    private static NpcInteractionKind ResolveInteractionKind(NpcState npc)
    {
        if (npc is null)
        {
            return NpcInteractionKind.None;
        }

        if (npc.ClassTrainer && npc.CraftingStationId <= 0 && npc.ShopId <= 0)
        {
            return NpcInteractionKind.ClassTrainer;
        }

        if (npc.CraftingStationId > 0)
        {
            return NpcInteractionKind.Crafting;
        }

        if (npc.ShopId > 0)
        {
            return NpcInteractionKind.Shop;
        }

        if (npc.QuestIds is not null && npc.QuestIds.Length > 0)
        {
            return NpcInteractionKind.Quest;
        }

        return NpcInteractionKind.Dialogue;
    }
}
