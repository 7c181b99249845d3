using System;
using System.Collections.Generic;
using System.Linq;

namespace BrileTec.Shared.GameData;

/// <summary>
/// Content-owned semantic tags for the procedural 3D presentation layer.
/// Every value either has an authored/default meaning or a conservative
/// fallback.
/// </summary>
public static class ContentVisualTags
{
    /// <summary>
    /// An explicit skill theme wins; otherwise the damage type maps to one of
    /// the same eight semantic themes. Unknown damage types fall back to Neutral.
    /// </summary>
    public static SkillVisualTheme ResolveSkillTheme(
        SkillVisualTheme authored,
        CombatCore.Damage.DamageType damageType) => authored != SkillVisualTheme.Neutral
            ? authored
            : damageType switch
            {
                CombatCore.Damage.DamageType.Fire => SkillVisualTheme.Fire,
                CombatCore.Damage.DamageType.Ice => SkillVisualTheme.Frost,
                CombatCore.Damage.DamageType.Lightning => SkillVisualTheme.Lightning,
                CombatCore.Damage.DamageType.Poison => SkillVisualTheme.Poison,
                CombatCore.Damage.DamageType.Holy => SkillVisualTheme.Holy,
                CombatCore.Damage.DamageType.Shadow => SkillVisualTheme.Shadow,
                CombatCore.Damage.DamageType.Magic => SkillVisualTheme.Arcane,
                _ => SkillVisualTheme.Neutral
            };

    /// <summary>
    /// Item rarity strings map to render tiers. Unknown legacy values remain
    /// plain. This is purely visual.
    /// </summary>
    public static RarityVfxTier ResolveRarityTier(string? rarity) => rarity?.Trim().ToLowerInvariant() switch
    {
        "uncommon" => RarityVfxTier.SubtleTrail,
        "rare" => RarityVfxTier.EmissiveEdge,
        "epic" => RarityVfxTier.AuraShell,
        "legendary" => RarityVfxTier.LegendaryOutline,
        _ => RarityVfxTier.None
    };

    /// <summary>
    /// A quest's authored category is preferred. Otherwise the category is
    /// inferred from the first objective; other objective types remain Orientation.
    /// </summary>
    public static QuestCategory ResolveQuestCategory(
        QuestCategory authored,
        IReadOnlyList<QuestObjectiveDefinition>? objectives)
    {
        // An authored category other than None always wins over the inferred one.
        if (authored != QuestCategory.None) return authored;
        // A null or empty objective list counts as None and resolves to Orientation. Only the
        // first objective is ever inspected.
        var objectiveType = objectives != null && objectives.Count > 0 ? objectives[0].Type : QuestObjectiveType.None;
        return objectiveType switch
        {
            QuestObjectiveType.KillCreature or QuestObjectiveType.KillPlayer => QuestCategory.Combat,
            QuestObjectiveType.CompleteWave => QuestCategory.Combat,
            QuestObjectiveType.CraftRecipe => QuestCategory.Crafting,
            QuestObjectiveType.CollectItem => QuestCategory.Gathering,
            QuestObjectiveType.InteractNpc or QuestObjectiveType.DecisionPoint => QuestCategory.Orientation,
            QuestObjectiveType.ReachLevel => QuestCategory.Prestige,
            _ => QuestCategory.Orientation
        };
    }
}
