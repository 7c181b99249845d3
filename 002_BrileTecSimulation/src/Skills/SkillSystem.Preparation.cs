/*
 * Checks in a fixed order whether a player may cast the skill in a hotbar slot, and builds the
 * PreparedSkillCast the commit uses. Each failed check returns false with a player-facing message,
 * and rejectReason stays None except for a missing secondary weapon. Tuning is resolved first from
 * the skill's form variant, so the release path and the later checks all see the same range.
 * Effect-specific steps then refine the result: Storm Link picks its cast mode, a weapon swap
 * picks the other slot, a blink moves the target to its landing point, and a Talon Dive may lock a
 * nearby hostile.
 */
using System.Numerics;
using CombatCore.Skills;
using BrileTec.Shared.Combat;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;
using BrileTec.Shared.UI;
using BrileTec.Simulation.Skills.Effects;

namespace BrileTec.Simulation.Skills;

public sealed partial class SkillSystem
{
    /// <summary>
    /// Validates a hotbar cast and resolves everything the commit needs, without changing any
    /// state: the cast path (TryCastSkill, <paramref name="commitCast"/> true) and the readout
    /// (EvaluateCast, false) share it, and only the cast lets an expired Storm Link state be
    /// dropped. Pressing the slot of a running laser channel or Supershock charge is a release,
    /// which skips cost and cooldown. <paramref name="targetSupplied"/> false means the target is
    /// still being chosen, so a Talon Dive locks no creature yet.
    /// </summary>
    private bool TryPrepareSkillCast(
        PlayerState? player,
        int hotbarSlot,
        float targetX,
        float targetY,
        int currentTick,
        bool commitCast,
        out PreparedSkillCast prepared,
        out string? error,
        out SkillCastRejectReason rejectReason,
        bool targetSupplied)
    {
        // Both out values are set before any return, so every early exit leaves an empty prepared
        // cast and no reject reason.
        prepared = default;
        rejectReason = SkillCastRejectReason.None;
        if (player is null || !player.IsSpawned || !player.IsAlive)
        {
            error = "Player is not ready to cast.";
            return false;
        }

        if (hotbarSlot < 0 || hotbarSlot >= player.SkillLoadout.Slots.Length)
        {
            error = "Invalid skill slot.";
            return false;
        }

        var skillId = player.SkillLoadout.Slots[hotbarSlot];
        if (skillId <= 0 || !_data.TryGetSkill(skillId, out var skill))
        {
            error = "No skill is assigned to that slot.";
            return false;
        }

        // A skill that sits in the slot but is missing from SkillStates yields the default state:
        // level 0 and a cooldown tick of 0.
        player.SkillLoadout.SkillStates.TryGetValue(skillId, out var state);
        var godMode = player.GodModeActive;
        var form = DeviceChargePolicy.ExecutionForm(player);
        var resolved = SkillBasicFormDefinition.Resolve(skill, form);
        // The status tier bonus is 0 for the basic form, and the with expression stamps the
        // current form onto the tuning after it is resolved.
        var tuning = ResolvedSkillCastTuning.Resolve(
            resolved,
            DeviceChargePolicy.EffectiveRank(player, state.Level),
            godMode,
            player.Progression.ClassId,
            player.StaffRole >= (byte)BrileTec.Shared.Identity.StaffRole.Admin,
            form == SkillExecutionForm.Basic
                ? 0
                : _statsSystem.ResolveStatusTierBonus(
                    player, StatusFamilyCatalog.Resolve(resolved.StatusEffect)))
            with
        { ExecutionForm = form };
        var targetPoint = ResolveTargetPoint(player, targetX, targetY, tuning.Range);

        // A second press on a running beam or charge releases it.
        var releasesBeam = skill.Channel is not null &&
            player.LaserChannel is { IsActive: true } beam && beam.Slot == hotbarSlot;
        var releasesCharge = skill.EffectType == SkillEffectType.Supershock &&
            player.SupershockCharge.IsChanneling;
        // A release returns before the device, cooldown, weapon, energy and mana checks, with a
        // cost of 0 and no energy flag.
        if (releasesBeam || releasesCharge)
        {
            prepared = new PreparedSkillCast(skill, state, tuning, tuning, 0f, false, godMode,
                targetPoint, 0, StormLinkCastMode.FirstArrow, default, IsRelease: true);
            error = null;
            return true;
        }

        if (!DeviceChargePolicy.CanUse(skill, player))
        {
            error = DeviceChargePolicy.HasLoom(player)
                ? "Your device has no charge left."
                : "This skill needs a device.";
            return false;
        }

        // God mode skips the cooldown check; a cooldown tick equal to currentTick already counts
        // as ready.
        if (!godMode && state.CooldownUntilTick > currentTick)
        {
            error = "That skill is still on cooldown.";
            return false;
        }

        if (!MeetsWeaponRequirement(player, skill.WeaponRequirement))
        {
            error = "That skill needs a different weapon in hand.";
            return false;
        }

        // Under god mode the cost is 0, so the energy check passes for any non-negative energy.
        var cost = godMode ? 0f : ResolveResourceCost(player, skill);
        if (player.Resources.Energy < cost)
        {
            error = "Not enough energy.";
            return false;
        }

        // Only pure mana skills in the basic form are held back while the mana block timer runs; a
        // skill with any energy cost is not.
        if (!godMode && form == SkillExecutionForm.Basic &&
            skill.EnergyCost <= 0f && skill.ManaCost > 0f &&
            player.Resources.ManaBlockSeconds > 0f)
        {
            error = "Your magic sense is still recovering.";
            return false;
        }

        var stormLinkMode = StormLinkCastMode.FirstArrow;
        var continuationTuning = tuning;
        if (skill.EffectType == SkillEffectType.StormLink)
        {
            // removeExpiredState follows commitCast, so the readout path never drops an expired
            // Storm Link state.
            stormLinkMode = _stormLinkSystem.ClassifyCast(player, skill, currentTick, removeExpiredState: commitCast);
            if (stormLinkMode == StormLinkCastMode.Blocked)
            {
                error = "Storm Link is not ready.";
                return false;
            }

            // A recast keeps the fresh tuning when no frozen tuning is found.
            if (stormLinkMode == StormLinkCastMode.Recast &&
                _stormLinkSystem.TryGetRecastTuning(player, skill, currentTick, out var frozen))
                continuationTuning = frozen;
        }

        // Stays default for every effect other than a weapon swap.
        EquipmentSlot targetWeaponSlot = default;
        if (skill.EffectType == SkillEffectType.WeaponSwap)
        {
            // The swap targets whichever weapon is not the active one.
            targetWeaponSlot = player.EquipmentState.ActiveWeaponSlot == EquipmentSlot.Offhand
                ? EquipmentSlot.Weapon
                : EquipmentSlot.Offhand;
            if (!CanExecuteWeaponSwap(player, targetWeaponSlot))
            {
                error = "A secondary weapon is required.";
                rejectReason = SkillCastRejectReason.MissingSecondaryWeapon;
                return false;
            }
        }

        // A blink lands within range, inside the arena and short of the first wall; a landing
        // under the minimum blink distance refuses the cast.
        if (skill.EffectType == SkillEffectType.Blink)
        {
            if (!BlinkEffect.TryResolveDestination(_context, player, new Vector2(targetPoint.X, targetPoint.Z), tuning.Range, out var landing))
            {
                error = "There is no room to blink there.";
                return false;
            }

            // The landing replaces the requested point, with Y set to 0.
            targetPoint = new Vector3(landing.X, 0f, landing.Y);
        }

        // Stays 0, meaning no locked target, unless a target was supplied and a hostile lies
        // within the acquire radius of the target point.
        var talonDiveTargetId = 0;
        if (skill.EffectType == SkillEffectType.TalonDive && targetSupplied &&
            _effectContext.TryAcquireNearestHostile(
                player,
                new Vector2(targetPoint.X, targetPoint.Z),
                TalonDiveEffect.DefaultAcquireRadius,
                out var acquired,
                out _))
        {
            talonDiveTargetId = acquired;
        }

        // The resolved form definition is stored here, while the release path stores the hotbar
        // skill itself; the energy flag comes from the skill's own energy cost, not from the
        // resolved cost.
        prepared = new PreparedSkillCast(
            resolved,
            state,
            tuning,
            continuationTuning,
            cost,
            skill.EnergyCost > 0f,
            godMode,
            targetPoint,
            talonDiveTargetId,
            stormLinkMode,
            targetWeaponSlot);
        error = null;
        return true;
    }
}
