using System.Runtime.CompilerServices;

namespace BrileTec.Shared.GameData;

/// <summary>
/// Skill presentation classification.
///
/// Classes every skill by how it is cast and presented, derived from its
/// <see cref="SkillEffectType"/> and target mode:
/// <list type="bullet">
///   <item><description><b>Area</b> — point-targeted explosions with a radius,
///   web areas, point-targeted meteor rain and self-centred supershock.</description></item>
///   <item><description><b>Projectile</b> — direction-targeted arrows and storm links.</description></item>
///   <item><description><b>Beam</b> — direction-targeted lasers.</description></item>
///   <item><description><b>Mobility</b> — charges, blinks, talon dives and self speed buffs.</description></item>
///   <item><description><b>Toggle / aura</b> — self-targeted toggle auras.</description></item>
///   <item><description><b>Utility</b> — healing and protective areas, other self auras,
///   weapon swaps and taunts.</description></item>
///   <item><description><b>Melee</b> — direction-targeted melee strikes.</description></item>
///   <item><description><b>Armed</b> — the next-plunge empower.</description></item>
///   <item><description><b>Summon</b> — point-targeted undead summons.</description></item>
/// </list>
/// Everything else is Unknown.
/// </summary>
public static class SkillClassification
{
    public static SkillCategory Classify(SkillDefinition? skill)
    {
        if (skill is null)
            return SkillCategory.Unknown;

        // Target-mode flags computed once; each switch arm combines them with the effect type.
        bool directional = skill.TargetMode == SkillTargetMode.Direction;
        // Every directional or point skill is also enemyTargeting, so the extra enemyTargeting
        // checks on Arrow, Laser and StormLink never change their result.
        bool enemyTargeting = skill.TargetMode is SkillTargetMode.Point
            or SkillTargetMode.Direction;
        bool groundTargeted = skill.TargetMode == SkillTargetMode.Point;
        bool selfTargeted = skill.TargetMode == SkillTargetMode.Self;

        // Arms are tried in order, so the first matching guard wins; the toggle Aura arm must stay
        // above the plain self Aura arm, or toggles would fall to Utility.
        return skill.EffectType switch
        {
            // Healing/protective areas are utility.
            SkillEffectType.HealingArea or SkillEffectType.ProtectiveArea => SkillCategory.Utility,
            SkillEffectType.WebArea => SkillCategory.Area,
            SkillEffectType.Explosion when enemyTargeting && groundTargeted && skill.Radius > 0f => SkillCategory.Area,
            SkillEffectType.Arrow when enemyTargeting && directional => SkillCategory.Projectile,
            SkillEffectType.Laser when enemyTargeting && directional => SkillCategory.Beam,
            // Charge dashes and self Speed buffs are mobility.
            SkillEffectType.Charge => SkillCategory.Mobility,
            SkillEffectType.Speed when selfTargeted => SkillCategory.Mobility,
            SkillEffectType.Aura when selfTargeted && skill.IsToggle => SkillCategory.ToggleAura,
            SkillEffectType.Aura when selfTargeted => SkillCategory.Utility,
            SkillEffectType.WeaponSwap => SkillCategory.Utility,
            SkillEffectType.Taunt => SkillCategory.Utility,
            // Melee direction strike.
            SkillEffectType.MeleeStrike when directional => SkillCategory.Melee,
            SkillEffectType.NextPlungeEmpower => SkillCategory.Armed,
            SkillEffectType.StormLink when enemyTargeting && directional => SkillCategory.Projectile,
            SkillEffectType.Blink => SkillCategory.Mobility,
            SkillEffectType.TalonDive => SkillCategory.Mobility,
            SkillEffectType.MeteorRain when groundTargeted => SkillCategory.Area,
            SkillEffectType.Supershock when selfTargeted => SkillCategory.Area,
            SkillEffectType.SummonUndead when groundTargeted => SkillCategory.Summon,
            _ => SkillCategory.Unknown,
        };
    }

    /// <summary>True for categories whose reticle centre is a ground point.</summary>
    public static bool UsesGroundReticle(SkillCategory category) =>
        category == SkillCategory.Area || category == SkillCategory.Summon;

    /// <summary>
    /// True when the skill classifies as Area, Projectile or Beam.
    /// </summary>
    public static bool UsesIndirectPlayerDamage(SkillDefinition? skill)
    {
        // A null skill classifies as Unknown and so returns false.
        var category = Classify(skill);
        return category == SkillCategory.Area
            || category == SkillCategory.Projectile
            || category == SkillCategory.Beam;
    }

    /// <summary>
    /// ToggleAura shows as "Aura", and Unknown or any unlisted value shows as "Skill".
    /// </summary>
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
        _ => "Skill",
    };
}
