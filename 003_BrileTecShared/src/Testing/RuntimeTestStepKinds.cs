/*
 * Collects the string identifiers for runtime test step kinds as constants, so code that builds or
 * reads test steps can share one spelling per kind instead of repeating literals. Each value is
 * lowercase with a dotted prefix naming an area, followed by the action. The prefix does not
 * always echo the constant's name: the castle density steps sit under performance, the skill codex
 * and quest select and claim steps under window, and the introduction skip under intro. Because
 * these are const fields, C# copies each value into every assembly that uses it, so a changed
 * string only takes effect where callers are rebuilt.
 */
namespace BrileTec.Shared.Testing;

/// <summary>
/// The strings act as keys, so every constant must keep a distinct value; a duplicate would make
/// two names indistinguishable once only the string is seen.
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
    /// <summary>
    /// These four are named for castle density but spelled under the performance prefix, so match
    /// them by string, not by the constant name.
    /// </summary>
    public const string CastleDensityPrepare = "performance.castle_density_prepare";
    public const string CastleDensityComplete = "performance.castle_density_complete";
    public const string CastleDensityClear = "performance.castle_density_clear";
    public const string CastleDensityInspect = "performance.castle_density_inspect";
    public const string PlayerRespawn = "player.respawn";
    public const string IntroductionSkip = "intro.skip";
    public const string CameraSet = "camera.set";
    public const string WorldSceneReview = "world.scene_review";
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
    public const string PerformanceMixedFightStart = "performance.mixed_fight_start";
    public const string PerformanceArenaExpansion = "performance.arena_expansion";
    public const string PerformanceTargetPrepare = "performance.target_prepare";
    public const string CreatureReviewSpawn = "creature.review_spawn";
    public const string AnimationPoseSample = "animation.pose_sample";
    public const string AnimationPoseClear = "animation.pose_clear";
    /// <summary>
    /// Unlike most values, these two carry a second dot that separates asset_preview from the
    /// action, so splitting on the first dot alone leaves asset_preview.load or asset_preview.clear
    /// as the remainder.
    /// </summary>
    public const string AnimationAssetPreviewLoad = "animation.asset_preview.load";
    public const string AnimationAssetPreviewClear = "animation.asset_preview.clear";
    public const string AnimationStanceExport = "animation.stance_export";
    public const string AnimationStanceMirror = "animation.stance_mirror";
    public const string AnimationAssertPose = "animation.assert_pose";
    public const string AnimationSmoothingSet = "animation.smoothing_set";
    public const string EffectSpawn = "effect.spawn";
    public const string VisualQualitySet = "visual.quality_set";
    public const string VisualSetFlags = "visual.set_flags";
    public const string WindowClientSizeSet = "window.client_size_set";
    public const string WindowSetOpen = "window.set_open";
    /// <summary>
    /// The skill codex, quest select and quest claim steps share the window prefix with the window
    /// sizing and open steps, while the quest fixture steps use their own quest_fixture prefix.
    /// </summary>
    public const string SkillCodexSelect = "window.skill_codex_select";
    public const string QuestClaimFixturePrepare = "quest_fixture.prepare";
    public const string QuestClaimFixtureInteract = "quest_fixture.interact";
    public const string QuestSelect = "window.quest_select";
    public const string QuestClaim = "window.quest_claim";
    public const string SkillPrepare = "skill.prepare";
    public const string SkillCast = "skill.cast";
    public const string SkillRelease = "skill.release";
    public const string SupershockPrepare = "supershock.prepare";
    public const string SupershockStart = "supershock.start";
    public const string SupershockRelease = "supershock.release";
    public const string NotificationRailPrepare = "notification_rail.prepare";
    public const string WorldMarkerSet = "world_marker.set";
    public const string EnvironmentPin = "environment.pin";
    public const string CaptureFrame = "capture.frame";
    public const string AssertPlayerPosition = "assert.player_position";
    public const string AssertLuminanceDelta = "assert.luminance_delta";
    public const string AssertShadowToneUniform = "assert.shadow_tone_uniform";
    public const string ModelValidityCheck = "model.validity_check";
    public const string WindowAssertReflects = "window.assert_reflects";
}
