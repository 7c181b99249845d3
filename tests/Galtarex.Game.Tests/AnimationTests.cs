/*
 * Checks how UnitClipSelector picks a clip and how CrossBoneRigAdapter poses an actor from the
 * shipped humanoid rig. For AI units the attack phase decides first, then the AI state. For
 * players the two movement values pick run, walk or idle.
 */
using BrileTec.Shared.AI;
using BrileTec.Simulation.Combat;
using CombatCore.Animation;
using Galtarex.Game.Animation;

namespace Galtarex.Game.Tests;

public class AnimationTests
{
    [Fact]
    public void TheSelectorPicksTheAttackOverTheStateAndLocomotionBySpeed()
    {
        // The Preparing attack phase overrides the Chase state, so the preset's slash clip is
        // preferred over run.
        Assert.Equal(new ClipChoice("attack_weapon_slash", "attack", 0.6f),
            UnitClipSelector.Select(AIState.Chase, AttackPhase.Preparing, CombatAnimationPreset.WeaponSlash, 6, 3, 9, 30));
        // In the Steady phase the AI state decides: Chase runs, Retreat walks and Idle stays idle.
        Assert.Equal("run", UnitClipSelector.Select(AIState.Chase, AttackPhase.Steady, default, 0, 0, 0, 50).Preferred);
        Assert.Equal("walk", UnitClipSelector.Select(AIState.Retreat, AttackPhase.Steady, default, 0, 0, 0, 50).Preferred);
        Assert.Equal("idle", UnitClipSelector.Select(AIState.Idle, AttackPhase.Steady, default, 0, 0, 0, 50).Preferred);

        // For players, (3, 4) runs. 0.3 walks but 0.29 is idle, so the walk threshold sits between
        // them. NaN is treated as standing still.
        Assert.Equal("run", UnitClipSelector.SelectForPlayer(3f, 4f, AttackPhase.Steady, default, 0, 0, 0, 50).Preferred);
        Assert.Equal("walk", UnitClipSelector.SelectForPlayer(0.3f, 0f, AttackPhase.Steady, default, 0, 0, 0, 50).Preferred);
        Assert.Equal("idle", UnitClipSelector.SelectForPlayer(0.29f, 0f, AttackPhase.Steady, default, 0, 0, 0, 50).Preferred);
        Assert.Equal("idle", UnitClipSelector.SelectForPlayer(float.NaN, 0f, AttackPhase.Steady, default, 0, 0, 0, 50).Preferred);
    }

    [Fact]
    public void TheShippedRigPosesAUnitFromItsClip()
    {
        // The rig is read from the content folder copied next to the test binaries. A missing file
        // gives null instead of throwing.
        var rig = CrossBoneRigAdapter.TryLoad(Path.Combine(AppContext.BaseDirectory, "content", "rigs", "humanoid.json"));

        Assert.NotNull(rig);
        Assert.Contains("walk", rig.ClipNames);
        // An unknown clip name gives null.
        Assert.Null(rig.TryPose(1, "no_such_clip", 0f, 0.1f));

        var first = rig.TryPose(1, "walk", 0f, 0.25f)!.Select(bone => bone.WorldPosition).ToArray();
        // The same arguments for actor 1 give a different pose the second time, so the result
        // depends on state the adapter keeps per actor between calls.
        var later = rig.TryPose(1, "walk", 0f, 0.25f)!.Select(bone => bone.WorldPosition).ToArray();
        // There is one bone per parent index, and the root comes first with parent -1.
        Assert.Equal(rig.ParentIndices.Count, first.Length);
        Assert.Equal(-1, rig.ParentIndices[0]);
        Assert.NotEqual(first, later);
        // Only actor 1 was posed, so one actor is tracked.
        Assert.Equal(1, rig.TrackedActorCount);

        Assert.Null(CrossBoneRigAdapter.TryLoad(Path.Combine(AppContext.BaseDirectory, "content", "rigs", "missing.json")));
    }
}
