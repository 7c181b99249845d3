using System;
using System.Collections.Generic;
using CombatCore.Status;

namespace BrileTec.Shared.GameData;

/// <summary>An enemy skill effect and its target mode, as listed in the capability manifest.</summary>
public sealed record EnemySkillEffectCapability(SkillEffectType EffectType, SkillTargetMode TargetMode);

/// <summary>
/// Record equality compares Effects and StatusEffects by reference, not by their contents.
/// </summary>
public sealed record EnemySkillCapabilityManifest(
    int Version,
    int MaximumSlots,
    int MaximumRank,
    string ResourcePolicy,
    float RecoverySeconds,
    IReadOnlyList<EnemySkillEffectCapability> Effects,
    IReadOnlyList<StatusEffectType> StatusEffects);
