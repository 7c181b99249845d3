/*
 * Decides whether a character can read one skill manual and how much mastery it would grant,
 * returning the outcome through out parameters. The single method rejects God Mode, a missing or
 * unknown class, an unknown skill, mastery already at 100 and disordered tier thresholds. It then
 * compares the resolved learning stat with the manual's tiers to pick the award.
 */
using BrileTec.Shared.GameData;
using BrileTec.Shared.Items;
using CombatCore.Skills;
using BrileTec.Simulation.Systems;

namespace BrileTec.Simulation.Skills;

/// <summary>
/// Expression-only projection of one authored <see cref="SkillBookSpec"/> against one character.
/// </summary>
internal static class SkillBookLearning
{
    public static bool TryPreview(
        GameDataCatalog data,
        StatsSystem statsSystem,
        PlayerState player,
        SkillBookSpec book,
        out SkillDefinition? skill,
        out float learningStat,
        out int masteryAward,
        out string? error)
    {
        // Outputs start at defaults so early rejections carry no stale values; later rejections
        // can still return the resolved skill and learning stat.
        skill = null;
        learningStat = 0f;
        masteryAward = 0;
        error = null;
        if (player.GodModeActive) { error = "Skill manuals cannot be read in God Mode."; return false; }
        if (string.IsNullOrWhiteSpace(player.Progression.ClassId) ||
            !data.TryGetClass(player.Progression.ClassId, out _))
        { error = "Choose a class before reading skill manuals."; return false; }
        if (book.SkillId <= 0 || !data.TryGetSkill(book.SkillId, out skill) || skill is null)
        { error = "This manual references an unknown skill."; return false; }
        int existing = player.SkillLoadout.SkillStates.TryGetValue(book.SkillId, out var state)
            ? state.MasteryPoints : 0;
        if (existing >= 100) { error = "Skill is already at maximum Mastery."; return false; }
        if (book.BaseMastery <= 0 || book.Tier1Threshold < 0 || book.Tier2Threshold < book.Tier1Threshold ||
            book.Tier3Threshold < book.Tier2Threshold)
        { error = "This skill manual has invalid requirements."; return false; }
        learningStat = statsSystem.ResolveLearningStat(player, book.RequirementStat);
        if (learningStat < book.Tier1Threshold)
        { error = $"{book.RequirementStat} {book.Tier1Threshold} is required."; return false; }
        // With BaseMastery 15, a stat at or above Tier3 gives 30, at or above Tier2 gives 15*3/2 =
        // 22 by integer division, otherwise 15.
        int award = learningStat >= book.Tier3Threshold ? book.BaseMastery * 2
            : learningStat >= book.Tier2Threshold ? book.BaseMastery * 3 / 2 : book.BaseMastery;
        // Caps the award at the headroom below 100: 90 existing with an award of 30 yields 10.
        masteryAward = Math.Min(award, 100 - existing);
        if (masteryAward <= 0) return false;
        return true;
    }
}
