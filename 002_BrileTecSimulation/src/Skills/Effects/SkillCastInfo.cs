/*
 * Holds the immutable values fixed at cast time that are passed by in to each skill effect. These
 * are the target point, the locked direction and target id, the tuning for the cast and for its
 * continuation, the animation preset and the weapon slot. Power, Radius, Range and Level read
 * straight through Tuning, so they always match it.
 */
using CombatCore.Animation;
using BrileTec.Shared.GameData;
using BrileTec.Shared.UI;

namespace BrileTec.Simulation.Skills.Effects;

public readonly struct SkillCastInfo
{
    public SkillCastInfo(
        float targetCenterX,
        float targetCenterZ,
        float lockedDirX,
        float lockedDirY,
        int lockedTargetId,
        ResolvedSkillCastTuning tuning,
        ResolvedSkillCastTuning continuationTuning,
        CombatAnimationPreset animationPreset,
        EquipmentSlot targetWeaponSlot)
    {
        // The target center lies on the ground plane, and effects read it as Vector2(X, Z) or
        // Vector3(X, 0, Z).
        TargetCenterX = targetCenterX;
        TargetCenterZ = targetCenterZ;
        LockedDirX = lockedDirX;
        LockedDirY = lockedDirY;
        LockedTargetId = lockedTargetId;
        Tuning = tuning;
        ContinuationTuning = continuationTuning;
        AnimationPreset = animationPreset;
        TargetWeaponSlot = targetWeaponSlot;
    }

    public float TargetCenterX { get; }
    public float TargetCenterZ { get; }
    public float LockedDirX { get; }
    public float LockedDirY { get; }
    public int LockedTargetId { get; }
    public ResolvedSkillCastTuning Tuning { get; }
    public ResolvedSkillCastTuning ContinuationTuning { get; }
    /// <summary>
    /// Level maps to the tuning's effective rank rather than a stored value.
    /// </summary>
    public float Power => Tuning.Power;
    public float Radius => Tuning.Radius;
    public float Range => Tuning.Range;
    public int Level => Tuning.EffectiveRank;
    public CombatAnimationPreset AnimationPreset { get; }
    public EquipmentSlot TargetWeaponSlot { get; }
}

internal readonly record struct LineHitResult(int EntityId, float ProjectedDistance);
