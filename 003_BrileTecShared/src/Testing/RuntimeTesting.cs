namespace BrileTec.Shared.Testing;

/// <summary>
/// The string values, not the field names, form the await keys; editing a value changes the key
/// every user of it must match.
/// </summary>
public static class RuntimeTestAwaitKinds
{
    public const string ConnectionActive = "connection.active";
    public const string LocalPlayerReady = "player.local_ready";
    public const string GameplayPresentationReady = "gameplay.presentation_ready";
    public const string QuestClaimFixtureState = "quest_fixture.state";
    public const string PlayerPositionNear = "player.position_near";
    public const string AgentsAliveAtLeast = "agents.alive_at_least";
    public const string AgentsAliveAtMost = "agents.alive_at_most";
    public const string TowersAliveAtLeast = "towers.alive_at_least";
    public const string WaveEnemiesSpawnedAtLeast = "wave.enemies_spawned_at_least";
    public const string CameraSettled = "camera.settled";
    public const string StormLinkMarked = "skill.stormlink_marked";
    public const string StormLinkActive = "skill.stormlink_active";
}

/// <summary>
/// Named authority operations for runtime observation. A pre-handshake
/// <see cref="ServerResetRequestV2"/> is the sole creator of a disposable identity;
/// hosted worlds do not admit an anonymous assignment surface.
/// </summary>
public enum RuntimeAuthorityOperation : byte
{
    /// <summary>
    /// Unknown is 0, so a zero byte names no operation. Values run 1-40 with no gaps, so new
    /// operations continue at 41.
    /// </summary>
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

    /// <summary>Authority-issued base-sun construct readiness.</summary>
    InteriorSunFixturesPrepare = 20,
    /// <summary>Completes only completed sun fixture disposable setup.</summary>
    InteriorSunFixtureComplete = 21,
    /// <summary>Returns dismantled sun fixtures for same-identity runa input.</summary>
    InteriorSunFixtureReopen = 22,

    /// <summary>Server-owned tested-neutral Supershock readiness and resets.</summary>
    SupershockPrepare = 23,
    /// <summary>Starts an authority-owned GrayBang lane for an evidence actor.</summary>
    SupershockStart = 24,
    /// <summary>Releases a server-held retained RadiatPower lane once only.</summary>
    SupershockRelease = 25,

    /// <summary>Server-materialized, side-less creature review instance.</summary>
    CreatureReviewSpawn = 26,
    /// <summary>Clears disposable challengers and resets the fixed first-challenge floor.</summary>
    ReviewLabClear = 27,
    /// <summary>Mutates visible inventory and enabled skill sockets before a generic cast.</summary>
    ReviewLabLoadout = 28,
    /// <summary>Durable-before-surface marketing identity and atomic review pose.</summary>
    MarketingProvision = 29,
    /// <summary>Server-verified return from marketing identity to a remembered primary.</summary>
    MarketingRestore = 30,

    PerformanceMixedFightStart = 31,
    SkillReviewPrepare = 32,
    SkillReviewCast = 33,
    SkillReviewRelease = 34,

    /// <summary>Non-production SafeStage residential-density window.</summary>
    CastleDensityPrepare = 35,
    CastleDensityComplete = 36,
    CastleDensityClear = 37,
    /// <summary>Explicit, logged telemetry boundary — never a pose, pick, or activation path.</summary>
    CastleDensityInspect = 38,

    /// <summary>Disposable break-even calculation; grants only through DialogStateService.</summary>
    QuestClaimFixturePrepare = 39,
    QuestClaimFixtureInteract = 40,
}

/// <summary>
/// Values are explicit 0 through 4, and TravelQuest is the zero default.
/// </summary>
public enum PlayerWorkloadRole
{
    TravelQuest = 0,
    GatherTrade = 1,
    CraftSupply = 2,
    CombatRespawn = 3,
    PropertyMaintenance = 4,
}

public interface IPresentationCaptureProvider
{
    RuntimeObservationMetadata CaptureFrame(string runId, string frameId, string outputPath);
}

/// <summary>
/// Only the command, event, UI-snapshot and log-line methods take a timestamp; results, world
/// snapshots and the manifest are appended without one.
/// </summary>
public interface IRuntimeArtifactSink
{
    string RunDirectoryPath { get; }
    string CaptureDirectoryPath { get; }
    /// <summary>
    /// The parameter is named timestampUtc, so the time passed must be UTC rather than local time.
    /// </summary>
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
/// Normative production waits live in RuntimeTestContractSchema; this namespace
/// is the canonical integration contract. Every authored request consumes its
/// result's ResultId before proceeding.
/// </summary>
public static class RuntimeTestConstants
{
    public const int SchemaVersion = 1;
    /// <summary>
    /// The 15000 ms step timeout is ten times this 1500 ms delay.
    /// </summary>
    public const int DefaultStepDelayMs = 1500;
    public const int DefaultStepTimeoutMs = 15000;
    /// <summary>
    /// The 8000 ms lease is a little over half the 15000 ms step timeout.
    /// </summary>
    public const int DefaultObservationLeaseMs = 8000;
}
