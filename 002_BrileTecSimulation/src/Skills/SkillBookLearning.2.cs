/*
 * Checks whether a player may read a skill manual and, if so, how much Mastery it would grant,
 * without changing any state. Checks run in a fixed order and the first failure returns false with
 * a player-facing error message. The award grows with the player's learning stat across the book's
 * three tiers and is capped so Mastery never goes above 100.
 */
using BrileTec.Shared.GameData;
using BrileTec.Shared.Items;
using BrileTec.Simulation.Systems;

namespace BrileTec.Simulation.Skills;

internal static class SkillBookLearning
{
    public static bool TryPreview(
        GameDataCatalog data,
        StatsSystem statsSystem,
        PlayerState player,
        SkillBookSpec book,
        out SkillDefinition skill,
        out float learningStat,
        out int masteryAward,
        out string error)
    {
        // The out values are reset first, so every failure path leaves them at their defaults.
        skill = null!;
        learningStat = 0f;
        masteryAward = 0;
        error = null!;
        if (player.GodModeActive)
        {
            error = "Skill manuals cannot be read in God Mode.";
            return false;
        }
        if (string.IsNullOrWhiteSpace(player.Progression.ClassId) ||
            !data.TryGetClass(player.Progression.ClassId, out ClassDefinition _))
        {
            error = "Choose a class before reading skill manuals.";
            return false;
        }
        if (book.SkillId <= 0 || !data.TryGetSkill(book.SkillId, out skill) || skill == null)
        {
            error = "This manual references an unknown skill.";
            return false;
        }
        int currentMastery = player.SkillLoadout.SkillStates.TryGetValue(book.SkillId, out BrileTec.Simulation.Skills.SkillRuntimeState state)
            ? state.MasteryPoints
            : 0;
        if (currentMastery >= 100)
        {
            error = "Skill is already at maximum Mastery.";
            return false;
        }
        // The tiers must not decrease, so the tier comparisons below pick the highest tier the
        // stat reaches.
        if (book.BaseMastery <= 0 ||
            book.Tier1Threshold < 0 ||
            book.Tier2Threshold < book.Tier1Threshold ||
            book.Tier3Threshold < book.Tier2Threshold)
        {
            error = "This skill manual has invalid requirements.";
            return false;
        }
        learningStat = statsSystem.ResolveLearningStat(player, book.RequirementStat);
        if (learningStat < book.Tier1Threshold)
        {
            error = $"{book.RequirementStat} {book.Tier1Threshold} is required.";
            return false;
        }
        // Tier 3 doubles BaseMastery, tier 2 multiplies it by 1.5 with integer division (15 gives
        // 22), and otherwise the base value applies.
        int rawAward = learningStat >= book.Tier3Threshold
            ? book.BaseMastery * 2
            : learningStat >= book.Tier2Threshold
                ? book.BaseMastery * 3 / 2
                : book.BaseMastery;
        // The award is capped at the Mastery still missing. For example, a player at 90 with a raw
        // award of 40 receives 10.
        masteryAward = Math.Min(rawAward, 100 - currentMastery);
        return masteryAward > 0;
    }
}
