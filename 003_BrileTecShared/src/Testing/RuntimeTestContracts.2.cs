/*
 * Contracts for runtime test runs. A capture provider renders one frame to a given output path and
 * returns its observation metadata. An artifact sink records the run's commands, step results,
 * events, world and UI snapshots, and client and server log lines, and it also writes a manifest.
 * Alongside these are a byte enum of server authority operations, default timing values, and
 * dotted string identifiers for test step kinds and await kinds.
 */
using System;

namespace BrileTec.Shared.Testing
{
    public interface IPresentationCaptureProvider
    {
        /// <summary>
        /// The caller chooses the run id, frame id and output path. What the returned metadata
        /// holds depends on the implementation.
        /// </summary>
        RuntimeObservationMetadata CaptureFrame(string runId, string frameId, string outputPath);
    }

    /// <summary>
    /// Most Append methods take the timestamp from the caller instead of reading a clock, so each
    /// record carries the time the caller passes in. Results, world snapshots and the manifest are
    /// passed without a separate timestamp.
    /// </summary>
    public interface IRuntimeArtifactSink
    {
        string RunDirectoryPath { get; }
        string CaptureDirectoryPath { get; }
        void AppendCommand(RuntimeTestStep step, DateTime timestampUtc);
        void AppendResult(RuntimeTestStepResult result);
        void AppendEvent(string type, object payload, DateTime timestampUtc);
        void AppendWorldSnapshot(RuntimeWorldSnapshot snapshot);
        void AppendUiSnapshot(RuntimeUiSnapshot snapshot, DateTime timestampUtc);
        void AppendClientLogLine(string line, DateTime timestampUtc);
        void AppendServerLogLine(string line, DateTime timestampUtc);
        void WriteManifest(RuntimeTestManifest manifest);
    }

    /// <summary>
    /// Unknown is 0 and is the default, and the operations are numbered 1 to 28. Several names
    /// mirror step kinds, such as ServerReset and server.reset, but the two sets do not match one
    /// to one. WorldQuery, SpawnGoldDrop, PerformanceTargetPin, PerformanceCrowdFightSustain,
    /// ReviewLabClear and ReviewLabLoadout have no step constant, and many step kinds, such as
    /// camera.set, have no operation.
    /// </summary>
    public enum RuntimeAuthorityOperation : byte
    {
        Unknown = 0,
        ServerReset = 1,
        ArenaSet = 2,
        PlayerSetPose = 3,
        PlayerTeleportArena = 4,
        WaveStart = 5,
        WaveReset = 6,
        PlayerRespawn = 7,
        WorldQuery = 8,
        ArenaClear = 9,
        PerformanceWaveStart = 10,
        PerformanceTargetPrepare = 11,
        PerformanceTargetPin = 12,
        PerformanceWaveInterestEnable = 13,
        PerformanceWaveInterestDisable = 14,
        SpawnGoldDrop = 15,
        PerformanceCrowdFightStart = 16,
        PerformanceCrowdFightSustain = 17,
        SpawnersSuppress = 18,
        SpawnersResume = 19,
        InteriorSunFixturesPrepare = 20,
        InteriorSunFixtureComplete = 21,
        InteriorSunFixtureReopen = 22,
        SupershockPrepare = 23,
        SupershockStart = 24,
        SupershockRelease = 25,
        CreatureReviewSpawn = 26,
        ReviewLabClear = 27,
        ReviewLabLoadout = 28
    }

    public static class RuntimeTestConstants
    {
        public const int SchemaVersion = 1;
        /// <summary>
        /// These durations are in milliseconds: a 1.5 second step delay, a 15 second step timeout
        /// (ten times the delay) and an 8 second observation lease.
        /// </summary>
        public const int DefaultStepDelayMs = 1500;
        public const int DefaultStepTimeoutMs = 15000;
        public const int DefaultObservationLeaseMs = 8000;
    }

