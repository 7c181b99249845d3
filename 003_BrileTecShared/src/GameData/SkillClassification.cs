namespace BrileTec.Shared.GameData;

using CombatCore.Damage;

/// <summary>
/// Classifies a skill by its authored shape.
/// </summary>
public static class SkillClassification
{
    /// <summary>The family a skill belongs to; shapes that match no case are Unknown.</summary>
    public static SkillCategory Classify(SkillDefinition? skill)
    {
        // A null skill is Unknown rather than an error, so callers can pass unresolved lookups.
        if (skill is null)
        {
            return SkillCategory.Unknown;
        }

        // The first matching arm wins, so order matters. The self-only toggle Aura arm must stay
        // above the plain self-only Aura arm, or toggle auras would fall to Utility. Guarded arms
        // do not fall back to another family when their target mode differs. A directed Explosion,
        // a Point Explosion with radius 0, or a Point Arrow all become Unknown, and so get no
        // ground reticle and no indirect-damage flag.
        return skill.EffectType switch
        {
            // A heal and a ward are support zones whatever their authored reach say.
            SkillEffectType.HealingArea or SkillEffectType.ProtectiveArea => SkillCategory.Utility,
            SkillEffectType.WebArea => SkillCategory.Area,
            SkillEffectType.Charge => SkillCategory.Mobility,
            SkillEffectType.Explosion when skill.TargetMode == SkillTargetMode.Point
                                           && skill.Radius > 0f => SkillCategory.Area,
            SkillEffectType.Arrow when skill.TargetMode == SkillTargetMode.Direction =>
                SkillCategory.Projectile,
            SkillEffectType.Laser when skill.TargetMode == SkillTargetMode.Direction =>
                SkillCategory.Beam,
            SkillEffectType.Speed when skill.TargetMode == SkillTargetMode.Self =>
                SkillCategory.Mobility,
            SkillEffectType.Aura when skill.TargetMode == SkillTargetMode.Self
                                      && skill.IsToggle => SkillCategory.ToggleAura,
            SkillEffectType.Aura when skill.TargetMode == SkillTargetMode.Self =>
                SkillCategory.Utility,
            SkillEffectType.WeaponSwap => SkillCategory.Utility,
            SkillEffectType.Taunt => SkillCategory.Utility,
            SkillEffectType.MeleeStrike when skill.TargetMode == SkillTargetMode.Direction =>
                SkillCategory.Melee,
            SkillEffectType.NextPlungeEmpower => SkillCategory.Armed,
            // A directed storm link is a projectile.
            SkillEffectType.StormLink when skill.TargetMode == SkillTargetMode.Direction =>
                SkillCategory.Projectile,
            SkillEffectType.Blink => SkillCategory.Mobility,
            // The divebomb is directional movement first (the pounce) even though it splashes.
            SkillEffectType.TalonDive => SkillCategory.Mobility,
            SkillEffectType.MeteorRain when skill.TargetMode == SkillTargetMode.Point =>
                SkillCategory.Area,
            SkillEffectType.Supershock when skill.TargetMode == SkillTargetMode.Self =>
                SkillCategory.Area,
            // A summon lands where the tool points, so it keeps a ground reticle.
            SkillEffectType.SummonUndead when skill.TargetMode == SkillTargetMode.Point =>
                SkillCategory.Summon,
            _ => SkillCategory.Unknown
        };
    }

    /// <summary>Whether a confirmed cast waits on a ground reticle placement.</summary>
    public static bool UsesGroundReticle(SkillCategory category) =>
        category is SkillCategory.Area or SkillCategory.Summon;

    /// <summary>
    /// Whether the skill deals indirect damage a player could be hit by: the area, projectile
    /// and beam families.
    /// </summary>
    public static bool UsesIndirectPlayerDamage(SkillDefinition? skill)
    {
        // Null and Unknown skills count as dealing no indirect damage.
        SkillCategory category = Classify(skill);
        // Mobility is excluded even for TalonDive, which splashes. Summon is excluded even though
        // it uses a ground reticle.
        return category is SkillCategory.Area or SkillCategory.Projectile
                                  or SkillCategory.Beam;
    }

    /// <summary>Human-readable family name for logs and the reticle.</summary>
    public static string DisplayName(SkillCategory category) => category switch
    {
        SkillCategory.Area => "Area",
        SkillCategory.Projectile => "Projectile",
        SkillCategory.Beam => "Beam",
        SkillCategory.Mobility => "Mobility",
        SkillCategory.ToggleAura => "Aura",
        SkillCategory.Utility => "Utility",
        SkillCategory.Melee => "Melee",
        SkillCategory.Armed => "Armed",
        SkillCategory.Summon => "Summon",
        _ => "Skill"
    };
}
