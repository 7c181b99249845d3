/*
 * Checks chat from players and AI agents, tidies the text, applies a per-sender rate limit in
 * ticks, and publishes accepted messages as ChatMessagePayload through the ChatMessageGenerated
 * event. Server text and prebuilt payloads go out through the same event with none of these
 * checks. Both send paths keep their cooldowns in one dictionary keyed only by the numeric id, so
 * a player and an agent with equal ids share one cooldown entry.
 */
using BrileTec.Shared.Commands;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Core;
using System;
using System.Collections.Generic;

namespace BrileTec.Simulation.Systems;

/// <summary>
/// Deterministic chat authority foundation.
/// Emits ChatMessagePayload via event; Server is expected to forward payloads to proper channels.
/// </summary>
public sealed class ChatSystem
{
    /// <summary>
    /// Longer messages are not rejected; they are cut to their first 200 characters after trimming.
    /// </summary>
    private const int MaxMessageLength = 200;
    /// <summary>
    /// Minimum gap between two accepted messages from one sender. With a last tick of 100, a
    /// message at tick 107 is refused because 7 &lt; 8, and one at tick 108 is accepted.
    /// </summary>
    private const int MinChatIntervalTicks = 8;

    private readonly SimulationContext _context;
    public event System.Action<BrileTec.Shared.Networking.ChatMessagePayload>? ChatMessageGenerated;
    
    public void EmitServerPayload(BrileTec.Shared.Networking.ChatMessagePayload payload)
    {
        ChatMessageGenerated?.Invoke(payload);
    }
    /// <summary>
    /// Holds the tick of each sender's last accepted message. It is written only on success, so
    /// refused attempts never push the cooldown further out.
    /// </summary>
    private readonly Dictionary<int, int> _lastChatTickByEntity = new();

    public ChatSystem(SimulationContext context)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
    }
// Emit a system message from the server (e.g. Party invite). Not a player chat path.
    public void EmitSystemMessage(int arenaIndex, string message)
    {
        // Uses sender id 0 and the fixed name "Party", and turns a null message into an empty
        // string. It skips the length limit and the rate limit.
        var payload = new BrileTec.Shared.Networking.ChatMessagePayload(
            0, "Party", message ?? string.Empty,
            BrileTec.Shared.Commands.ChatChannel.System, arenaIndex);
        ChatMessageGenerated?.Invoke(payload);
    }

    /// <summary>
    /// Checks run in this order: sender readiness, channel, emptiness, truncation, then rate limit.
    /// Any failure returns false with a short error, and error stays null on success.
    /// </summary>
    public bool TrySendChat(int playerId, ChatChannel channel, string message, int currentTick, out string error)
    {
        error = null;
        var player = _context.GetPlayerIfExists(playerId);
        if (player == null || !player.IsSpawned)
        {
            error = "Player not ready.";
            return false;
        }

        // Players can never post on the System channel; only EmitSystemMessage and
        // EmitServerPayload produce it.
        if (channel == ChatChannel.System)
        {
            error = "System channel is server-only.";
            return false;
        }

        // Trimming comes before the emptiness check, so a message of only whitespace is refused,
        // and the 200-character limit counts trimmed text.
        var normalized = (message ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            error = "Message is empty.";
            return false;
        }

        if (normalized.Length > MaxMessageLength)
        {
            normalized = normalized.Substring(0, MaxMessageLength);
        }

        if (_lastChatTickByEntity.TryGetValue(playerId, out var lastTick) && currentTick - lastTick < MinChatIntervalTicks)
        {
            error = "Slow down.";
            return false;
        }

        _lastChatTickByEntity[playerId] = currentTick;

        // A blank display name is replaced by "Player {id}", so every payload carries a sender
        // name.
        var payload = new ChatMessagePayload(
            player.PlayerId,
            string.IsNullOrWhiteSpace(player.DisplayName) ? $"Player {player.PlayerId}" : player.DisplayName,
            normalized,
            channel,
            player.ArenaIndex);

        ChatMessageGenerated?.Invoke(payload);
        return true;
    }

    public bool TrySendAgentChat(int agentId, ChatChannel channel, string message, int currentTick, out string error)
    {
        error = null;
        var agent = _context.GetAgentIfExists(agentId);
        // Unlike the player path, an agent must also be alive, so a spawned corpse cannot chat.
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

        var normalized = (message ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            error = "Message is empty.";
            return false;
        }

        if (normalized.Length > MaxMessageLength)
        {
            normalized = normalized.Substring(0, MaxMessageLength);
        }

        if (_lastChatTickByEntity.TryGetValue(agentId, out var lastTick) && currentTick - lastTick < MinChatIntervalTicks)
        {
            error = "Slow down.";
            return false;
        }

        _lastChatTickByEntity[agentId] = currentTick;

        var payload = new ChatMessagePayload(
            agent.EntityId,
            string.IsNullOrWhiteSpace(agent.DisplayName) ? $"Agent {agent.EntityId}" : agent.DisplayName,
            normalized,
            channel,
            agent.ArenaIndex);

        ChatMessageGenerated?.Invoke(payload);
        return true;
    }
}
