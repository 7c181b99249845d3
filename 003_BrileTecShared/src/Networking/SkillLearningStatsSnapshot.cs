/*
 * Attack, defense and magic power values carried together for skill learning.
 */
namespace BrileTec.Shared.Networking;

public readonly record struct SkillLearningStatsSnapshot(
    float Attack,
    float Defense,
    float MagicPower);
