/*
 * Checks that the combat animation registry returns a clip carrying the requested preset, whose
 * mid-strike frame keeps its width within six percent of 1, and that WeaponCleave falls back to
 * the slash clip.
 */
using BrileTec.Shared.Combat;
using CombatCore.Animation;

namespace BrileTec.Shared.Tests;

public class CombatTests
{
    [Fact]
    public void RegistryResolvesPresetsToClipsAndFallsBackToSlash()
    {
        var pulse = CombatAnimationRegistry.Resolve(CombatAnimationPreset.ArcanePulse);
        var frame = pulse.Evaluate(AttackTelegraphStage.Strike, 0.5f, 0.5f, 0.5f);

        Assert.Equal(CombatAnimationPreset.ArcanePulse, pulse.Preset);
        Assert.InRange(frame.WidthScale, 0.94f, 1.06f);
        Assert.Equal(CombatAnimationPreset.WeaponSlash, CombatAnimationRegistry.Resolve(CombatAnimationPreset.WeaponCleave).Preset);
    }
}
