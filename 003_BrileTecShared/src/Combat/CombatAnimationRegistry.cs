/*
 * Maps each combat animation preset to the clip that evaluates it, starting with the five built-in
 * clips. Lookups and registrations take the same lock, so custom clips can be added or swapped
 * while other threads resolve presets.
 */
using System;
using System.Collections.Generic;
using CombatCore.Animation;

namespace BrileTec.Shared.Combat;

public static class CombatAnimationRegistry
{
    private static readonly object Sync = new();
    /// <summary>
    /// No entries are ever removed, so the WeaponSlash entry that Resolve falls back to stays
    /// present.
    /// </summary>
    private static readonly Dictionary<CombatAnimationPreset, CombatAnimationClip> Clips = new()
    {
        [CombatAnimationPreset.WeaponForward] = new WeaponForwardAnimationClip(),
        [CombatAnimationPreset.WeaponSlash] = new WeaponSlashAnimationClip(),
        [CombatAnimationPreset.ArcanePulse] = new ArcanePulseAnimationClip(),
        [CombatAnimationPreset.ArcaneBurst] = new ArcaneBurstAnimationClip(),
        [CombatAnimationPreset.UnarmedPunch] = new UnarmedPunchAnimationClip(),
    };

    public static CombatAnimationClip Resolve(CombatAnimationPreset preset)
    {
        lock (Sync)
        {
            return Clips.TryGetValue(preset, out var match) ? match : Clips[CombatAnimationPreset.WeaponSlash];
        }
    }

    /// <summary>
    /// Adds or swaps the clip for its preset. It returns false and leaves the map unchanged when
    /// that preset is already taken and replaceExisting is false.
    /// </summary>
    public static bool RegisterCustomClip(CombatAnimationClip clip, bool replaceExisting = false)
    {
        ArgumentNullException.ThrowIfNull(clip);
        lock (Sync)
        {
            if (!replaceExisting && Clips.ContainsKey(clip.Preset))
            {
                return false;
            }

            Clips[clip.Preset] = clip;
            return true;
        }
    }

    /// <summary>
    /// isTower is checked first, so a tower that is also an agent gets ArcanePulse.
    /// </summary>
    public static CombatAnimationPreset ResolveDefaultPreset(bool isTower, bool isAgent)
    {
        if (isTower)
        {
            return CombatAnimationPreset.ArcanePulse;
        }

        if (isAgent)
        {
            return CombatAnimationPreset.WeaponForward;
        }

        return CombatAnimationPreset.WeaponSlash;
    }
}