    /// <summary>
    /// These are const strings, so their values are copied into each referencing assembly at
    /// compile time, and changing one means rebuilding those assemblies. Most follow an area.action
    /// pattern. animation.asset_preview.load and animation.asset_preview.clear have three segments,
    /// and SkillCodexSelect sits under the window prefix.
    /// </summary>
    public static class RuntimeTestStepKinds
    {
        public const string SyncWaitFor = "sync.wait_for";
        public const string ServerReset = "server.reset";
        public const string ArenaSet = "arena.set";
        public const string PlayerSetPose = "player.set_pose";
        public const string PlayerTeleportArena = "player.teleport_arena";
        public const string WaveStart = "wave.start";
        public const string WaveReset = "wave.reset";
        public const string ArenaClear = "arena.clear";
        public const string SpawnersSuppress = "spawners.suppress";
        public const string SpawnersResume = "spawners.resume";
        public const string InteriorSunFixturesPrepare = "interior_sun.fixtures_prepare";
        public const string InteriorSunFixtureComplete = "interior_sun.fixture_complete";
        public const string InteriorSunFixtureReopen = "interior_sun.fixture_reopen";
        public const string PlayerRespawn = "player.respawn";
        public const string CameraSet = "camera.set";
        public const string GameplayMove = "gameplay.move";
        public const string GameplayStop = "gameplay.stop";
        public const string GameplayAttackScreen = "gameplay.attack_screen";
        public const string GameplayAttackWorld = "gameplay.attack_world";
        public const string GameplayAttackPerformanceMiss = "gameplay.attack_performance_miss";
        public const string GameplayAttackPerformanceTargetRepeated = "gameplay.attack_performance_target_repeated";
        public const string PerformanceWaveInterestEnable = "performance.wave_interest_enable";
        public const string PerformanceWaveInterestDisable = "performance.wave_interest_disable";
        public const string PerformanceWaveStart = "performance.wave_start";
        public const string PerformanceCrowdFightStart = "performance.crowd_fight_start";
        public const string PerformanceCrowdFightHold = "performance.crowd_fight_hold";
        public const string PerformanceArenaExpansion = "performance.arena_expansion";
        public const string PerformanceTargetPrepare = "performance.target_prepare";
        public const string CreatureReviewSpawn = "creature.review_spawn";
        public const string AnimationPoseSample = "animation.pose_sample";
        public const string AnimationPoseClear = "animation.pose_clear";
        public const string AnimationAssetPreviewLoad = "animation.asset_preview.load";
        public const string AnimationAssetPreviewClear = "animation.asset_preview.clear";
        public const string AnimationStanceExport = "animation.stance_export";
        public const string AnimationStanceMirror = "animation.stance_mirror";
        public const string AnimationAssertPose = "animation.assert_pose";
        public const string AnimationSmoothingSet = "animation.smoothing_set";
        public const string EffectSpawn = "effect.spawn";
        public const string VisualQualitySet = "visual.quality_set";
        public const string VisualSetFlags = "visual.set_flags";
        public const string WindowSetOpen = "window.set_open";
        public const string SkillCodexSelect = "window.skill_codex_select";
        public const string SupershockPrepare = "supershock.prepare";
        public const string SupershockStart = "supershock.start";
        public const string SupershockRelease = "supershock.release";
        public const string NotificationRailPrepare = "notification_rail.prepare";
        public const string WorldMarkerSet = "world_marker.set";
        public const string CaptureFrame = "capture.frame";
        public const string AssertPlayerPosition = "assert.player_position";
        public const string AssertLuminanceDelta = "assert.luminance_delta";
        public const string AssertShadowToneUniform = "assert.shadow_tone_uniform";
        public const string ModelValidityCheck = "model.validity_check";
        public const string WindowAssertReflects = "window.assert_reflects";
    }

    /// <summary>
    /// These identifiers use the same dotted form. The at_least and at_most kinds name lower and
    /// upper bounds on counts of alive agents or spawned wave enemies.
    /// </summary>
    public static class RuntimeTestAwaitKinds
    {
        public const string ConnectionActive = "connection.active";
        public const string LocalPlayerReady = "player.local_ready";
        public const string PlayerPositionNear = "player.position_near";
        public const string AgentsAliveAtLeast = "agents.alive_at_least";
        public const string AgentsAliveAtMost = "agents.alive_at_most";
        public const string WaveEnemiesSpawnedAtLeast = "wave.enemies_spawned_at_least";
        public const string CameraSettled = "camera.settled";
    }
}
