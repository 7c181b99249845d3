/*
 * Holds per-wave tuning and the arithmetic that scales wave difficulty, plus a registry that
 * decides whether a wave creature and another combatant may fight. WaveComponent carries one
 * wave's counters and static tables keyed by wave number: waves 1 to 10 are hand-set and later
 * waves use linear formulas. WaveDifficultyPolicy scales counts and health by alive player count
 * and wave index, and chains WaveMath's death, time, ratio and count steps into one reinforcement
 * outcome. In WaveParticipationRegistry, Begin must come before Join and TrackEnemy, because
 * engagement checks look up the enemy's encounter, its roster and its arena.
 */
using System;
using System.Collections.Generic;
using BrileTec.Shared.Networking;
using BrileTec.Shared.Wave;

namespace BrileTec.Simulation.Spawning
{
    public struct WaveComponent
    {
        public WaveState State;
        public int WaveNumber;
        public int EnemiesRemaining;
        public int EnemiesToSpawn;
        public int TotalEnemies;
        public int SpawnIntervalTicks;
        public int TicksUntilNextSpawn;
        public int TicksInState;
        public int CompletedDelayTicks;
        public int TotalKills;
        public int TotalWavesCompleted;

        public static WaveComponent Create()
        {
            // Starts Idle at wave 0 with nothing queued; the spawn interval and completed delay
            // are counted in ticks.
            return new WaveComponent
            {
                State = WaveState.Idle,
                WaveNumber = 0,
                EnemiesRemaining = 0,
                EnemiesToSpawn = 0,
                TotalEnemies = 0,
                SpawnIntervalTicks = 25,
                TicksUntilNextSpawn = 0,
                TicksInState = 0,
                CompletedDelayTicks = 150,
                TotalKills = 0,
                TotalWavesCompleted = 0
            };
        }

        /// <summary>
        /// Index is wave minus one; the array is static and replaceable, so every caller shares
        /// whichever table was applied last.
        /// </summary>
        private static int[] s_enemyCounts = { 9, 12, 15, 11, 16, 14, 17, 11, 22, 12 };
        private static float s_enemyCountFallbackBase = 8f;
        private static float s_enemyCountFallbackPerWave = 2f;

        public static int CalculateEnemyCount(int waveNumber)
        {
            // Each fallback term is truncated separately: wave 11 gives 8 + 22 = 30. Wave 0 and
            // below also land here, so wave 0 gives 8.
            if (waveNumber >= 1 && waveNumber <= s_enemyCounts.Length)
                return s_enemyCounts[waveNumber - 1];
            return (int)s_enemyCountFallbackBase + (int)(waveNumber * s_enemyCountFallbackPerWave);
        }

        /// <summary>
        /// Replaces the counts for waves 1-10 (only when the array has the same length)
        /// and the linear fallback used for later waves.
        /// </summary>
        internal static void ApplyEnemyCounts(int[] wave1To10, float fallbackBase,
            float fallbackPerWave)
        {
            // Cloning keeps later edits to the caller's array out of the table; a null or
            // wrong-length array leaves the table alone while the fallback values still change.
            if (wave1To10 != null && wave1To10.Length == s_enemyCounts.Length)
                s_enemyCounts = (int[])wave1To10.Clone();
            s_enemyCountFallbackBase = fallbackBase;
            s_enemyCountFallbackPerWave = fallbackPerWave;
        }

        /// <summary>
        /// Hand-set values are not monotonic; later waves grow linearly, so wave 11 gets 110 + 330
        /// = 440. Wave 0 and negatives use the formula too.
        /// </summary>
        public static float CalculateEnemyHealth(int waveNumber)
        {
            return waveNumber switch
            {
                1 => 110f,    2 => 140f,    3 => 175f,     4 => 320f,
                5 => 150f,    6 => 280f,    7 => 340f,     8 => 520f,
                9 => 220f,    10 => 620f,   _ => 110f + 30f * waveNumber
            };
        }

        /// <summary>
        /// Wave 11 falls back to 12 + 33 = 45, the same as wave 10.
        /// </summary>
        public static float CalculateEnemyDamage(int waveNumber)
        {
            return waveNumber switch
            {
                1 => 12f,     2 => 15f,     3 => 18f,      4 => 28f,
                5 => 16f,     6 => 24f,     7 => 30f,      8 => 40f,
                9 => 22f,     10 => 45f,    _ => 12f + 3f * waveNumber
            };
        }

