/*
 * Defines a player's ordered request to restart the wave in their arena, and the handler that
 * turns it into a vote on the wave system. The handler checks that a wave system is present, then
 * that the player exists and is spawned, and only then asks the wave system to record the vote.
 * Each failed step sends a rejection notice and stops.
 */
using System;
using BrileTec.Simulation.Logging;
using BrileTec.Shared.Events;
using BrileTec.Simulation.Spawning;

namespace BrileTec.Simulation.Input;

public sealed class ResetArenaWaveCommand : IOrderedCommand
{
    public int Tick { get; }
    public int PlayerId { get; }
    public int SourceEntityId => PlayerId;
    public int CommandId { get; }

    public ResetArenaWaveCommand(int tick, int playerId, int commandId = 0)
    {
        Tick = tick;
        PlayerId = playerId;
        CommandId = commandId;
    }
}

internal sealed class ResetArenaWaveCommandHandler : ISimulationCommandHandler<ResetArenaWaveCommand>
{
    /// <summary>
    /// May be null; Apply then rejects every command with ArenaResetUnavailable instead of
    /// throwing.
    /// </summary>
    private readonly WaveSystem _waveSystem;

    public ResetArenaWaveCommandHandler(WaveSystem waveSystem)
    {
        _waveSystem = waveSystem;
    }

    public void Apply(ResetArenaWaveCommand command, SimulationCommandContext context)
    {
        if (_waveSystem == null)
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.ArenaResetUnavailable, "Wave reset unavailable.", GameMessageType.Warning);
            return;
        }

        var player = context.Context.GetPlayerIfExists(command.PlayerId);
        if (player == null || !player.IsSpawned)
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.ArenaResetRejected, "Wave reset denied: player not ready.", GameMessageType.Warning);
            return;
        }

        // A negative arena index is clamped to 0, so an index of -1 votes in arena 0.
        int arena = Math.Max(0, player.ArenaIndex);
        bool accepted = _waveSystem.RequestArenaResetVote(arena, command.PlayerId);
        if (!accepted)
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.ArenaResetRejected, "Wave reset vote not accepted.", GameMessageType.Info);
            return;
        }

        SimLogger.Event($"Player {command.PlayerId} voted to cancel/restart arena wave in arena {arena}");
    }
}
