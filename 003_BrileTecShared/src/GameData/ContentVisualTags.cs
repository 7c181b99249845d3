/*
 * Turns authored content tags into visual and quest categories, filling in a value only when the
 * author left a neutral, blank or unspecified one.
 */
using System.Collections.Generic;
using CombatCore.Damage;

namespace BrileTec.Shared.GameData;

/// <summary>
/// Lightweight sourcing authorities for additive content visuals. These helpers normalize serialized
/// tags but never choose colors or effect quality.
/// </summary>
public static class ContentVisualTags
{
    /// <summary>
    /// Any authored theme other than Neutral is returned unchanged; only Neutral is inferred from
    /// the damage type. So Neutral with Cold gives Frost, while Fire with Cold stays Fire.
    /// </summary>
    public static SkillVisualTheme ResolveSkillTheme(SkillVisualTheme authored, DamageType damageType) =>
        authored switch
        {
            SkillVisualTheme.Neutral => damageType switch
            {
                DamageType.Fire => SkillVisualTheme.Fire,
                DamageType.Cold => SkillVisualTheme.Frost,
                DamageType.Lightning => SkillVisualTheme.Lightning,
                DamageType.Poison => SkillVisualTheme.Poison,
                DamageType.Holy => SkillVisualTheme.Holy,
                DamageType.Necrotic => SkillVisualTheme.Shadow,
                DamageType.Arcane => SkillVisualTheme.Arcane,
                _ => SkillVisualTheme.Neutral,
            },
            _ => authored,
        };

    /// <summary>
    /// Case and surrounding spaces are ignored, so " Rare " gives EmissiveEdge; null, empty and
    /// unlisted names such as "common" fall to None.
    /// </summary>
    public static RarityVfxTier ResolveRarityTier(string? rarity) => rarity?.Trim().ToLowerInvariant() switch
    {
        "uncommon" => RarityVfxTier.SubtleTrail,
        "rare" => RarityVfxTier.EmissiveEdge,
        "epic" => RarityVfxTier.AuraShell,
        "legendary" => RarityVfxTier.LegendaryOutline,
        _ => RarityVfxTier.None,
    };

    public static QuestCategory ResolveQuestCategory(
        QuestCategory authored,
        IReadOnlyList<QuestObjectiveDefinition>? objectives)
    {
        // An explicit category always wins, even when the objectives suggest another.
        if (authored != QuestCategory.Unspecified)
        {
            return authored;
        }

        // Only the first objective decides; a null or empty list yields None, which the default
        // arm maps to Orientation.
        var primaryObjective = objectives is { Count: > 0 }
            ? objectives[0].Type
            : QuestObjectiveType.None;

        return primaryObjective switch
        {
            QuestObjectiveType.KillCreature or QuestObjectiveType.KillPlayer
                or QuestObjectiveType.CompleteWave => QuestCategory.Combat,
            QuestObjectiveType.CraftRecipe => QuestCategory.Crafting,
            QuestObjectiveType.CollectItem => QuestCategory.Gathering,
            QuestObjectiveType.InteractNpc or QuestObjectiveType.DecisionPoint => QuestCategory.Orientation,
            QuestObjectiveType.ReachLevel => QuestCategory.Prestige,
            _ => QuestCategory.Orientation,
        };
    }
}
