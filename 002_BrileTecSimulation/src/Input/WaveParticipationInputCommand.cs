/*
 * Wraps a player's wave request as an ordered command and routes it to the wave system by action.
 * If there is no wave system, the player is missing or unspawned, or the request returns false,
 * the player gets a rejection notice.
 */
using BrileTec.Shared.Commands;
using BrileTec.Shared.Events;
using BrileTec.Simulation.Spawning;

namespace BrileTec.Simulation.Input;

public sealed record WaveParticipationInputCommand(
    int Tick,
    int PlayerId,
    int EncounterId,
    WaveParticipationAction Action,
    int CommandId = 0)
    : IOrderedCommand
{
    /// <summary>
    /// The issuing player is also the command's source entity.
    /// </summary>
    public int SourceEntityId => PlayerId;
}

internal sealed class WaveParticipationInputCommandHandler(WaveSystem? waves)
    : ISimulationCommandHandler<WaveParticipationInputCommand>
{
    private readonly WaveSystem? _waves = waves;

    public void Apply(WaveParticipationInputCommand command, SimulationCommandContext context)
    {
        var player = context.Context.GetPlayerIfExists(command.PlayerId);

        var accepted = false;
        if (_waves is not null && player is { IsSpawned: true })
        {
            // The arena is read from the player's state when the command is applied, not stored in
            // the command.
            var arena = player.ArenaIndex;
            // Start is only tried with EncounterId 0. Cancel is only tried when the id matches the
            // arena's encounter, and it becomes an arena reset vote. Every other combination
            // yields false.
            accepted = command.Action switch
            {
                WaveParticipationAction.Start when command.EncounterId == 0 =>
                    _waves.RequestStartWaveVote(arena, command.PlayerId),
                WaveParticipationAction.Join =>
                    _waves.RequestJoinWave(arena, command.PlayerId, command.EncounterId),
                WaveParticipationAction.Cancel when
                    _waves.MatchesEncounter(arena, command.EncounterId) =>
                    _waves.RequestArenaResetVote(arena, command.PlayerId),
                _ => false
            };
        }
        // One rejection reason covers every failure path, including a missing wave system.
        if (!accepted)
            context.NotifyRejected(
                command.PlayerId,
                CommandRejectionReason.StartWaveRejected,
                "Wave request no longer available. Check the current wave and participation.");
    }
}
