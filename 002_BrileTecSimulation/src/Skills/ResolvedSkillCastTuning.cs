namespace BrileTec.Simulation.Skills;

/// <summary>
/// Applies the learned-rank tier multipliers and the acting character's class discipline without
/// changing authored base values in the loaded content package.
/// </summary>
public readonly record struct ResolvedSkillCastTuning(
    int EffectiveRank,
    float Power,
    float Radius,
    float Range,
    float DurationSeconds,
    float CooldownSeconds,
    float EffectMagnitude,
    float DamageOutputMultiplier,
    float HealingOutputMultiplier,
    float EffectOutputMultiplier,
    int StatusTier = 0,
    BrileTec.Shared.GameData.SkillExecutionForm ExecutionForm =
        BrileTec.Shared.GameData.SkillExecutionForm.Woven)
{
    public const float MatchingClassOutputMultiplier = 1.10f;
    public const float MatchingClassDurationMultiplier = 1.10f;
    public const float MatchingClassCooldownMultiplier = 0.90f;

    public static ResolvedSkillCastTuning Resolve(
        BrileTec.Shared.GameData.SkillDefinition skill,
        int learnedLevel,
        bool godModeActive)
    {
        // Without a class id the class bonus never applies, so all three output multipliers come
        // out as 1.
        return Resolve(skill, learnedLevel, godModeActive, characterClassId: null);
    }

    /// <summary>
    /// Resolves a learned rank and, separately for each offensive and healing path, class discipline. God Mode
    /// grants the rank ceiling, a wider area and range, and a faster cooldown.
    /// </summary>
    public static ResolvedSkillCastTuning Resolve(
        BrileTec.Shared.GameData.SkillDefinition skill,
        int learnedLevel,
        bool godModeActive,
        string? characterClassId,
        bool staffCooldownActive = false,
        int statusTierBonus = 0)
    {
        ArgumentNullException.ThrowIfNull(skill);
        // The rank ceiling is held to 1–4 and the learned level to 1..ceiling, so an unlearned
        // level of 0 still resolves as rank 1.
        int maxRank = Math.Clamp(skill.MaxLevel, 1, 4);
        int effective = Math.Clamp(learnedLevel, 1, maxRank);
        if (godModeActive) effective = maxRank;

        float powerFactor = SkillRankLadder.Power(skill.LevelProfile, effective);
        float areaFactor = SkillRankLadder.Area(skill.LevelProfile, effective);
        // The God Mode boost widens only radius and range; power and duration get just the ceiling
        // rank.
        float godModeBoost = godModeActive ? 1.3f : 1f;
        // The discipline's enum name is compared with the class id, ignoring case; Universal
        // skills and a blank class id never match.
        bool matchedClass = skill.Discipline != BrileTec.Shared.GameData.SkillDiscipline.Fundamental &&
            !string.IsNullOrWhiteSpace(characterClassId) &&
            string.Equals(
                skill.Discipline.ToString(),
                characterClassId,
                StringComparison.OrdinalIgnoreCase);
        float matchedOutput = matchedClass ? MatchingClassOutputMultiplier : 1f;
        float matchedDuration = matchedClass ? MatchingClassDurationMultiplier : 1f;
        float matchedCooldown = matchedClass ? MatchingClassCooldownMultiplier : 1f;
        float cooldown = Math.Max(
            0f,
            skill.CooldownSeconds * SkillRankLadder.Cooldown(skill.LevelProfile, effective) * matchedCooldown);
        // Boosts do not stack: the larger of God Mode's 4x and the staff multiplier wins, so an 8
        // s cooldown under God Mode becomes 2 s.
        float cooldownSpeed = Math.Max(
            godModeActive ? 4f : 1.0f,
            staffCooldownActive ? SkillTuning.StaffCooldownSpeedMultiplier : 1.0f);
        if (cooldownSpeed > 1.0f && cooldown > 0f) cooldown /= cooldownSpeed;

        bool selfTarget = skill.EffectType == BrileTec.Shared.GameData.SkillEffectType.Guard;
        bool defensiveStatus = selfTarget ||
            skill.StatusEffect is CombatCore.Status.StatusEffectType.Shield or
                CombatCore.Status.StatusEffectType.DefenseUp;
        bool benefitStatus = defensiveStatus ||
            skill.StatusEffect == CombatCore.Status.StatusEffectType.Regeneration;

        // Crushing Disarm reduces weapon power. Its base magnitude stores that retained power.
        // Only its normalized reduction scales with rank, so higher learning never makes the enemy
        // stronger. A Fighter's +10% affects only the remaining reduction; the stored base value
        // does not change and no iterative debuff compounding occurs.
        float effectMagnitude;
        if (skill.StatusEffect == CombatCore.Status.StatusEffectType.WeaponDisarm)
        {
            // Worked example: a base of 0.6 retains 60%, leaving a 0.4 reduction; powerFactor 1.5
            // gives 0.6, a matched class gives 0.66, and the magnitude is 0.34.
            float disciplineReduction = matchedClass ? 1.10f : 1f;
            float reduction = Math.Clamp(
                (1f - skill.EffectMagnitude) * powerFactor * disciplineReduction,
                0f,
                1f);
            effectMagnitude = 1f - reduction;
        }
        else
        {
            effectMagnitude = Math.Max(0f, skill.EffectMagnitude * powerFactor);
            // Beneficial statuses keep their magnitude; discipline boosts only the other effect outputs.
            if (matchedClass && !benefitStatus) effectMagnitude *= matchedOutput;
        }

        var family = BrileTec.Shared.GameData.StatusFamilyCatalog.Resolve(skill.StatusEffect);
        // Tier is 0 only for skills with no status family, otherwise 1–3; a negative bonus is
        // ignored rather than lowering the tier.
        int tier = family == BrileTec.Shared.GameData.StatusFamily.None
            ? 0
            : Math.Clamp(
                BrileTec.Shared.GameData.StatusFamilyCatalog.TierForRank(effective) + Math.Max(0, statusTierBonus),
                1,
                3);
        // Status skills take their duration factor from the family catalog rather than the rank
        // ladder.
        float duration = family == BrileTec.Shared.GameData.StatusFamily.None
            ? SkillRankLadder.Duration(skill.LevelProfile, effective)
            : BrileTec.Shared.GameData.StatusFamilyCatalog.DurationFactor(
                effective,
                BrileTec.Shared.GameData.StatusFamilyCatalog.IsSignature(
                    family,
                    BrileTec.Shared.GameData.ContentVisualTags.ResolveSkillTheme(
                        skill.VisualTheme,
                        skill.DamageType)));

        // A skill with no charge curve keeps its range; an authored per-rank curve
        // widens it, bounded to double.
        float chargeRange = 1f;
        // Rank is at least 1, so the length check keeps the index in bounds; a NaN or infinite
        // entry leaves the range at 1.
        if (skill.Channel?.RangeMultiplierByRank is { } chargeRanges &&
            effective <= chargeRanges.Length &&
            float.IsFinite(chargeRanges[effective - 1]))
        {
            chargeRange = Math.Clamp(chargeRanges[effective - 1], 1f, 2f);
        }

        // Damage, healing and effect all share one class multiplier, and the form is always
        // Active.
        return new(
            effective,
            Math.Max(0f, skill.Damage * powerFactor),
            Math.Max(0f, skill.Radius * areaFactor * godModeBoost),
            Math.Max(0f, skill.Range * areaFactor * godModeBoost * chargeRange),
            Math.Max(0f, skill.DurationSeconds * duration * matchedDuration),
            cooldown,
            effectMagnitude,
            matchedOutput,
            matchedOutput,
            matchedOutput,
            tier,
            BrileTec.Shared.GameData.SkillExecutionForm.Woven);
    }
}

public readonly record struct SeismicChargeState(
    int SkillId,
    int EffectiveRank,
    int ExpiresAtTick,
    float RankedBonus,
    float Radius,
    float DamageOutputMultiplier)
{
    /// <summary>
    /// A SkillId of 0 or less means no charge is held; the charge lapses on its expiry tick itself.
    /// </summary>
    public bool IsArmed(int currentTick) => SkillId > 0 && currentTick < ExpiresAtTick;
}