        public static float CalculateEnemySpeed(int waveNumber)
        {
            return waveNumber switch
            {
                1 => 4.0f,    2 => 4.3f,    3 => 4.4f,     4 => 3.8f,
                5 => 5.3f,    6 => 4.5f,    7 => 4.8f,     8 => 4.0f,
                9 => 5.6f,    10 => 4.4f,   _ => 4.0f + waveNumber * 0.12f
            };
        }

        /// <summary>
        /// Any wave outside 1 to 10, including 0, gets a flat 0.5.
        /// </summary>
        public static float CalculateSpawnInterval(int waveNumber)
        {
            return waveNumber switch
            {
                1 => 1.0f,    2 => 0.8f,    3 => 0.7f,     4 => 1.2f,
                5 => 0.3f,    6 => 0.8f,    7 => 0.6f,     8 => 1.5f,
                9 => 0.2f,    10 => 1.0f,   _ => 0.5f
            };
        }

        public static WaveModifier CalculateWaveModifier(int waveNumber) =>
            WaveDesign.GetModifier(waveNumber);
    }

    /// <summary>
    /// Difficulty multipliers for one live wave's spawn/scaling plan.
    /// </summary>
    public sealed record WaveDifficultyProjection(
        int AliveParticipants,
        float CountMultiplier,
        float HealthMultiplier,
        float CombinedMultiplier);

    internal readonly record struct WaveStartCountResult(int TotalEnemies, int ScaledEnemies);

    internal readonly record struct WaveReinforcementOutcome(
        float EffectiveRatio,
        float DeathPenaltyMultiplier,
        int ReinforcementCount);

    internal static class WaveDifficultyPolicy
    {
        private const int MaxScalingPlayerCount = 12;

        public static float ComputePlayerCountMultiplier(int alivePlayerCount,
            float[] tiers, float linearFallbackPerExtra)
        {
            // Zero or negative counts are treated as one player.
            int playerCount = Math.Max(1, alivePlayerCount);
            // Above 12 players, growth slows to a square root: 27 players get the 12-player
            // multiplier times sqrt(27/12) = 1.5. The recursion runs only once, since 12 does not
            // exceed the cap.
            if (playerCount > MaxScalingPlayerCount)
            {
                return ComputePlayerCountMultiplier(MaxScalingPlayerCount,
                           tiers, linearFallbackPerExtra)
                       * MathF.Sqrt(playerCount / (float)MaxScalingPlayerCount);
            }
            if (tiers != null && tiers.Length > 0)
            {
                // Entry i-1 holds the multiplier for i players.
                if (playerCount <= tiers.Length) return tiers[playerCount - 1];
                // Past the table, the last tier step is extrapolated: tiers {1, 1.5, 1.9} with 5
                // players give 1.9 + 0.4 * 2 = 2.7.
                if (tiers.Length > 1)
                {
                    float last = tiers[tiers.Length - 1] -
                                 tiers[tiers.Length - 2];
                    return tiers[tiers.Length - 1] + last *
                        (playerCount - tiers.Length);
                }
            }
            // Reached for null or empty tiers, or a single tier with more than one player: at 0.5
            // per extra player, 3 players give 2.
            return 1f + linearFallbackPerExtra * (playerCount - 1);
        }

        public static WaveStartCountResult ComputeTotalEnemies(int baseEnemyCount,
            float arenaCountMultiplier, int alivePlayerCount, float multiplayerCountScale,
            float[] countTiers = null)
        {
            // At least one enemy after arena scaling; MathF.Round rounds halves to even.
            int arenaScaled = Math.Max(1,
                (int)MathF.Round(baseEnemyCount * arenaCountMultiplier));
            float playerMult = ComputePlayerCountMultiplier(alivePlayerCount, countTiers,
                multiplayerCountScale);
            int playerScaled = (int)MathF.Round(arenaScaled * playerMult);
            // The total never drops below the arena-scaled count even with a multiplier under one,
            // while ScaledEnemies keeps the raw value. Example: base 9, arena 1.0, 3 players,
            // scale 0.5 and no tiers give 9, then multiplier 2, then a total of 18.
            int total = Math.Max(arenaScaled, playerScaled);
            return new WaveStartCountResult(total, playerScaled);
        }

