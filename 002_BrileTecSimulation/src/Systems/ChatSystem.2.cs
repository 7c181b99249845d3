/*
 * Checks and relays chat from players and agents, and emits server messages, by raising
 * ChatMessageGenerated. Both send paths check readiness, forbid the System channel, trim, reject
 * empty text, cut to 200 characters and apply an 8-tick limit per id, then record the tick and
 * raise the event. A failed check raises nothing and returns its text through error.
 */
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Core;
using BrileTec.Shared.Commands;
using BrileTec.Shared.Networking;
using System.Collections.Generic;
using System;

namespace BrileTec.Simulation.Systems;

public sealed class ChatSystem
{
    private const int MaxMessageLength = 200;
    private const int MinChatIntervalTicks = 8;

    private readonly SimulationContext _context;
    /// <summary>
    /// One map serves player ids and agent ids, so a player and an agent with the same number share
    /// one limit.
    /// </summary>
    private readonly Dictionary<int, int> _lastChatTickByEntity = new();

    public event Action<ChatMessagePayload> ChatMessageGenerated;

    public ChatSystem(SimulationContext context)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
    }

    /// <summary>
    /// Skips all checks and the rate limit; with no subscribers the message is dropped.
    /// </summary>
    public void EmitSystemMessage(int arenaIndex, string message)
    {
        var payload = new ChatMessagePayload(
            senderId: 0,
            senderName: "Party",
            message: message ?? string.Empty,
            channel: ChatChannel.System,
            arenaIndex: arenaIndex);

        ChatMessageGenerated?.Invoke(payload);
    }

    public bool TrySendChat(int playerId, ChatChannel channel, string message, int currentTick, out string error)
    {
        error = null;
        var player = _context.GetPlayerIfExists(playerId);
        if (player == null || !player.IsSpawned)
        {
            error = "Player not ready.";
            return false;
        }

        if (channel == ChatChannel.System)
        {
            error = "System channel is server-only.";
            return false;
        }

        var trimmed = (message ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            error = "Message is empty.";
            return false;
        }

        // Long text is cut silently, not rejected.
        if (trimmed.Length > MaxMessageLength)
        {
            trimmed = trimmed.Substring(0, MaxMessageLength);
        }

        // With the last message at tick 100, tick 107 is refused (7 < 8) and 108 is allowed;
        // refused attempts leave the stored tick unchanged.
        if (_lastChatTickByEntity.TryGetValue(playerId, out var lastTick) &&
            currentTick - lastTick < MinChatIntervalTicks)
        {
            error = "Slow down.";
            return false;
        }

        _lastChatTickByEntity[playerId] = currentTick;

        var payload = new ChatMessagePayload(
            senderId: player.PlayerId,
            senderName: string.IsNullOrWhiteSpace(player.DisplayName) ? $"Player {player.PlayerId}" : player.DisplayName,
            message: trimmed,
            channel: channel,
            arenaIndex: player.ArenaIndex);

        ChatMessageGenerated?.Invoke(payload);
        return true;
    }

    public bool TrySendAgentChat(int agentId, ChatChannel channel, string message, int currentTick, out string error)
    {
        error = null;
        var agent = _context.GetAgentIfExists(agentId);
        if (agent == null || !agent.IsSpawned || !agent.IsAlive)
        {
            error = "Agent not ready.";
            return false;
        }

        if (channel == ChatChannel.System)
        {
            error = "System channel is server-only.";
            return false;
        }

        var trimmed = (message ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            error = "Message is empty.";
            return false;
        }

        if (trimmed.Length > MaxMessageLength)
        {
            trimmed = trimmed.Substring(0, MaxMessageLength);
        }

        if (_lastChatTickByEntity.TryGetValue(agentId, out var lastTick) &&
            currentTick - lastTick < MinChatIntervalTicks)
        {
            error = "Slow down.";
            return false;
        }

        _lastChatTickByEntity[agentId] = currentTick;

        var payload = new ChatMessagePayload(
            senderId: agent.EntityId,
            senderName: string.IsNullOrWhiteSpace(agent.DisplayName) ? $"Agent {agent.EntityId}" : agent.DisplayName,
            message: trimmed,
            channel: channel,
            arenaIndex: agent.ArenaIndex);

        ChatMessageGenerated?.Invoke(payload);
        return true;
    }
}
