/*
 * Tracks a device charge of up to two that gates skills needing a loom and lowers their effective
 * rank as it drains. Spend takes one charge per cast and Advance restores one per three-second
 * interval. Both normalize the stored charge and countdown first. God mode skips spending, and
 * Advance refills it.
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
    public const float RecoveryIntervalSeconds = 3f;
    public const int WovenRankBonus = 1;
    /// <summary>
    /// The simulation overload treats a positive template id in the loom slot as equipped, while
    /// the UI overload relies on the slot's IsEmpty flag; both bounds-check the slot index first.
    /// </summary>
    public static bool HasLoom(PlayerState player) => player.EquipmentState.Slots is { } slots && (int)EquipmentSlot.Loom < slots.Length
        && slots[(int)EquipmentSlot.Loom].TemplateId > 0;
    public static bool HasLoom(PlayerUIData player) => player.Equipment is { } slots && (int)EquipmentSlot.Loom < slots.Length
        && !slots[(int)EquipmentSlot.Loom].IsEmpty;
    public static bool CanUse(SkillDefinition skill, PlayerState player)
        => !skill.RequiresLoom || player.GodModeActive || HasLoom(player);
    /// <summary>
    /// Without a loom passive regeneration is never blocked, and with one it is allowed only while
    /// some charge remains.
    /// </summary>
    public static bool AllowsPassiveRegeneration(PlayerState player)
        => !HasLoom(player) || player.DeviceCharge > 0;
    public static int NormalizeCharge(int charge) => Math.Clamp(charge, 0, MaximumCharge);
    /// <summary>
    /// A full charge has no countdown (0). Otherwise a finite remaining time in (0, 3] is kept and
    /// anything else restarts at the full 3 seconds, so spending from full after Refill starts a
    /// fresh interval.
    /// </summary>
    public static float NormalizeRecovery(int charge, float remaining) => NormalizeCharge(charge) == MaximumCharge
        ? 0f : float.IsFinite(remaining) && remaining is > 0f and <= RecoveryIntervalSeconds
            ? remaining : RecoveryIntervalSeconds;
    public static void Normalize(PlayerState player)
    {
        player.DeviceCharge = NormalizeCharge(player.DeviceCharge);
        player.DeviceRecoveryRemainingSeconds = NormalizeRecovery(
            player.DeviceCharge, player.DeviceRecoveryRemainingSeconds);
    }
    public static int EffectiveRank(PlayerState player, int learnedRank) => EffectiveRank(
        learnedRank, player.DeviceCharge, player.GodModeActive, HasLoom(player));
    /// <summary>
    /// Each missing charge costs one rank from learned rank plus the bonus, clamped to 1..4; e.g.
    /// learned 3 gives 4 at charge 2 and 2 at charge 0, and learned 4 at full charge gives 5
    /// clamped to 4.
    /// </summary>
    public static int EffectiveRank(int learnedRank, int charge, bool godMode = false, bool hasLoom = true)
    {
        int rank = Math.Clamp(learnedRank, 1, 4);
        if (godMode) return rank;
        if (!hasLoom) return 1;
        int maximum = learnedRank >= 1 ? rank + WovenRankBonus : rank;
        return Math.Clamp(maximum - (MaximumCharge - NormalizeCharge(charge)), 1, 4);
    }
    /// <summary>
    /// Passives never spend, and toggles spend only while not already toggled on.
    /// </summary>
    public static bool ShouldSpend(SkillDefinition skill, in SkillRuntimeState state)
        => skill.EffectType != SkillEffectType.Passive && (!skill.IsToggle || !state.IsToggled);
    public static void Refill(PlayerState player)
    {
        player.DeviceCharge = MaximumCharge;
        player.DeviceRecoveryRemainingSeconds = 0f;
    }
    /// <summary>
    /// Returns true only when a charge was actually removed: false in god mode, without a loom, or
    /// at zero charge.
    /// </summary>
    public static bool Spend(PlayerState player)
    {
        Normalize(player);
        if (player.GodModeActive || !HasLoom(player)) return false;
        int before = player.DeviceCharge;
        player.DeviceCharge = Math.Max(0, before - 1);
        player.DeviceRecoveryRemainingSeconds = NormalizeRecovery(
            player.DeviceCharge, player.DeviceRecoveryRemainingSeconds);
        return before != player.DeviceCharge;
    }
    public static bool Advance(PlayerState player, float deltaSeconds)
    {
        // Captured before Normalize so that a change made by normalization alone is also reported.
        int before = player.DeviceCharge;
        Normalize(player);
        if (player.GodModeActive) { Refill(player); return before != player.DeviceCharge; }
        if (!float.IsFinite(deltaSeconds) || deltaSeconds <= 0f || player.DeviceCharge == MaximumCharge)
            return before != player.DeviceCharge;
        float remaining = player.DeviceRecoveryRemainingSeconds - deltaSeconds;
        // Each crossing of zero grants a charge and adds another interval; e.g. charge 0, 1s
        // remaining, delta 4 gives -3 → charge 1, then 0 → charge 2, after which the full charge
        // stores 0.
        for (; remaining <= 0.00001f && player.DeviceCharge < MaximumCharge;
            remaining += RecoveryIntervalSeconds) player.DeviceCharge++;
        player.DeviceRecoveryRemainingSeconds = player.DeviceCharge == MaximumCharge ? 0f : remaining;
        return before != player.DeviceCharge;
    }
}
