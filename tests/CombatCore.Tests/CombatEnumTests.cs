/*
 * Guards enum value ranges that must fit packed event bits, the buff, debuff and damage-over-time
 * helpers on status effect types, and chosen values of skill rank scaling and mastery thresholds.
 */
using CombatCore.Damage;
using CombatCore.Skills;
using CombatCore.Status;

namespace CombatCore.Tests;

public class CombatEnumTests
{
    [Fact]
    public void ValuesThatTravelFitTheirEventBits()
    {
        // SimulationEventPayload packs DamageType into 4 bits and DamageImpactProfile into 3.
        Assert.All(Enum.GetValues<DamageType>(), value => Assert.InRange((int)value, 0, 0xF));
        // Three bits hold values 0 to 7.
        Assert.All(Enum.GetValues<DamageImpactProfile>(), value => Assert.InRange((int)value, 0, 0x7));
    }

    [Fact]
    public void OtherNamesOfBurnStillTickAsDamageOverTime()
    {
        Assert.True(StatusEffectType.Burning.IsDamageOverTime());
        Assert.True(StatusEffectType.Poisoned.IsDebuff());
        Assert.True(StatusEffectType.Regeneration.IsBuff());
        Assert.False(StatusEffectType.Regeneration.IsDamageOverTime());
    }

    [Fact]
    public void RankScalingFollowsTheLadderAndClampsRanks()
    {
        // Exact float equality is used, so these scaling results must come out as exactly these
        // literals.
        Assert.Equal(1.92f, SkillLevelScaling.Power(SkillLevelProfile.Offensive, 9));
        Assert.Equal(1f, SkillLevelScaling.Power(SkillLevelProfile.Survival, 4));
        Assert.Equal(1.24f, SkillLevelScaling.Duration(SkillLevelProfile.Utility, 3));
        Assert.Equal(1f, SkillLevelScaling.Cooldown(SkillLevelProfile.Sustain, 4));
        Assert.Equal(0.97f, SkillLevelScaling.Cooldown(SkillLevelProfile.Offensive, 2));
        Assert.Equal(1f, SkillLevelScaling.Area(SkillLevelProfile.Offensive, 0));
        Assert.Equal(25, SkillProgressionCurve.GetMasteryThreshold(1));
        Assert.Equal(100, SkillProgressionCurve.GetMasteryThreshold(7));
    }
}