        public static float ApplyMultiplayerHealthScaling(float baseHealth,
            int playerCountAtWaveStart, float multiplayerHealthScale, float[] healthTiers = null)
        {
            // A solo wave keeps base health, so a first health tier is never applied to one
            // player.
            if (playerCountAtWaveStart <= 1) return baseHealth;
            float healthMult = ComputePlayerCountMultiplier(playerCountAtWaveStart, healthTiers,
                multiplayerHealthScale);
            return baseHealth * healthMult;
        }

        public static float ApplyWaveProgressionScale(float value, int waveNumber,
            float perWaveStepMultiplier)
        {
            // Wave 1 and below are unscaled; wave 5 with a 0.1 step gives 1.4 times the value.
            int waveIndex = Math.Max(0, waveNumber - 1);
            return value * (1f + waveIndex * perWaveStepMultiplier);
        }

        public static float ComputeReinforcementDeathMultiplier(int playerDeathsThisWave,
            float deathPenaltyPerDeath, float minDeathMultiplier)
        {
            return WaveMath.ComputeReinforcementDeathMultiplier(playerDeathsThisWave,
                deathPenaltyPerDeath, minDeathMultiplier);
        }

        public static float ComputeReinforcementTimeBonusRatio(int waveStartTick,
            int currentTick, int ticksPerSecond, float waveReloadSeconds,
            float reinforcementTimeBonusPerCycle, float maxReinforcementTimeBonus)
        {
            // Ticks per second is at least 1 and the reload period at least 0.1 s, so neither
            // division is by zero. Example: 600 ticks at 20 per second is 30 s, or 3 cycles of a
            // 10 s reload, and times 0.05 that gives 0.15 before the cap. Math.Clamp throws if the
            // cap is negative.
            int waveElapsedTicks = Math.Max(0, currentTick - waveStartTick);
            float battleElapsedSeconds = waveElapsedTicks /
                (float)Math.Max(1, ticksPerSecond);
            float reloadCycles = battleElapsedSeconds /
                Math.Max(0.1f, waveReloadSeconds);
            return Math.Clamp(reloadCycles * reinforcementTimeBonusPerCycle,
                0f, maxReinforcementTimeBonus);
        }

        public static float ComputeEffectiveReinforcementRatio(float baseReinforcementRatio,
            float timeBonusRatio, float deathMultiplier, float minRatio, float maxRatio)
        {
            return WaveMath.ComputeEffectiveReinforcementRatio(baseReinforcementRatio,
                timeBonusRatio, deathMultiplier, minRatio, maxRatio);
        }

        public static WaveReinforcementOutcome ComputeReinforcementOutcome(
            int deadNonBossEnemies, int playerDeathsThisWave, int waveStartTick,
            int currentTick, int ticksPerSecond, float waveReloadSeconds,
            float baseReinforcementRatio, float deathPenaltyPerDeath,
            float minDeathMultiplier, float reinforcementTimeBonusPerCycle,
            float maxReinforcementTimeBonus, float minRatio, float maxRatio,
            int maxReinforcementsPerCycle)
        {
            // The death multiplier and time bonus feed the effective ratio, which then sizes the
            // count from dead non-boss enemies; the ratio and multiplier are returned with the
            // count.
            float deathMultiplier = ComputeReinforcementDeathMultiplier(
                playerDeathsThisWave, deathPenaltyPerDeath, minDeathMultiplier);
            float timeBonusRatio = ComputeReinforcementTimeBonusRatio(waveStartTick,
                currentTick, ticksPerSecond, waveReloadSeconds,
                reinforcementTimeBonusPerCycle, maxReinforcementTimeBonus);
            float effectiveRatio = ComputeEffectiveReinforcementRatio(
                baseReinforcementRatio, timeBonusRatio, deathMultiplier,
                minRatio, maxRatio);
            int reinforcementCount = WaveMath.ComputeReinforcementCount(
                deadNonBossEnemies, effectiveRatio, maxReinforcementsPerCycle);
            return new WaveReinforcementOutcome(effectiveRatio, deathMultiplier, reinforcementCount);
        }
    }

