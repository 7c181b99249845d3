/*
 * Each arena's wave is a small state machine (Idle, Spawning, Active, Completed) that Update
 * advances once per tick. Arenas are created lazily by GetArena and kept in a sorted dictionary,
 * so they are always visited in ascending index order. Most decisions first fill the shared
 * _eligibleBuffer through CollectEligible and then read it at once, because the next
 * CollectEligible call overwrites it. Enemies move from the Enemies map to the Corpses map when
 * they die and are removed when their corpse expires. Gold and tuning come from static state that
 * ApplyTuning replaces for every instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using BrileTec.Shared.Events;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Identity;
using BrileTec.Shared.Networking;
using BrileTec.Shared.Physics;
using BrileTec.Shared.Wave;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.Systems;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Spawning;

/// <summary>
/// Per-arena wave encounters. An idle arena starts wave 1 when its players vote for it (or the host
/// starts it); the wave's enemies are planned by <see cref="WaveStartPlanner"/>, spawned one per
/// interval at the arena's spawn points and scaled by <see cref="WaveSpawnStatPlanner"/>. Clearing
/// every enemy completes the wave, pays the participants and, after a short countdown, starts the
/// next wave while players remain, up to <see cref="WaveDesign.MaxWave"/>. Players can vote to
/// reset the arena's waves and to approve a different wave config (ArenaConfigApprovalCoordinator).
/// The system also keeps the short-lived game messages shown to clients and pays creature kills.
/// </summary>
public sealed class WaveSystem
{
    /// <summary>
    /// Share of the arena's living players whose start votes are needed; the rounding is left to
    /// WaveMath.ComputeRequiredVotes and WaveVoteCoordinator.
    /// </summary>
    private const float StartVoteRatio = 0.5f;
    /// <summary>
    /// Same share rule as the start vote, applied to the separate reset ballot.
    /// </summary>
    private const float ResetVoteRatio = 0.5f;
    /// <summary>
    /// Upper bound on _messages; SendGameMessage drops the oldest entry to make room.
    /// </summary>
    private const int MaxActiveMessages = 64;
    /// <summary>
    /// Converted by SecondsToTicks, so at 20 ticks per second a corpse stays 60 ticks before
    /// RemoveExpiredCorpses deletes it.
    /// </summary>
    private const float CorpseLingerSeconds = 3f;
    /// <summary>
    /// Each axis of a spawn point is offset by a value drawn uniformly between -1.5 and +1.5.
    /// </summary>
    private const float SpawnJitter = 1.5f;
    /// <summary>
    /// Passed to WaveSpawnPlanner.ResolveNonOverlappingPosition together with the positions already
    /// used in the current wave.
    /// </summary>
    private const float MinimumEnemySpacing = 1.2f;
    /// <summary>
    /// Lifetime, settle and protection times are all added to the kill tick after conversion to
    /// ticks.
    /// </summary>
    private const float LootLifetimeSeconds = 90f;
    private const float LootSettleSeconds = 0.6f;
    private const float GoldProtectionSeconds = 10f;

    /// <summary>Gold carried by a creature's purse, by tier (0 = no purse).</summary>
    private static readonly int[] s_purseGoldByTier = { 0, 6, 15, 40 };

    /// <summary>
    /// These statics are shared by every WaveSystem and hold default tuning until ApplyTuning
    /// replaces them.
    /// </summary>
    private static float[] s_countTiers = new GameplayTuningDefinition().WaveCountTiers;
    private static float[] s_healthTiers = new GameplayTuningDefinition().WaveHealthTiers;
    private static GameplayTuningDefinition s_tuning = new();

    /// <summary>
    /// The simulation world that every read and write below goes through: players, agents, drops,
    /// the event bus and participation.
    /// </summary>
    private readonly SimulationContext _context;
    private readonly IWalletService _wallet;
    private readonly int _tickRate;
    private readonly AISystem? _aiSystem;
    private readonly ArenaConfigApprovalCoordinator _approvals;
    /// <summary>
    /// Sorted so that Update, Reset and the lookups walk arenas in a fixed order that does not
    /// depend on hash layout.
    /// </summary>
    private readonly SortedDictionary<int, ArenaWave> _arenas = new();
    /// <summary>
    /// Kept oldest first, with expiry ticks; trimmed in Update and capped in SendGameMessage.
    /// </summary>
    private readonly List<ActiveGameMessage> _messages = new();
    /// <summary>
    /// Scratch set that CollectEligible rewrites; its contents are valid only until the next
    /// CollectEligible call.
    /// </summary>
    private readonly HashSet<int> _eligibleBuffer = new();
    /// <summary>
    /// Reused list that ReadPlayers fills, so no new list is allocated each tick.
    /// </summary>
    private readonly List<PlayerState> _playerBuffer = new();

    public WaveSystem(SimulationContext context, IWalletService wallet, int tickRate, AISystem? aiSystem = null)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _wallet = wallet ?? throw new ArgumentNullException(nameof(wallet));
        // A floor of 1 keeps SecondsToTicks, message expiry and the elapsed-time division in
        // CompleteWave away from zero.
        _tickRate = Math.Max(1, tickRate);
        _aiSystem = aiSystem;
        // The coordinator is built with the same clamped tick rate; its Approved event becomes an
        // on-screen message through OnConfigApproved.
        _approvals = new ArenaConfigApprovalCoordinator(_tickRate);
        _approvals.Approved += OnConfigApproved;
        // Messages other systems publish on the bus (scene narration) reach clients the same way.
        _context.EventBus.Subscribe<GameMessageEvent>(SendGameMessage, 50, nameof(SendGameMessage));
        // Player deaths feed wave.PlayerDeaths, which lowers the gold paid by ComputeWaveGold.
        _context.EventBus.Subscribe<EntityDiedEvent>(OnEntityDied, 50, nameof(OnEntityDied));
    }

    /// <summary>False stops waves entirely (runtime profiles without built-in waves, WorldLab).</summary>
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Affects every instance at once; a null tier array becomes empty rather than failing.
    /// </summary>
    public static void ApplyTuning(GameplayTuningDefinition tuning)
    {
        ArgumentNullException.ThrowIfNull(tuning);
        s_tuning = tuning;
        s_countTiers = tuning.WaveCountTiers ?? Array.Empty<float>();
        s_healthTiers = tuning.WaveHealthTiers ?? Array.Empty<float>();
        // Passes the ten per-wave enemy counts plus the base and per-wave fallback values on to
        // WaveComponent.
        WaveComponent.ApplyEnemyCounts(
            new[]
            {
                tuning.Wave1EnemyCount, tuning.Wave2EnemyCount, tuning.Wave3EnemyCount, tuning.Wave4EnemyCount,
                tuning.Wave5EnemyCount, tuning.Wave6EnemyCount, tuning.Wave7EnemyCount, tuning.Wave8EnemyCount,
                tuning.Wave9EnemyCount, tuning.Wave10EnemyCount,
            },
            tuning.EnemyCountFallbackBase,
            tuning.EnemyCountFallbackPerWave);
    }

    /// <summary>
    /// Purse tier (0-3) a creature carries. An authored tier is kept; otherwise ordinary creatures
    /// carry a tier-1 purse at the tuned carrier rate, decided by a hash of the entity id and salt.
    /// Elites always carry at least tier 2.
    /// </summary>
    public static byte ResolveGoldPurseTierForSpawn(CreatureDefinition creature, bool isElite, int entityId, int salt)
    {
        ArgumentNullException.ThrowIfNull(creature);
        // Clamping keeps any authored value inside 0..3 so it can index s_purseGoldByTier.
        int tier = Math.Clamp((int)creature.GoldPurseTier, 0, 3);
        // For example, an authored tier 1 elite becomes tier 2, and an authored tier 3 elite stays
        // at 3.
        if (isElite)
            return (byte)Math.Max(tier, 2);
        if (tier > 0)
            return (byte)tier;

        // A multiply-and-xor mix of entity id and salt, so the same creature and salt always give
        // the same roll. No random stream is consumed.
        uint n = unchecked((uint)entityId * 0x9E3779B1u ^ (uint)salt * 0x85EBCA6Bu);
        n ^= n >> 15;
        n *= 0x2C1B3C6Du;
        n ^= n >> 12;
        // The top 24 bits of the mixed value divided by 2^24 give a roll in [0, 1). For example,
        // 8388608 gives 0.5, which means no purse when the carrier rate is 0.25.
        float roll = (n >> 8) / 16777216f;
        return roll < Math.Clamp(s_tuning.OrdinaryHumanoidGoldCarrierRate, 0f, 1f) ? (byte)1 : (byte)0;
    }

    // ---- lifecycle ----

    public void Update(SimulationGameTime gameTime)
    {
        _ = gameTime;
        int tick = _context.CurrentTick;
        // Messages expire on schedule even when IsActive is false.
        _messages.RemoveAll(m => m.ExpireTick <= tick);
        if (!IsActive)
            return;

        // Only arenas that already have a record are advanced. A record appears through GetArena
        // when a wave is started, a start vote is cast or a config is proposed.
        foreach ((int arena, ArenaWave wave) in _arenas)
        {
            // The ballot is tallied with every spawned player in the arena, dead ones included.
            // UpdateArena then refills the buffer for its own checks.
            CollectEligible(arena, aliveOnly: false);
            _approvals.Update(arena, tick, _eligibleBuffer);
            UpdateArena(arena, wave, tick);
        }
    }

    /// <summary>Session reset: every arena returns to idle before wave 1. Agents were already cleared with the session.</summary>
    public void Reset()
    {
        // Open participation encounters are closed before their arena records are dropped.
        foreach (ArenaWave wave in _arenas.Values)
        {
            if (wave.EncounterId != 0)
                _context.WaveParticipation.End(wave.EncounterId);
        }
        _arenas.Clear();
        _messages.Clear();
        _approvals.ClearTransientState();
    }

    /// <summary>Host/admin start: the next wave begins in every arena that has players and no wave running.</summary>
    public void StartWave()
    {
        if (!IsActive)
            return;
        // A sorted set starts arenas in ascending order, and a negative arena index counts as
        // arena 0.
        var arenas = new SortedSet<int>();
        _context.ReadPlayers(_playerBuffer);
        foreach (PlayerState player in _playerBuffer)
        {
            if (player.IsSpawned)
                arenas.Add(Math.Max(0, player.ArenaIndex));
        }
        // With no spawned players, arena 0 is still started.
        if (arenas.Count == 0)
            arenas.Add(0);

        foreach (int arena in arenas)
        {
            ArenaWave wave = GetArena(arena);
            // A Completed arena starts at once here, skipping the rest of its countdown.
            if (wave.State.State is WaveState.Idle or WaveState.Completed)
                BeginWave(arena, wave, _context.CurrentTick);
        }
    }

    // ---- reads ----

    public WaveSnapshot GetSnapshot() => GetSnapshotForArena(0);

    public WaveSnapshot GetSnapshotForArena(int arenaIndex)
    {
        // This is a read, so a missing arena is not registered and is reported from a fresh
        // WaveComponent.
        _arenas.TryGetValue(arenaIndex, out ArenaWave? wave);
        WaveComponent state = wave?.State ?? WaveComponent.Create();
        // Two passes over the players: the living count sets the required votes, and the count of
        // all spawned players is reported separately.
        CollectEligible(arenaIndex, aliveOnly: true);
        int alive = _eligibleBuffer.Count;
        CollectEligible(arenaIndex, aliveOnly: false);
        int spawned = _eligibleBuffer.Count;
        // The countdown is -1 outside Completed. For example, a delay of 100 ticks with 40 ticks
        // spent reports 60.
        int countdown = wave is not null && state.State == WaveState.Completed
            ? Math.Max(0, state.CompletedDelayTicks - state.TicksInState)
            : -1;
        return new WaveSnapshot(
            state.State,
            state.WaveNumber,
            state.EnemiesRemaining,
            state.EnemiesToSpawn,
            state.TotalEnemies,
            state.TicksInState,
            wave?.PlayerDeaths ?? 0,
            0f,
            1f,
            0,
            0,
            wave?.StartVotes.Count ?? 0,
            WaveMath.ComputeRequiredVotes(alive, StartVoteRatio),
            wave?.ResetVotes.Count ?? 0,
            WaveMath.ComputeRequiredVotes(alive, ResetVoteRatio),
            wave?.SelfHealCorrections ?? 0,
            alive,
            spawned,
            HasPresentationExtension: true,
            Modifier: wave?.Modifier ?? WaveModifier.None,
            MaxWaves: WaveDesign.MaxWave,
            NextWaveCountdownTicks: countdown,
            HasParticipationExtension: wave is { EncounterId: > 0 },
            EncounterId: wave?.EncounterId ?? 0,
            ParticipantCount: wave?.Participants.Count ?? 0);
    }

    public ArenaConfigApprovalSnapshot GetArenaConfigSnapshotForArena(int arenaIndex)
    {
        CollectEligible(arenaIndex, aliveOnly: false);
        // The eligible set includes dead players, which matches the set Update uses to tally the
        // same ballot.
        return _approvals.BuildSnapshot(arenaIndex, 0, false, _context.CurrentTick, _eligibleBuffer);
    }

    /// <summary>Messages still on screen, oldest first.</summary>
    public IEnumerable<GameMessageEvent> GetGameMessageEvents() => _messages.Select(m => m.Message);

    public void SendGameMessage(GameMessageEvent message)
    {
        // An empty text is never shown, so it is not stored.
        if (string.IsNullOrEmpty(message.Message))
            return;
        // Expiry is measured from the message's own tick, not the current one, with a minimum of 1
        // tick. For example, 3 s at 20 ticks per second from tick 100 expires at tick 160.
        int expire = message.Tick + Math.Max(1, (int)MathF.Ceiling(message.DurationSeconds * _tickRate));
        // A message whose window has already passed is not stored at all.
        if (expire <= _context.CurrentTick)
            return;
        // The oldest message gives way when the list is full, so the snapshot stays bounded.
        if (_messages.Count >= MaxActiveMessages)
            _messages.RemoveAt(0);
        // Appending keeps the list in arrival order, which is the order GetGameMessageEvents
        // yields.
        _messages.Add(new ActiveGameMessage(message, expire));
    }

    // ---- tracking ----

    public bool IsTrackedWaveEnemy(int entityId)
    {
        // Corpses count as well, so an enemy that has died but is still lingering is still
        // recognised as a wave enemy.
        foreach (ArenaWave wave in _arenas.Values)
        {
            if (wave.Enemies.ContainsKey(entityId) || wave.Corpses.ContainsKey(entityId))
                return true;
        }
        return false;
    }

    /// <summary>True when the id names the arena's running encounter.</summary>
    public bool MatchesEncounter(int arenaIndex, int encounterId)
        => encounterId > 0 && _arenas.TryGetValue(arenaIndex, out ArenaWave? wave) && wave.EncounterId == encounterId;

    /// <summary>
    /// Votes cast in any other arena are dropped, while votes in the arena just joined are kept.
    /// Encounter participation is not changed here.
    /// </summary>
    public void OnPlayerJoinedArena(int playerId, int arenaIndex)
    {
        // Votes can only be cast from the arena the player currently stands in.
        foreach ((int arena, ArenaWave wave) in _arenas)
        {
            if (arena == arenaIndex)
                continue;
            wave.StartVotes.Remove(playerId);
            wave.ResetVotes.Remove(playerId);
        }
    }

    public void OnPlayerDisconnectedFromArena(int playerId, int arenaIndex)
    {
        // Every arena is cleaned, because the player may have voted or joined outside their last
        // arena.
        foreach (ArenaWave wave in _arenas.Values)
        {
            wave.StartVotes.Remove(playerId);
            wave.ResetVotes.Remove(playerId);
            // Participation is left only when the player was a participant and an encounter is
            // still open (an id of 0 means none).
            if (wave.Participants.Remove(playerId) && wave.EncounterId != 0)
                _context.WaveParticipation.Leave(wave.EncounterId, playerId);
        }
        _approvals.RemovePlayerVotes(playerId);
    }

    // ---- requests ----

    /// <summary>
    /// A vote to start the next wave; false when the player cannot vote here or a wave is already
    /// running. The wave starts as soon as the votes reach the required share.
    /// </summary>
    public bool RequestStartWaveVote(int arenaIndex, int playerId)
    {
        if (!IsActive)
            return false;
        // Voting registers the arena, so Update starts advancing it from now on.
        ArenaWave wave = GetArena(arenaIndex);
        if (wave.State.State is not (WaveState.Idle or WaveState.Completed))
            return false;

        // Only living players in the arena may vote, and they set the required count.
        CollectEligible(arenaIndex, aliveOnly: true);
        WaveVoteResult vote = WaveVoteCoordinator.RegisterVote(wave.StartVotes, _eligibleBuffer, playerId, StartVoteRatio);
        if (!vote.IsEligible)
            return false;
        // A passing vote starts the wave within this call, even during a Completed countdown.
        if (vote.Passed)
            BeginWave(arenaIndex, wave, _context.CurrentTick);
        else if (vote.Added)
            SendGameMessage(GameMessageEvent.Info($"Arena {arenaIndex + 1}: start vote {vote.Votes}/{vote.RequiredVotes}", 3f, _context.CurrentTick));
        return true;
    }

    /// <summary>
    /// A vote to stop the arena's waves and return it to wave 1. When it passes, the live enemies
    /// are removed and the arena goes idle.
    /// </summary>
    public bool RequestArenaResetVote(int arenaIndex, int playerId)
    {
        // An arena that has no record or is still at wave 0 has nothing to reset.
        if (!IsActive || !_arenas.TryGetValue(arenaIndex, out ArenaWave? wave) || wave.State.WaveNumber == 0)
            return false;

        CollectEligible(arenaIndex, aliveOnly: true);
        WaveVoteResult vote = WaveVoteCoordinator.RegisterVote(wave.ResetVotes, _eligibleBuffer, playerId, ResetVoteRatio);
        if (!vote.IsEligible)
            return false;
        if (vote.Passed)
        {
            // EndEncounter runs first because ReturnToIdle leaves the enemy maps and the encounter
            // id untouched.
            EndEncounter(wave, removeEnemies: true);
            ReturnToIdle(wave, _context.CurrentTick);
            // Pending config ballots for this arena are cleared as part of the reset.
            _approvals.ClearArenaTransientState(arenaIndex);
            SendGameMessage(GameMessageEvent.GameReset(_context.CurrentTick));
        }
        return true;
    }

    /// <summary>A player in the arena joins the running encounter (when not already in it).</summary>
    public bool RequestJoinWave(int arenaIndex, int playerId, int encounterId)
    {
        if (!IsActive || !MatchesEncounter(arenaIndex, encounterId))
            return false;
        // The player must be spawned, alive and standing in this same arena.
        PlayerState? player = _context.GetPlayerIfExists(playerId);
        if (player is not { IsSpawned: true, IsAlive: true } || player.ArenaIndex != arenaIndex)
            return false;

        ArenaWave wave = _arenas[arenaIndex];
        // Join is reported only for a new participant; asking again still returns true.
        if (wave.Participants.Add(playerId))
            _context.WaveParticipation.Join(encounterId, playerId);
        return true;
    }

    public ArenaConfigRequestResult RequestArenaConfigProposal(int arenaIndex, int playerId, ArenaWaveConfig config)
    {
        // The arena is registered so its ballot is tallied by Update.
        GetArena(arenaIndex);
        // Dead players in the arena may still propose a config.
        CollectEligible(arenaIndex, aliveOnly: false);
        if (!_eligibleBuffer.Contains(playerId))
            return ArenaConfigRequestResult.Rejected("Only players in this arena can propose its wave config.");
        return _approvals.TryCreateProposal(arenaIndex, playerId, _context.CurrentTick, config, _eligibleBuffer, out _)
            ? ArenaConfigRequestResult.AcceptedResult
            : ArenaConfigRequestResult.Rejected("The wave config is locked or a vote you cannot join is running.");
    }

    public ArenaConfigRequestResult RequestArenaConfigVote(int arenaIndex, int playerId, int proposalId)
    {
        // Same eligibility as proposing: every spawned player in the arena, dead or alive.
        CollectEligible(arenaIndex, aliveOnly: false);
        return _approvals.TryVote(arenaIndex, playerId, proposalId, _context.CurrentTick, _eligibleBuffer)
            ? ArenaConfigRequestResult.AcceptedResult
            : ArenaConfigRequestResult.Rejected("That wave config vote is not open to you.");
    }

    public ArenaConfigRequestResult RequestArenaConfigStaffAction(
        int arenaIndex,
        int playerId,
        ArenaConfigStaffActionType action,
        int proposalId,
        ArenaWaveConfig config)
    {
        PlayerState? player = _context.GetPlayerIfExists(playerId);
        // Allowed for moderators and higher staff roles, or for the host operator.
        if (player is null || (player.StaffRole < (byte)StaffRole.Moderator && !player.IsHostOperator))
            return ArenaConfigRequestResult.Rejected("Only staff can override the wave config.");

        // Only the two listed actions reach the coordinator; any other action is rejected.
        bool applied = action switch
        {
            ArenaConfigStaffActionType.ResetLock => _approvals.TryResetLock(arenaIndex, _context.CurrentTick),
            ArenaConfigStaffActionType.FinalVote => _approvals.TryApplyFinalVote(arenaIndex, playerId, proposalId, config, _context.CurrentTick),
            _ => false,
        };
        return applied ? ArenaConfigRequestResult.AcceptedResult : ArenaConfigRequestResult.Rejected("Unknown wave config action.");
    }

    // ---- rewards ----

    /// <summary>
    /// Pays a creature kill: its purse as a gold drop owned by the killer and its planned loot.
    /// For a wave kill (<paramref name="arenaIndex"/> at or above 0) the arena's approved reward
    /// multiplier scales the gold. Experience is paid by progression from the death event.
    /// </summary>
    public void GrantCreatureKillRewards(int killerId, AIAgentState agent, bool isBoss, bool isElite, int currentTick, int arenaIndex = -1)
    {
        ArgumentNullException.ThrowIfNull(agent);
        // If no living player or tower owner can be found, nothing is dropped at all, neither gold
        // nor loot.
        int owner = ResolveRewardedPlayer(killerId);
        if (owner <= 0)
            return;

        // Bosses add two tiers and elites one, capped at 3. For example, a tier 1 elite gets tier
        // 2 and 15 gold; a boss spawned at tier 2 reaches 3 and 40 gold.
        int tier = Math.Clamp(agent.GoldPurseTier + (isBoss ? 2 : isElite ? 1 : 0), 0, 3);
        // Kills outside a wave use a multiplier of 1. A wave kill reads the arena's currently
        // active config, not the snapshot taken at wave start.
        float multiplier = arenaIndex >= 0 ? _approvals.GetActiveConfig(arenaIndex).RewardMultiplier : 1f;
        // MathF.Round rounds half to even, so tier 2 (15 gold) with a 1.5 multiplier gives 22, not
        // 23.
        int gold = (int)MathF.Round(s_purseGoldByTier[tier] * multiplier);
        int lifetime = SecondsToTicks(LootLifetimeSeconds);
        int settle = SecondsToTicks(LootSettleSeconds);
        // A tier 0 purse drops no gold, but the planned loot below is still dropped.
        if (gold > 0)
        {
            // The drop lies on the ground plane (y = 0) at the creature's position and is tied to
            // the killer or tower owner.
            _context.CreateGoldDrop(
                new Vector3(agent.X, 0f, agent.Z),
                gold,
                currentTick,
                owner,
                currentTick + SecondsToTicks(GoldProtectionSeconds),
                currentTick + lifetime,
                DropOrigin.CreatureLoot,
                agent.CreatureTemplateId,
                currentTick + settle,
                goldPurseTier: (byte)tier);
        }

        // Loot planned by CreatureLootPlanner.Assign at spawn uses the same owner, lifetime and
        // settle time as the gold.
        CreatureLootPlanner.Drop(_context, agent, owner, currentTick, lifetime, settle);
    }

    // ---- arena state machine ----

    private void UpdateArena(int arenaIndex, ArenaWave wave, int tick)
    {
        // Counted every tick in every state; SetState resets it, and it drives the Completed
        // countdown.
        wave.State.TicksInState++;
        // Runs in every state, so corpses from a finished wave still disappear on schedule.
        RemoveExpiredCorpses(wave, tick);
        switch (wave.State.State)
        {
            case WaveState.Spawning:
            case WaveState.Active:
                // Dead but spawned players still count as present, so a wave survives as long as
                // anyone remains in the arena.
                if (!HasPlayersInArena(arenaIndex))
                {
                    // Everyone left: the encounter is abandoned rather than left running empty.
                    EndEncounter(wave, removeEnemies: true);
                    ReturnToIdle(wave, tick);
                    SendGameMessage(GameMessageEvent.Defeat(tick));
                    return;
                }

                // Deaths are counted before new spawns, so an enemy dying this tick frees its slot
                // before the completion check.
                TrackEnemyDeaths(arenaIndex, wave, tick);
                if (wave.State.State == WaveState.Spawning)
                    SpawnDue(arenaIndex, wave, tick);
                // Checked after spawning, so a wave whose last slot is dropped as unspawnable can
                // complete in the same tick.
                if (wave.State.EnemiesToSpawn == 0 && wave.State.EnemiesRemaining == 0)
                    CompleteWave(arenaIndex, wave, tick);
                break;
            case WaveState.Completed:
                if (wave.State.TicksInState < wave.State.CompletedDelayTicks)
                    break;
                // After the final wave, or when the arena is empty, the arena goes idle instead of
                // continuing.
                if (wave.State.WaveNumber < WaveDesign.MaxWave && HasPlayersInArena(arenaIndex))
                {
                    BeginWave(arenaIndex, wave, tick);
                }
                else
                {
                    ReturnToIdle(wave, tick);
                }
                break;
        }
    }

    private void BeginWave(int arenaIndex, ArenaWave wave, int tick)
    {
        // Starting again after the final wave, for example by a vote during the victory countdown,
        // wraps around to wave 1.
        int waveNumber = wave.State.WaveNumber + 1;
        if (waveNumber > WaveDesign.MaxWave)
            waveNumber = 1;

        // Only living players set the planned enemy count and become participants.
        CollectEligible(arenaIndex, aliveOnly: true);
        ArenaApprovedWaveConfig approved = _approvals.GetActiveConfig(arenaIndex);
        ArenaModifiers modifiers = ResolveArenaModifiers(arenaIndex);
        WaveStartPlan plan = WaveStartPlanner.Build(
            waveNumber,
            approved.Config,
            1f,
            1f,
            _eligibleBuffer.Count,
            0.25f,
            s_countTiers,
            _tickRate);

        // The previous encounter is closed but its corpses are kept, so they still linger out
        // their time.
        EndEncounter(wave, removeEnemies: false);
        wave.EncounterId = _context.WaveParticipation.Begin(arenaIndex);
        wave.Participants.Clear();
        // Participants are added in ascending player id order, which fixes the order of the Join
        // calls.
        foreach (int playerId in _eligibleBuffer.Order())
        {
            wave.Participants.Add(playerId);
            _context.WaveParticipation.Join(wave.EncounterId, playerId);
        }

        wave.StartVotes.Clear();
        wave.ResetVotes.Clear();
        wave.Kills.Clear();
        wave.PlayerDeaths = 0;
        wave.StartTick = tick;
        wave.PlayerCountAtStart = _eligibleBuffer.Count;
        wave.Modifier = plan.Modifier;
        // Snapshotting the approved config keeps the wave's scaling fixed even if a new config is
        // approved mid-wave.
        wave.Config = approved;
        wave.Modifiers = modifiers;
        wave.SpawnPositions.Clear();
        wave.State.WaveNumber = waveNumber;
        wave.State.TotalEnemies = plan.TotalEnemies;
        wave.State.EnemiesToSpawn = plan.TotalEnemies;
        wave.State.EnemiesRemaining = plan.TotalEnemies;
        wave.State.SpawnIntervalTicks = plan.SpawnIntervalTicks;
        // Zero means SpawnDue's pre-decrement reaches -1 on the next Update, so the first enemy
        // appears one tick after the start.
        wave.State.TicksUntilNextSpawn = 0;
        SetState(wave, WaveState.Spawning);

        SendGameMessage(GameMessageEvent.WaveStarted(waveNumber, tick));
        _context.EventBus.Publish(new WaveStartedEvent(waveNumber, plan.TotalEnemies, tick));
        SimLogger.Event($"Arena {arenaIndex}: wave {waveNumber} started ({plan.TotalEnemies} enemies, {wave.Participants.Count} players)");
    }

    private void SpawnDue(int arenaIndex, ArenaWave wave, int tick)
    {
        // With an interval of 10, spawns happen on Update 1, 11, 21 and so on: the counter is
        // reset to 10 and must count back down to 0.
        if (--wave.State.TicksUntilNextSpawn > 0)
            return;

        // The floor of 1 allows at most one spawn per tick, even when the plan's interval is 0.
        wave.State.TicksUntilNextSpawn = Math.Max(1, wave.State.SpawnIntervalTicks);
        if (TrySpawnEnemy(arenaIndex, wave, tick))
        {
            wave.State.EnemiesToSpawn--;
        }
        else
        {
            // No creature or no ground to stand on: the slot is dropped so the wave can still end.
            wave.State.EnemiesToSpawn--;
            // A dropped slot also reduces EnemiesRemaining, so the wave cannot wait forever for an
            // enemy that never existed.
            wave.State.EnemiesRemaining--;
            wave.SelfHealCorrections++;
        }

        // Active begins once every slot is used, whether it spawned or was dropped.
        if (wave.State.EnemiesToSpawn <= 0)
        {
            wave.State.EnemiesToSpawn = 0;
            SetState(wave, WaveState.Active);
        }
    }

    private bool TrySpawnEnemy(int arenaIndex, ArenaWave wave, int tick)
    {
        // The count of slots already used, spawned or dropped, so the first enemy has ordinal 0.
        int ordinal = wave.State.TotalEnemies - wave.State.EnemiesToSpawn;
        // The stream is keyed by tick, arena, wave and ordinal, so the same inputs give the same
        // creature and offsets. Values are drawn in a fixed order: creature, then x offset, then z
        // offset.
        var rng = _context.AuthoritativeRng.CreateScopedStream(0x57415645u, tick, arenaIndex, wave.State.WaveNumber, ordinal);
        CreatureDefinition? creature = SelectCreature(wave.State.WaveNumber, rng.NextFloat());
        // Spawn points are read again for every enemy; an arena with none drops every slot.
        IReadOnlyList<Vector3> spawnPoints = ResolveSpawnPoints(arenaIndex);
        if (creature is null || spawnPoints.Count == 0)
            return false;

        int index = WaveSpawnPlanner.ResolveSpawnIndex(wave.State.TotalEnemies, wave.State.EnemiesToSpawn, spawnPoints.Count);
        Vector3 desired = WaveSpawnPlanner.ApplyJitter(
            spawnPoints[index],
            (rng.NextFloat() * 2f - 1f) * SpawnJitter,
            (rng.NextFloat() * 2f - 1f) * SpawnJitter);
        Vector3 position = WaveSpawnPlanner.ResolveNonOverlappingPosition(desired, wave.SpawnPositions, MinimumEnemySpacing);
        NavigationGrid? grid = _context.GetGridForArena(arenaIndex);
        // An invalid cell is moved to the nearest valid one within a search limit of 10. If none
        // is found, the slot is dropped.
        if (grid is not null && !grid.IsValidSpawnPosition(position.X, position.Z))
        {
            var nearest = grid.FindNearestValidCell(position.X, position.Z, 10);
            if (!nearest.HasValue)
                return false;
            position = new Vector3(nearest.Value.Item1, 0f, nearest.Value.Item2);
        }

        // A mini-boss wave opens with its boss; the final wave's boss is the overlord.
        bool boss = ordinal == 0 && wave.Modifier == WaveModifier.MiniBoss;
        // A mini-boss wave that is also the final wave turns its boss into the overlord.
        bool overlord = boss && wave.State.WaveNumber == WaveDesign.MaxWave;
        // In elite-heavy waves, ordinals 2, 5, 8 and so on become elites; a boss is never also an
        // elite.
        bool elite = !boss && wave.Modifier == WaveModifier.EliteHeavy && ordinal % 3 == 2;
        byte archetype = overlord ? AgentArchetypes.Overlord : boss ? AgentArchetypes.Boss : elite ? AgentArchetypes.Elite : AgentArchetypes.Standard;
        string prefix = overlord ? "Overlord" : boss ? "Boss" : elite ? NeutralSpawnSystem.NeutralSpawnVariant.EliteI.Prefix : string.Empty;
        WaveSpawnStatPlan stats = WaveSpawnStatPlanner.Build(new WaveSpawnStatInputs(
            wave.State.WaveNumber,
            wave.PlayerCountAtStart,
            creature.Id,
            creature.Name,
            prefix,
            boss,
            boss,
            wave.Modifier,
            creature.MaxHealth,
            creature.AttackDamage,
            creature.MoveSpeed,
            wave.Modifiers.EnemyHealthMultiplier,
            wave.Modifiers.EnemyDamageMultiplier,
            wave.Modifiers.EnemySpeedMultiplier,
            overlord ? s_tuning.OverlordHealthMultiplier : boss ? s_tuning.BossHealthMultiplier : elite ? NeutralSpawnSystem.NeutralSpawnVariant.EliteI.HealthMultiplier : 1f,
            overlord ? s_tuning.OverlordDamageMultiplier : boss ? s_tuning.BossDamageMultiplier : elite ? NeutralSpawnSystem.NeutralSpawnVariant.EliteI.DamageMultiplier : 1f,
            overlord ? s_tuning.OverlordSpeedMultiplier : boss ? s_tuning.BossSpeedMultiplier : 1f,
            wave.Config.Config,
            wave.Config.DifficultyMultiplier,
            0.25f,
            s_healthTiers));

        // The boss and overlord range multipliers apply here, with a floor of 0.25.
        float attackRange = MathF.Max(0.25f, creature.AttackRange * (overlord ? s_tuning.OverlordAttackRangeMultiplier : boss ? s_tuning.BossAttackRangeMultiplier : 1f));
        AIAgentComponent config = AIAgentComponent.CreateWaveEnemy(attackRange, stats.FinalDamage, stats.FinalSpeed);
        config.WeaponTemplateId = NeutralSpawnSystem.ResolveWeaponTemplate(creature.WeaponType);
        string name = string.IsNullOrEmpty(prefix) ? creature.Name : $"{prefix} {creature.Name}";
        AIAgentState agent = _context.CreateAgent(
            position,
            config,
            name,
            arenaIndex,
            creature.Id,
            creature.Level,
            MathF.Ceiling(MathF.Max(1f, stats.FinalHealth)));
        agent.ArchetypeId = archetype;
        // A creature with no weapon is equipped as unarmed.
        agent.EquippedWeaponType = creature.WeaponType == CombatCore.Attacks.WeaponType.None
            ? CombatCore.Attacks.WeaponType.Unarmed
            : creature.WeaponType;
        // Bosses go through the elite path, so they carry at least tier 2. The arena index times
        // 31 is the salt, so the same entity id rolls differently per arena.
        agent.GoldPurseTier = ResolveGoldPurseTierForSpawn(creature, elite || boss, agent.EntityId, arenaIndex * 31);
        CreaturePersonalities.Stamp(agent, creature.Class, creature.Ai, creature);
        CreatureLootPlanner.Assign(_context, agent);
        agent.Radius = AgentArchetypes.ResolveCollisionRadius(archetype) * creature.CollisionRadiusFactor;
        // Creatures with no authored hit height default to 2.7.
        agent.Height = creature.HitHeightMeters > 0f ? creature.HitHeightMeters : 2.7f;

        // Enemies are keyed by entity id; TrackEnemyDeaths later looks up each id to detect
        // deaths.
        wave.Enemies[agent.EntityId] = new TrackedEnemy(boss, elite);
        // Recorded so later spawns of this wave keep their distance; the list is cleared at the
        // next BeginWave.
        wave.SpawnPositions.Add(position);
        _context.WaveParticipation.TrackEnemy(wave.EncounterId, agent.EntityId);
        return true;
    }

    /// <summary>
    /// Counts dead and vanished tracked enemies. A dead enemy pays its killer and lingers as a
    /// corpse; one removed by another system is a self-heal correction.
    /// </summary>
    private void TrackEnemyDeaths(int arenaIndex, ArenaWave wave, int tick)
    {
        if (wave.Enemies.Count == 0)
            return;

        // Removal is deferred because a SortedDictionary cannot be changed while it is being
        // enumerated; the list is only allocated when needed.
        List<int>? finished = null;
        foreach ((int entityId, TrackedEnemy enemy) in wave.Enemies)
        {
            AIAgentState? agent = _context.GetAgentIfExists(entityId);
            // An agent removed by another system frees its slot, but it gives no kill, reward or
            // corpse.
            if (agent is null)
            {
                (finished ??= new List<int>()).Add(entityId);
                wave.SelfHealCorrections++;
                continue;
            }

            // Either flag marks a death: the agent is no longer alive, or its vitals say it is
            // dead.
            if (agent.IsAlive && !agent.Vitals.IsDead)
                continue;

            (finished ??= new List<int>()).Add(entityId);
            wave.State.TotalKills++;
            // A kill is credited only to a rewardable player; a tower kill is credited to the
            // tower's owner.
            int killer = ResolveRewardedPlayer(agent.LastDamageSourceId);
            if (killer > 0)
                wave.Kills[killer] = wave.Kills.GetValueOrDefault(killer) + 1;
            GrantCreatureKillRewards(agent.LastDamageSourceId, agent, enemy.IsBoss, enemy.IsElite, tick, arenaIndex);
            wave.Corpses[entityId] = tick + SecondsToTicks(CorpseLingerSeconds);
        }

        if (finished is null)
            return;
        foreach (int entityId in finished)
        {
            wave.Enemies.Remove(entityId);
            // The floor at 0 keeps the count from going negative when removals and dropped slots
            // overlap.
            wave.State.EnemiesRemaining = Math.Max(0, wave.State.EnemiesRemaining - 1);
        }
    }

    private void CompleteWave(int arenaIndex, ArenaWave wave, int tick)
    {
        int waveNumber = wave.State.WaveNumber;
        // The state changes first, so the countdown to the next wave starts from this tick.
        wave.State.TotalWavesCompleted++;
        SetState(wave, WaveState.Completed);

        // Wave time in seconds since BeginWave; for example, 1000 ticks at 20 ticks per second is
        // 50 s.
        float elapsedSeconds = (tick - wave.StartTick) / (float)_tickRate;
        int gold = ComputeWaveGold(waveNumber, elapsedSeconds, wave.PlayerDeaths, wave.Config.RewardMultiplier);
        // Participants who are no longer spawned are skipped, while dead but spawned participants
        // are still paid.
        foreach (int playerId in wave.Participants.Order())
        {
            PlayerState? player = _context.GetPlayerIfExists(playerId);
            if (player is null || !player.IsSpawned)
                continue;
            if (gold > 0)
                _wallet.Credit(player, gold, WalletTransactionReason.WaveReward, waveNumber, tick);
            // The per-player completion event is published even when the wave pays no gold.
            _context.EventBus.Publish(new PlayerWaveCompletedEvent(playerId, arenaIndex, waveNumber, tick));
        }

        _approvals.OnWaveCompleted(arenaIndex, tick);
        _context.EventBus.Publish(new WaveCompletedEvent(waveNumber, wave.State.TotalKills, tick));
        string summary = WaveSummaryService.BuildKillSummary(
            new SortedDictionary<int, int>(wave.Kills),
            id => _context.GetPlayerIfExists(id)?.DisplayName is { Length: > 0 } name ? name : $"Player {id}");
        // Clearing the final wave is announced as a victory rather than as a normal wave
        // completion.
        SendGameMessage(waveNumber >= WaveDesign.MaxWave ? GameMessageEvent.Victory(tick) : GameMessageEvent.WaveCompleted(waveNumber, tick));
        SendGameMessage(GameMessageEvent.Info(
            WaveSummaryService.BuildWaveClearMessage(arenaIndex, WaveSummaryService.FormatDuration(elapsedSeconds), summary),
            5f,
            tick));
        // No enemies remain at this point, so only the participation encounter is closed and the
        // corpses are left to expire.
        EndEncounter(wave, removeEnemies: false);
        SimLogger.Event($"Arena {arenaIndex}: wave {waveNumber} cleared in {elapsedSeconds:F1}s, {gold} gold each");
    }

    /// <summary>
    /// (base + per-wave × wave) gold, scaled by speed against the par time and reduced per player
    /// death, between the tuned minimum performance and maximum speed bonus.
    /// </summary>
    private static int ComputeWaveGold(int waveNumber, float elapsedSeconds, int deaths, float rewardMultiplier)
    {
        // With example tuning of base 20, 5 per wave, par 60 + 10 per wave and a 1.5 speed cap,
        // wave 4 gives 40 base gold and a par of 100 s.
        float baseGold = s_tuning.WaveGoldBase + s_tuning.WaveGoldPerWave * waveNumber;
        float par = s_tuning.WaveGoldParBaseSeconds + s_tuning.WaveGoldParPerWaveSeconds * waveNumber;
        // Clearing wave 4 in 50 s gives 100/50 = 2, capped to 1.5. A slow clear never drops below
        // 1, and elapsed times under 1 s count as 1 s.
        float speed = Math.Clamp(par / MathF.Max(1f, elapsedSeconds), 1f, MathF.Max(1f, s_tuning.WaveGoldMaxSpeedBonus));
        // With two deaths at a 0.1 penalty each, 1.5 - 0.2 = 1.3, which stays above the tuned
        // minimum. With a reward multiplier of 1, each player gets 52 gold.
        float performance = MathF.Max(s_tuning.WaveGoldMinPerformance, speed - s_tuning.WaveGoldDeathPenalty * deaths);
        return (int)MathF.Round(baseGold * performance * rewardMultiplier);
    }

    private void ReturnToIdle(ArenaWave wave, int tick)
    {
        // Enemies, corpses, the encounter id, the config and the self-heal count are not reset
        // here; callers that need enemies gone call EndEncounter first.
        wave.State = WaveComponent.Create();
        wave.StartVotes.Clear();
        wave.ResetVotes.Clear();
        wave.Participants.Clear();
        wave.Kills.Clear();
        wave.PlayerDeaths = 0;
        wave.Modifier = WaveModifier.None;
        _ = tick;
    }

    private void EndEncounter(ArenaWave wave, bool removeEnemies)
    {
        if (removeEnemies)
        {
            // Ids from both maps are copied into an array before the agents are removed; the maps
            // are then emptied.
            foreach (int entityId in wave.Enemies.Keys.Concat(wave.Corpses.Keys).ToArray())
                RemoveEnemy(entityId);
            wave.Enemies.Clear();
            wave.Corpses.Clear();
        }

        // An encounter id of 0 means no open encounter, and is also what the id is set to once the
        // encounter ends.
        if (wave.EncounterId != 0)
        {
            _context.WaveParticipation.End(wave.EncounterId);
            wave.EncounterId = 0;
        }
    }

    private void RemoveExpiredCorpses(ArenaWave wave, int tick)
    {
        if (wave.Corpses.Count == 0)
            return;
        // The expired keys are copied first because the dictionary is changed inside the loop.
        foreach (int entityId in wave.Corpses.Where(c => c.Value <= tick).Select(c => c.Key).ToArray())
        {
            wave.Corpses.Remove(entityId);
            RemoveEnemy(entityId);
        }
    }

    private void RemoveEnemy(int entityId)
    {
        // The AI path is cleared before the agent is removed, when an AI system was supplied.
        _aiSystem?.ClearAgentPath(entityId);
        _context.RemoveAgent(entityId);
    }

    private static void SetState(ArenaWave wave, WaveState state)
    {
        // Every state change goes through here, so TicksInState always counts from the most recent
        // change.
        wave.State.State = state;
        wave.State.TicksInState = 0;
    }

    private void OnEntityDied(EntityDiedEvent died)
    {
        PlayerState? player = _context.GetPlayerIfExists(died.EntityId);
        // Only player deaths count, and only in the arena the player is standing in when they die.
        if (player is null || !_arenas.TryGetValue(player.ArenaIndex, out ArenaWave? wave))
            return;
        // A death counts only while the wave is running and only for a participant.
        if (wave.State.State is WaveState.Spawning or WaveState.Active && wave.Participants.Contains(player.PlayerId))
            wave.PlayerDeaths++;
    }

    private void OnConfigApproved(ArenaConfigApprovalEvent approval)
    {
        // The approval message names either staff approval or the vote count, and notes a surge
        // when there is one.
        string detail = approval.StaffOverride ? "by staff" : $"with {approval.VoteCount} votes";
        SendGameMessage(GameMessageEvent.ConfigGovernance(
            $"Arena {approval.ArenaIndex + 1}: new wave config approved {detail}{(approval.Surge ? " (surge: 1.5x rewards)" : string.Empty)}.",
            5f,
            approval.ApprovedTick));
    }

    // ---- helpers ----

    private ArenaWave GetArena(int arenaIndex)
    {
        // Lazily registers the arena, which makes Update start advancing it.
        if (!_arenas.TryGetValue(arenaIndex, out ArenaWave? wave))
        {
            wave = new ArenaWave();
            _arenas[arenaIndex] = wave;
        }
        return wave;
    }

    /// <summary>Fills the shared buffer with the spawned (optionally living) players standing in the arena.</summary>
    private void CollectEligible(int arenaIndex, bool aliveOnly)
    {
        // Arena indexes must match exactly, so players with a negative index never count for any
        // arena here.
        _eligibleBuffer.Clear();
        _context.ReadPlayers(_playerBuffer);
        foreach (PlayerState player in _playerBuffer)
        {
            if (player.IsSpawned && (!aliveOnly || player.IsAlive) && player.ArenaIndex == arenaIndex)
                _eligibleBuffer.Add(player.PlayerId);
        }
    }

    private bool HasPlayersInArena(int arenaIndex)
    {
        CollectEligible(arenaIndex, aliveOnly: false);
        return _eligibleBuffer.Count > 0;
    }

    /// <summary>A player kill pays that player; a tower kill pays the tower's owner.</summary>
    private int ResolveRewardedPlayer(int killerId)
    {
        // The player check applies only to positive ids; other ids are still tried as encoded
        // tower ids.
        if (killerId > 0 && _context.GetPlayerIfExists(killerId) is { IsSpawned: true })
            return killerId;
        if (SimulationEntityId.TryDecodeTower(killerId, out int towerId) &&
            _context.GetTowerIfExists(towerId) is { OwnerPlayerId: > 0 } tower &&
            _context.GetPlayerIfExists(tower.OwnerPlayerId) is { IsSpawned: true })
        {
            return tower.OwnerPlayerId;
        }
        return 0;
    }

    /// <summary>Creatures whose wave range covers the wave, picked by spawn weight in id order.</summary>
    private CreatureDefinition? SelectCreature(int waveNumber, float roll)
    {
        float total = 0f;
        var candidates = new List<CreatureDefinition>();
        // Sorting by id makes the weighted pick independent of dictionary order.
        foreach (CreatureDefinition creature in _context.GameData.Creatures.Values.OrderBy(c => c.Id))
        {
            if (creature.SpawnWeight > 0f && creature.MinWave <= waveNumber && waveNumber <= creature.MaxWave)
            {
                candidates.Add(creature);
                total += creature.SpawnWeight;
            }
        }

        if (candidates.Count == 0)
            return null;
        // With weights 1 and 3 (total 4), a roll of 0.2 gives pick 0.8, which reaches 0 at the
        // first creature; a roll of 0.3 gives pick 1.2, which reaches 0 only at the second.
        float pick = roll * total;
        foreach (CreatureDefinition creature in candidates)
        {
            pick -= creature.SpawnWeight;
            if (pick <= 0f)
                return creature;
        }
        // Returned when float rounding leaves pick slightly above zero after the last candidate.
        return candidates[^1];
    }

    private IReadOnlyList<Vector3> ResolveSpawnPoints(int arenaIndex)
    {
        var points = new List<Vector3>();
        // The multi-arena layout takes precedence over the single arena layout; with neither, the
        // list is empty.
        if (_context.MultiArena is { } multi)
        {
            foreach (var point in multi.GetSpawnPointsForArena(arenaIndex))
                points.Add(new Vector3(point.X, 0f, point.Z));
        }
        else if (_context.ArenaLayout is { } layout)
        {
            foreach (var point in layout.SpawnPoints)
                points.Add(new Vector3(point.X, 0f, point.Z));
        }
        return points;
    }

    private ArenaModifiers ResolveArenaModifiers(int arenaIndex)
    {
        // An arena index outside the layout's range, or a game without a multi-arena layout, gets
        // neutral multipliers of 1.
        if (_context.MultiArena is { } multi && arenaIndex >= 0 && arenaIndex < MultiArenaLayout.ArenaCount)
            return MultiArenaLayout.GetModifiers(multi.ArenaThemes[arenaIndex]);
        return new ArenaModifiers(1f, 1f, 1f, 1f);
    }

    /// <summary>
    /// Rounds up with a minimum of 1 tick; for example, 0.6 s at 20 ticks per second is 12 ticks.
    /// </summary>
    private int SecondsToTicks(float seconds) => Math.Max(1, (int)MathF.Ceiling(seconds * _tickRate));

    /// <summary>
    /// The flags are fixed at spawn and change the purse tier when the kill is paid.
    /// </summary>
    private readonly record struct TrackedEnemy(bool IsBoss, bool IsElite);

    /// <summary>
    /// All per-arena mutable state; it is reachable only through _arenas and changed only by
    /// WaveSystem.
    /// </summary>
    private sealed class ArenaWave
    {
        public WaveComponent State = WaveComponent.Create();
        public readonly HashSet<int> StartVotes = new();
        public readonly HashSet<int> ResetVotes = new();
        /// <summary>
        /// Sorted so that joins and payouts walk participants in ascending id order.
        /// </summary>
        public readonly SortedSet<int> Participants = new();
        public readonly SortedDictionary<int, TrackedEnemy> Enemies = new();
        /// <summary>
        /// Maps each dead enemy's entity id to the tick at which it is removed.
        /// </summary>
        public readonly SortedDictionary<int, int> Corpses = new();
        /// <summary>
        /// Maps player id to the kills credited in the current wave; it is cleared at every wave
        /// start.
        /// </summary>
        public readonly Dictionary<int, int> Kills = new();
        public readonly List<Vector3> SpawnPositions = new();
        public int EncounterId;
        public int StartTick;
        public int PlayerCountAtStart;
        public int PlayerDeaths;
        /// <summary>
        /// Counts slots dropped at spawn and enemies that vanished without a death; the count is
        /// only reported in snapshots.
        /// </summary>
        public int SelfHealCorrections;
        public WaveModifier Modifier;
        public ArenaApprovedWaveConfig Config = ArenaApprovedWaveConfig.Default;
        public ArenaModifiers Modifiers = new(1f, 1f, 1f, 1f);
    }
}
