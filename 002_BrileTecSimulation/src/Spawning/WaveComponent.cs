using BrileTec.Shared.Wave;

namespace BrileTec.Simulation.Spawning
{
    /// <summary>
    /// Wave management state component
    /// 
    /// Supports a wave completion delay after all enemies are defeated.
    /// </summary>
    public struct WaveComponent
    {
        /// <summary>Current wave state</summary>
        public BrileTec.Shared.Wave.WaveState State;
        
        /// <summary>Current wave number (starts at 1)</summary>
        public int WaveNumber;
        
        /// <summary>Enemies remaining to defeat in this wave</summary>
        public int EnemiesRemaining;
        /// <summary>Number of enemies still to spawn in the current wave.</summary>
        public int EnemiesToSpawn;

        /// <summary>Total number of enemies that will spawn in this wave</summary>
        public int TotalEnemies;
        
        /// <summary>Ticks between each enemy spawn</summary>
        public int SpawnIntervalTicks;
        
        /// <summary>Countdown to next enemy spawn</summary>
        public int TicksUntilNextSpawn;
        
        /// <summary>Time in current state (for countdown)</summary>
        public int TicksInState;
        
        /// <summary>Completion delay duration (default 5 seconds = 150 ticks at 30Hz)</summary>
        public int CompletedDelayTicks;

        /// <summary>Total kills across all waves</summary>
        public int TotalKills;
        
        /// <summary>Total waves completed</summary>
        public int TotalWavesCompleted;

        /// <summary>Create initial wave component</summary>
        public static WaveComponent Create()
        {
            // Defaults assume a 30 Hz tick. Wave 0 in WaitingToStart means no wave has begun yet;
            // the first wave played is 1.
            return new WaveComponent
            {
                State = BrileTec.Shared.Wave.WaveState.WaitingToStart,
                WaveNumber = 0,
                EnemiesRemaining = 0,
                EnemiesToSpawn = 0,
                TotalEnemies = 0,
                SpawnIntervalTicks = 25, // ~0.8s between spawns at 30 Hz
                TicksUntilNextSpawn = 0,
                TicksInState = 0,
                CompletedDelayTicks = 150, // 5 seconds at 30 Hz
                TotalKills = 0,
                TotalWavesCompleted = 0
            };
        }

        /// <summary>Wave 1-10 enemy counts.</summary>
        private static int[] s_enemyCounts = { 9, 12, 15, 11, 16, 14, 17, 11, 22, 12 };

        /// <summary>
        /// The fallback base and per-wave step are kept as floats but truncated separately in
        /// CalculateEnemyCount, so fractional tuning values are dropped.
        /// </summary>
        private static float s_enemyCountFallbackBase = 8f;
        private static float s_enemyCountFallbackPerWave = 2f;

        /// <summary>
        /// Calculate enemy count for a wave. Waves 1–10 use designed caps; beyond that uses scaling fallback.
        /// </summary>
        /// <param name="waveNumber">Wave number (1-indexed)</param>
        /// <returns>Number of enemies to spawn</returns>
        public static int CalculateEnemyCount(int waveNumber)
        {
            // Waves outside 1..table length, including 0 and negatives, use the linear fallback.
            // For example, wave 11 gives 8 + 22 = 30.
            if (waveNumber >= 1 && waveNumber <= s_enemyCounts.Length)
                return s_enemyCounts[waveNumber - 1];
            // Each term is cast to int on its own. With a per-wave step of 2.5, wave 11 gives 8 +
            // 27 = 35, not a rounded 35.5.
            return (int)s_enemyCountFallbackBase + (int)(waveNumber * s_enemyCountFallbackPerWave);
        }

        /// <summary>
        /// A replacement table is used only when it has exactly as many entries as the current one.
        /// Otherwise the old table stays, but the fallback values are still overwritten.
        /// </summary>
        internal static void ApplyEnemyCounts(int[] wave1To10, float fallbackBase, float fallbackPerWave)
        {
            if (wave1To10 != null && wave1To10.Length == s_enemyCounts.Length)
                s_enemyCounts = (int[])wave1To10.Clone();
            s_enemyCountFallbackBase = fallbackBase;
            s_enemyCountFallbackPerWave = fallbackPerWave;
        }

        /// <summary>Wave 1-10 base HP (per-wave tuning).</summary>
        public static float CalculateEnemyHealth(int waveNumber)
        {
            // The values for waves 1-10 are hand-tuned and do not rise steadily. Later waves use
            // the formula, so wave 11 gets 440, below wave 10's 620.
            return waveNumber switch
            {
                1 => 110f,
                2 => 140f,
                3 => 175f,
                4 => 320f,
                5 => 150f,
                6 => 280f,
                7 => 340f,
                8 => 520f,
                9 => 220f,
                10 => 620f,
                _ => 110f + waveNumber * 30f,
            };
        }

        /// <summary>Wave 1-10 base contact damage.</summary>
        public static float CalculateEnemyDamage(int waveNumber)
        {
            // Wave 11 falls to 12 + 33 = 45, the same as wave 10.
            return waveNumber switch
            {
                1 => 12f,
                2 => 15f,
                3 => 18f,
                4 => 28f,
                5 => 16f,
                6 => 24f,
                7 => 30f,
                8 => 40f,
                9 => 22f,
                10 => 45f,
                _ => 12f + waveNumber * 3f,
            };
        }

        /// <summary>Wave 1-10 base movement speed.</summary>
        public static float CalculateEnemySpeed(int waveNumber)
        {
            // Beyond wave 10, speed grows without limit. Wave 20 gives 6.4.
            return waveNumber switch
            {
                1 => 4.0f,
                2 => 4.3f,
                3 => 4.4f,
                4 => 3.8f,
                5 => 5.3f,
                6 => 4.5f,
                7 => 4.8f,
                8 => 4.0f,
                9 => 5.6f,
                10 => 4.4f,
                _ => 4.0f + waveNumber * 0.12f,
            };
        }

        /// <summary>Wave 1-10 seconds between spawns (converted to ticks by caller).</summary>
        public static float CalculateSpawnInterval(int waveNumber)
        {
            // The result is in seconds. At 30 Hz the caller would turn 0.2 s into 6 ticks.
            return waveNumber switch
            {
                1 => 1.0f,
                2 => 0.8f,
                3 => 0.7f,
                4 => 1.2f,
                5 => 0.3f,
                6 => 0.8f,
                7 => 0.6f,
                8 => 1.5f,
                9 => 0.2f,
                10 => 1.0f,
                _ => 0.5f,
            };
        }

        /// <summary>Wave composition and banner label per wave (1-10 = design set).</summary>
        public static WaveModifier CalculateWaveModifier(int waveNumber)
        {
            return BrileTec.Shared.Wave.WaveDesign.GetModifier(waveNumber);
        }
    }
}
