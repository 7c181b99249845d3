/*
 * Turns a player's start-wave request into a vote in the wave system for the arena the player is
 * in. The handler checks, in order, that a wave system was supplied, that the player exists and is
 * alive, and that the vote was accepted. Each failure sends a rejection and stops. Only an
 * accepted vote is logged.
 */
using System;
using BrileTec.Shared.Events;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.Spawning;

namespace BrileTec.Simulation.Input;

public sealed class StartWaveCommand : IOrderedCommand
{
    public int Tick { get; }
    public int PlayerId { get; }
    public int CommandId { get; }
    public int SourceEntityId => PlayerId;

    public StartWaveCommand(int tick, int playerId, int commandId = 0)
    {
        Tick = tick;
        PlayerId = playerId;
        CommandId = commandId;
    }
}

internal sealed class StartWaveCommandHandler : ISimulationCommandHandler<StartWaveCommand>
{
    private readonly WaveSystem? _waveSystem;

    public StartWaveCommandHandler(WaveSystem? waveSystem)
    {
        _waveSystem = waveSystem;
    }

    public void Apply(StartWaveCommand command, SimulationCommandContext context)
    {
        if (_waveSystem == null)
        {
            context.NotifyRejected(
                command.PlayerId,
                CommandRejectionReason.StartWaveUnavailable,
                "Start wave unavailable.",
                GameMessageType.Info);
            return;
        }

        // A missing player and a dead one get the same rejection reason and the same message.
        var player = context.Context.GetPlayerIfExists(command.PlayerId);
        if (player == null || !player.IsAlive)
        {
            context.NotifyRejected(
                command.PlayerId,
                CommandRejectionReason.StartWaveRejected,
                "Start wave denied: player is not alive.",
                GameMessageType.Info);
            return;
        }

        // A negative arena index is raised to 0, so a player at index -1 votes in arena 0. Larger
        // indices pass through unchanged.
        int zoneIndex = Math.Max(0, player.ArenaIndex);
        bool accepted = _waveSystem.RequestStartWaveVote(zoneIndex, command.PlayerId);
        if (!accepted)
        {
            // Client-visible cue stays generic.
            context.NotifyRejected(
                command.PlayerId,
                CommandRejectionReason.StartWaveRejected,
                "Start wave vote not accepted.",
                GameMessageType.Info);
            return;
        }

        SimLogger.Event($"Player {command.PlayerId} voted to start wave in arena {zoneIndex}");
    }
}
