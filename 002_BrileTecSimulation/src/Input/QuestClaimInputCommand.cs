/*
 * Two quest command handlers that share one gate: they reject with QuestUnavailable when there is
 * no QuestSystem, and with QuestContextInvalid when the player is missing, not spawned or dead.
 * They then call TryClaim or TryAccept and log the result. On failure, QuestCommandSupport maps
 * the QuestCommandFailure to a rejection reason, with isClaim telling the two commands apart. When
 * the accepted quest's definition sets AutoStartWaveOnAccept, the accept handler also asks the
 * wave system to start a wave vote in the player's arena.
 */
using BrileTec.Shared.Events;
using BrileTec.Shared.GameData;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.Quests;
using BrileTec.Simulation.Spawning;

namespace BrileTec.Simulation.Input;

internal sealed class QuestClaimInputCommandHandler : ISimulationCommandHandler<QuestClaimInputCommand>
{
    /// <summary>
    /// Optional; when it is null, every claim becomes a QuestUnavailable rejection.
    /// </summary>
    private readonly QuestSystem? _questSystem;

    public QuestClaimInputCommandHandler(QuestSystem? questSystem)
    {
        _questSystem = questSystem;
    }

    public void Apply(QuestClaimInputCommand command, SimulationCommandContext context)
    {
        if (_questSystem is null)
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.QuestUnavailable, "Quest system unavailable right now.", GameMessageType.Info);
            return;
        }

        PlayerState? player = context.Context.GetPlayerIfExists(command.PlayerId);
        if (player is null || !player.IsSpawned || !player.IsAlive)
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.QuestContextInvalid, "Quest denied: player not ready.", GameMessageType.Info);
            return;
        }

        if (!_questSystem.TryClaim(player, command.NpcId, command.QuestId, context.CurrentTick, out QuestCommandFailure failure, out string? message))
        {
            // The denial is logged with its failure value before the player is notified, and the
            // player receives the system's message or a generic fallback.
            SimLogger.Event($"Quest claim DENIED: player={command.PlayerId} npc={command.NpcId} quest={command.QuestId} reason={failure}");
            context.NotifyRejected(command.PlayerId, QuestCommandSupport.MapQuestFailureToReason(failure, isClaim: true), message ?? "Quest claim denied.", GameMessageType.Info);
            return;
        }

        SimLogger.Event($"Quest claim OK: player={command.PlayerId} npc={command.NpcId} quest={command.QuestId}");
    }
}

internal sealed class QuestAcceptInputCommandHandler : ISimulationCommandHandler<QuestAcceptInputCommand>
{
    private readonly QuestSystem? _questSystem;
    /// <summary>
    /// Optional; without it, accepting a quest still works but never starts a wave vote.
    /// </summary>
    private readonly WaveSystem? _waveSystem;

    public QuestAcceptInputCommandHandler(QuestSystem? questSystem, WaveSystem? waveSystem)
    {
        _questSystem = questSystem;
        _waveSystem = waveSystem;
    }

    public void Apply(QuestAcceptInputCommand command, SimulationCommandContext context)
    {
        if (_questSystem is null)
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.QuestUnavailable, "Quest system unavailable right now.", GameMessageType.Info);
            return;
        }

        PlayerState? player = context.Context.GetPlayerIfExists(command.PlayerId);
        if (player is null || !player.IsSpawned || !player.IsAlive)
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.QuestContextInvalid, "Quest denied: player not ready.", GameMessageType.Info);
            return;
        }

        // Accept is checked the same way as claim; the isClaim flag passed below is the only
        // difference in how failures are mapped.
        if (!_questSystem.TryAccept(player, command.NpcId, command.QuestId, context.CurrentTick, out QuestCommandFailure failure, out string? message))
        {
            SimLogger.Event($"Quest accept DENIED: player={command.PlayerId} npc={command.NpcId} quest={command.QuestId} reason={failure}");
            context.NotifyRejected(command.PlayerId, QuestCommandSupport.MapQuestFailureToReason(failure, isClaim: false), message ?? "Quest accept denied.", GameMessageType.Info);
            return;
        }

        SimLogger.Event($"Quest accept OK: player={command.PlayerId} npc={command.NpcId} quest={command.QuestId}");

        QuestDefinition quest;
        // The wave vote is tried only after a successful accept and only if the quest id resolves
        // in the game data; an unknown id skips it without any message.
        if (_waveSystem is not null
            && context.Context.GameData.TryGetQuest(command.QuestId, out quest)
            && quest.AutoStartWaveOnAccept)
        {
            _waveSystem.RequestStartWaveVote(player.ArenaIndex, player.PlayerId);
        }
    }
}
