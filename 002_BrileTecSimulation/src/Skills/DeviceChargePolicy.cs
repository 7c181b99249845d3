/*
 * Sets the device-charge rules: a player holds at most two charges and regains one every 4.5
 * seconds. The charge, together with an item in equipment slot 8, decides whether a skill runs in
 * its woven or basic form and at what rank. God mode forces the woven form and the learned rank,
 * and keeps the charge full while Advance runs. Spend and Advance normalize the stored charge and
 * timer first, so out-of-range values are clamped before they are used.
 */
using System;
using CombatCore.Skills;
using BrileTec.Shared.GameData;
using BrileTec.Shared.UI;
using BrileTec.Simulation.Components;

namespace BrileTec.Simulation.Skills;

public static class DeviceChargePolicy
{
    public const int MaximumCharge = 2;
    public const float RecoveryIntervalSeconds = 4.5f;
    public const int WovenRankBonus = 0;

    /// <summary>
    /// Slot 8 counts as filled when its item has a positive template id; a null or too-short
    /// equipment array means no loom.
    /// </summary>
    public static bool HasLoom(PlayerState player)
    {
        ItemInstance[]? equipment = player.EquipmentState.Slots;
        const int loomSlot = 8;
        return equipment is not null && loomSlot < equipment.Length
               && equipment[loomSlot].TemplateId > 0;
    }

    public static bool HasLoom(PlayerUIData player)
    {
        EquippedItem[]? equipment = player.Equipment;
        const int loomSlot = 8;
        return equipment is not null && loomSlot < equipment.Length
               && !equipment[loomSlot].IsEmpty;
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a skill is usable in god mode, with a loom and charge
    /// left, or whenever the skill defines a basic form.
    /// </summary>
    public static bool CanUse(SkillDefinition skill, PlayerState player)
    {
        return player.GodModeActive || HasLoom(player) && player.DeviceCharge > 0 ||
            skill.BasicForm is not null;
    }

    public static SkillExecutionForm ExecutionForm(PlayerState player)
        => ExecutionForm(player.DeviceCharge, HasLoom(player), player.GodModeActive);

    public static SkillExecutionForm ExecutionForm(int charge, bool hasLoom,
        bool godMode = false)
    {
        if (godMode) return SkillExecutionForm.Woven;
        return hasLoom && NormalizeCharge(charge) > 0
            ? SkillExecutionForm.Woven : SkillExecutionForm.Basic;
    }

    /// <summary>
    /// Without a loom, regeneration is always allowed; with one, it is allowed only while some
    /// charge remains.
    /// </summary>
    public static bool AllowsPassiveRegeneration(PlayerState player)
        => !HasLoom(player) || player.DeviceCharge > 0;

    public static int NormalizeCharge(int charge) => Math.Clamp(charge, 0, MaximumCharge);

    /// <summary>
    /// The timer is 0 at full charge; otherwise a finite value in (0, 4.5] is kept, and NaN, zero,
    /// negative or too-large values restart the full interval.
    /// </summary>
    public static float NormalizeRecovery(int charge, float remaining)
        => NormalizeCharge(charge) == MaximumCharge ? 0f
           : float.IsFinite(remaining) && remaining > 0f && remaining <= RecoveryIntervalSeconds
             ? remaining : RecoveryIntervalSeconds;

    public static void Normalize(PlayerState player)
    {
        player.DeviceCharge = NormalizeCharge(player.DeviceCharge);
        player.DeviceRecoveryRemainingSeconds = NormalizeRecovery(player.DeviceCharge,
            player.DeviceRecoveryRemainingSeconds);
    }

    public static int EffectiveRank(PlayerState player, int learnedRank)
        => EffectiveRank(learnedRank, player.DeviceCharge, player.GodModeActive,
            HasLoom(player));

    public static int EffectiveRank(int learnedRank, int charge, bool godMode = false,
        bool hasLoom = true)
    {
        // Each missing charge lowers the rank by one, down to a floor of 1: learned rank 4 with
        // one charge gives 3, and learned rank 2 with one charge gives 1.
        int learned = Math.Clamp(learnedRank, 1, 4);
        if (godMode) return learned;
        if (!hasLoom) return 1;
        if (NormalizeCharge(charge) == 0) return 1;
        return Math.Clamp(learned - (MaximumCharge - NormalizeCharge(charge)),
            1, 4);
    }

    /// <summary>
    /// A toggle skill that is already on costs no charge; every other use does.
    /// </summary>
    public static bool ShouldSpend(SkillDefinition skill, in SkillRuntimeState state)
        => !(skill.IsToggle && state.IsToggled);

    public static void Refill(PlayerState player)
    {
        player.DeviceCharge = MaximumCharge;
        player.DeviceRecoveryRemainingSeconds = 0f;
    }

    /// <summary>
    /// Returns whether a charge was actually removed: false in god mode, without a loom, or when
    /// the charge is already zero.
    /// </summary>
    public static bool Spend(PlayerState player)
    {
        Normalize(player);
        if (player.GodModeActive || !HasLoom(player)) return false;
        int before = player.DeviceCharge;
        player.DeviceCharge = Math.Max(0, before - 1);
        player.DeviceRecoveryRemainingSeconds = NormalizeRecovery(player.DeviceCharge,
            player.DeviceRecoveryRemainingSeconds);
        return before != player.DeviceCharge;
    }

    public static bool Advance(PlayerState player, float deltaSeconds)
    {
        // The value is captured before normalizing, so clamping an out-of-range charge also
        // reports as a change.
        int before = player.DeviceCharge;
        Normalize(player);
        if (player.GodModeActive)
        {
            player.DeviceCharge = MaximumCharge;
            player.DeviceRecoveryRemainingSeconds = 0f;
            return before != player.DeviceCharge;
        }
        // A non-finite or non-positive delta, or a full charge, grants no recovery.
        if (!float.IsFinite(deltaSeconds) || deltaSeconds <= 0f || player.DeviceCharge == MaximumCharge)
            return before != player.DeviceCharge;
        float remaining = player.DeviceRecoveryRemainingSeconds - deltaSeconds;
        // Each elapsed interval adds a charge and carries the leftover time forward. For example,
        // at charge 0 with 1.0 s remaining and a delta of 6.0, the timer goes to −0.5 (charge 1)
        // and then to 4.0 (charge 2). The charge is then full, so the timer is set to 0.
        while (remaining <= 0.00001f && player.DeviceCharge < MaximumCharge)
        {
            player.DeviceCharge++;
            remaining += RecoveryIntervalSeconds; // preserve fractional carry
        }
        player.DeviceRecoveryRemainingSeconds = player.DeviceCharge == MaximumCharge
            ? 0f : remaining;
        return before != player.DeviceCharge;
    }
}
