using BrileTec.Shared.Events;
using BrileTec.Shared.Wave;

namespace BrileTec.Simulation.Spawning;

/// <summary>
/// A snapshot of the current wave state.
/// </summary>
public readonly record struct WaveSnapshot(
    WaveState State,
    int WaveNumber,
    int EnemiesRemaining,
    int EnemiesToSpawn,
    int TotalEnemies,
    int TicksInState,
    int PlayerDeathsThisWave,
    float ReinforcementRatio,
    float ReinforcementPenaltyMultiplier,
    int NextReinforcementTicks,
    int ReinforcementCycles,
    int StartVotes,
    int StartVotesRequired,
    int ResetVotes,
    int ResetVotesRequired,
    int SelfHealCorrections,
    int AlivePlayersInArena,
    int SpawnedPlayersInArena,
    bool HasPresentationExtension = false,
    WaveModifier Modifier = WaveModifier.None,
    int MaxWaves = 0,
    int NextWaveCountdownTicks = -1,
    bool IsAmbientOnlyArena = false,
    bool LocalPlayerHasStartVote = false,
    bool LocalPlayerHasResetVote = false,
    bool HasParticipationExtension = false,
    int EncounterId = 0,
    int ParticipantCount = 0,
    bool LocalPlayerIsParticipant = false,
    bool LocalPlayerCanJoin = false);
