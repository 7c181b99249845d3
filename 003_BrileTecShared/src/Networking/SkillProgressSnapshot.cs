/*
 * One skill's rank, mastery points and whether it is unlocked.
 */
namespace BrileTec.Shared.Networking;

public readonly record struct SkillProgressSnapshot(
    int SkillId,
    int Rank,
    int MasteryPoints,
    bool Unlocked);