    /// <summary>
    /// Pure next-wave vote and reinforcement arithmetic kept in the wave simulation module.
    /// </summary>
    public static class WaveMath
    {
        public static int ComputeRequiredVotes(int eligiblePlayerCount, float requiredRatio)
        {
            // No eligible players need no votes; otherwise at least one is needed, rounded up: 5
            // players at ratio 0.5 need 3, and ratio 0 still needs 1.
            if (eligiblePlayerCount <= 0) return 0;
            float ratio = Math.Clamp(requiredRatio, 0f, 1f);
            return Math.Max(1, (int)MathF.Ceiling(eligiblePlayerCount * ratio));
        }

        public static float ComputeReinforcementDeathMultiplier(
            int playerDeathsThisWave,
            float deathPenaltyPerDeath,
            float minMultiplier)
        {
            // Negative deaths and penalties count as zero and the floor is kept within 0 to 1.
            // Example: 3 deaths at 0.2 give 0.4, raised to 0.5 by a 0.5 floor.
            float penalty = Math.Max(0, playerDeathsThisWave) *
                            Math.Max(0f, deathPenaltyPerDeath);
            float raw = 1f - penalty;
            float floor = Math.Clamp(minMultiplier, 0f, 1f);
            return Math.Clamp(raw, floor, 1f);
        }

        public static float ComputeEffectiveReinforcementRatio(
            float baseReinforcementRatio,
            float timeBonusRatio,
            float deathMultiplier,
            float minRatio,
            float maxRatio)
        {
            // Base + time bonus determines potential, then the death penalty scales it down.
            float scale = Math.Clamp(deathMultiplier, 0f, 1f);
            // Example: (0.5 + 0.15) * 0.4 = 0.26, then clamped; the upper bound is raised to
            // minRatio when maxRatio is smaller.
            float baseRatio = Math.Max(0f, baseReinforcementRatio);
            float timeRatio = Math.Max(0f, timeBonusRatio);
            float raw = (baseRatio + timeRatio) * scale;
            return Math.Clamp(raw, Math.Max(0f, minRatio),
                Math.Max(minRatio, maxRatio));
        }

        public static int ComputeReinforcementCount(
            int defeatedNonBossEnemies,
            float reinforcementRatio,
            int maxReinforcements)
        {
            // Floors the product, so 10 dead at ratio 0.26 give 2; no dead enemies or a
            // non-positive cap yield 0.
            if (defeatedNonBossEnemies <= 0 || maxReinforcements <= 0) return 0;
            int raw = (int)MathF.Floor(defeatedNonBossEnemies *
                                       Math.Max(0f, reinforcementRatio));
            return Math.Clamp(raw, 0, maxReinforcements);
        }
    }

    /// <summary>
    /// Simulation-local participation. It tracks which players were present for an
    /// encounter without retaining gameplay entities or PlayerState pointers.
    /// </summary>
    public sealed class WaveParticipationRegistry
    {
        private readonly Dictionary<int, HashSet<int>> _participants = new Dictionary<int, HashSet<int>>();
        /// <summary>
        /// Maps enemy id to its encounter; an enemy belongs to one encounter, and the last
        /// TrackEnemy call wins.
        /// </summary>
        private readonly Dictionary<int, int> _enemies = new Dictionary<int, int>();
        private readonly Dictionary<int, int> _arenas = new Dictionary<int, int>();
        /// <summary>
        /// Clear does not reset this, so encounter ids stay unique across clears.
        /// </summary>
        private int _nextId;

        public int Begin(int arena = 0)
        {
            // Ids start at 1; checked arithmetic throws OverflowException rather than wrapping to
            // reused ids.
            int encounter = checked(++_nextId);
            _participants.Add(encounter, new HashSet<int>());
            _arenas.Add(encounter, arena);
            return encounter;
        }
        /// <summary>
        /// Join and Leave do nothing for an unknown or ended encounter.
        /// </summary>
        public void Join(int encounter, int player)
        { if (_participants.TryGetValue(encounter, out HashSet<int> set)) set.Add(player); }
        public void Leave(int encounter, int player)
        { if (_participants.TryGetValue(encounter, out HashSet<int> set)) set.Remove(player); }
        /// <summary>
        /// After End, Contains fails for that encounter; enemy mappings stay until Clear.
        /// </summary>
        public void End(int encounter) { _participants.Remove(encounter); _arenas.Remove(encounter); }
        public void TrackEnemy(int encounter, int enemy) { _enemies[enemy] = encounter; }
        public bool Contains(int encounter, int player)
        { return _participants.TryGetValue(encounter, out HashSet<int> set) && set.Contains(player); }
        public void Clear() { _participants.Clear(); _enemies.Clear(); _arenas.Clear(); }

        /// <summary>
        /// Allows combat only between an encounter creature and that encounter's participants.
        /// </summary>
        public bool TryResolveEngagement(Core.SimulationContext context,
            int source, int target, out bool allowed,
            Combat.DamageSourceKind sourceKind = Combat.DamageSourceKind.Unspecified,
            Combat.DamageSourceKind targetKind = Combat.DamageSourceKind.Unspecified)
        {
            int sourceRoster = 0;
            int targetRoster = 0;
            // A side counts as a creature only if its id is tracked and its kind is Creature or
            // unspecified, so a player or tower id that matches an enemy id is not mistaken for
            // one.
            bool sourceIsCreature = (sourceKind == Combat.DamageSourceKind.Unspecified ||
                                     sourceKind == Combat.DamageSourceKind.Creature)
                && _enemies.TryGetValue(source, out sourceRoster);
            bool targetIsCreature = (targetKind == Combat.DamageSourceKind.Unspecified ||
                                     targetKind == Combat.DamageSourceKind.Creature)
                && _enemies.TryGetValue(target, out targetRoster);
            allowed = true;
            // False means the registry has no say and allowed stays true; creature against
            // creature is handled and always refused.
            if (!sourceIsCreature && !targetIsCreature) return false;
            if (sourceIsCreature && targetIsCreature) { allowed = false; return true; }

            int encounter = sourceIsCreature ? sourceRoster : targetRoster;
            int otherId = sourceIsCreature ? target : source;
            int nativePlayer = 0;
            Combat.DamageSourceKind otherKind = sourceIsCreature ? targetKind : sourceKind;
            // The generic lookup serves unspecified kinds; a known kind replaces it with the
            // specific lookup, which may yield null. Tower ids are decoded to the runtime id first
            // when they arrive encoded.
            context.TryGetCombatEntity(otherId, out Core.ICombatEntity other);
            switch (otherKind)
            {
                case Combat.DamageSourceKind.Player:
                    other = context.GetPlayerIfExists(otherId);
                    break;
                case Combat.DamageSourceKind.Creature:
                    other = context.GetAgentIfExists(otherId);
                    break;
                case Combat.DamageSourceKind.Tower:
                    other = context.GetTowerIfExists(
                        SimulationEntityId.TryDecodeTower(otherId, out int towerRuntimeId)
                            ? towerRuntimeId : otherId);
                    break;
            }
            if (other != null)
            {
                // Maps the other side to the player behind it: the player itself, or the owner of
                // an agent or tower; anything else gives 0.
                nativePlayer = other is PlayerState player ? player.PlayerId :
                    other is AI.AIAgentState agent ? agent.OwnerPlayerId :
                    other is Building.TowerState tower ? tower.OwnerPlayerId : 0;
            }
            PlayerState actualPlayer = context.GetPlayerIfExists(nativePlayer);
            // Allowed only if that player exists, is spawned, joined this encounter and stands in
            // the encounter's arena.
            allowed = nativePlayer > 0 && actualPlayer != null && actualPlayer.IsSpawned &&
                      Contains(encounter, nativePlayer) &&
                      _arenas.TryGetValue(encounter, out int encounterArena) &&
                      actualPlayer.ArenaIndex == encounterArena;
            return true;
        }

        public bool Allows(Core.SimulationContext context, int source, int target,
            Combat.DamageSourceKind sourceKind = Combat.DamageSourceKind.Unspecified)
        {
            // The target kind is passed as unspecified; returns true whenever the registry does
            // not handle the pair.
            return !TryResolveEngagement(context, source, target, out bool allowed,
                sourceKind, Combat.DamageSourceKind.Unspecified) || allowed;
        }
    }
}
