/*
 * Decides which equipped item counts as a player's weapon and which players earn credit when a PvE
 * agent dies. The loadout resolver tries the active slot, then Weapon, then Offhand, and accepts
 * only an item whose template has a WeaponType other than None. PveParticipation keeps each
 * player's latest hit tick. Both of its resolvers keep only spawned players in the victim's arena
 * within CreditRadius and return the ids sorted ascending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CombatCore.Attacks;
using BrileTec.Shared.Items;
using BrileTec.Shared.UI;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Components;
using BrileTec.Simulation.Core;
using BrileTec.Shared.Events;

namespace BrileTec.Simulation.Combat;

// ─────────────────────────────── loadout resolver ───────────────────────────────

internal static class PlayerMeleeLoadout
{
    public static bool IsUnarmed(PlayerState player, IItemTemplateProvider? itemDb)
        => !TryResolveActiveWeapon(player, itemDb, out _, out _);

    /// <summary>
    /// Structure damage multiplier of the active weapon's family (unarmed when none resolves):
    /// an axe hits buildings hardest, a bow does nothing to them.
    /// </summary>
    public static float ResolveStructureDamageScale(PlayerState player, IItemTemplateProvider? itemDb)
    {
        // The success flag is ignored because template stays null on failure, so the family
        // catalog receives null for an unarmed player.
        TryResolveActiveWeapon(player, itemDb, out var template, out _);
        return WeaponFamilyCatalog.StructureDamageMultiplier(template);
    }

    /// <summary>
    /// Returns the item template in the player's currently-active weapon slot when one exists.
    /// Falls back to the primary, then the secondary weapon slot when the active slot has no weapon.
    /// Returns false when no weapon is equipped (unarmed).
    /// </summary>
    public static bool TryResolveActiveWeapon(
        PlayerState player,
        IItemTemplateProvider? itemDb,
        out ItemTemplate? template,
        out EquipmentSlot slot)
    {
        // Both outs are set before any early return, so slot reads Weapon on the failure paths.
        template = null;
        slot = EquipmentSlot.Weapon;
        if (player == null) return false;

        var db = itemDb ?? ItemTemplateDatabase.Shared;
        var equipment = player.EquipmentState;
        if (equipment.Slots == null || equipment.Slots.Length == 0) return false;

        // ResolveWeaponSlot returns Weapon when no slot holds a weapon, so the checks below turn
        // that case into false.
        slot = ResolveWeaponSlot(equipment, equipment.ActiveWeaponSlot, db);
        var item = equipment.GetSlot(slot);
        if (item.IsEmpty) return false;
        if (!db.TryGet(item.TemplateId, out var t) || t.WeaponType == WeaponType.None) return false;

        template = t;
        return true;
    }

    private static EquipmentSlot ResolveWeaponSlot(
        EquipmentComponent equipment,
        EquipmentSlot preferredSlot,
        IItemTemplateProvider itemDb)
    {
        if (HasWeaponInSlot(equipment, preferredSlot, itemDb)) return preferredSlot;
        if (preferredSlot != EquipmentSlot.Weapon && HasWeaponInSlot(equipment, EquipmentSlot.Weapon, itemDb))
            return EquipmentSlot.Weapon;
        if (preferredSlot != EquipmentSlot.Offhand && HasWeaponInSlot(equipment, EquipmentSlot.Offhand, itemDb))
            return EquipmentSlot.Offhand;
        return EquipmentSlot.Weapon;
    }

    private static bool HasWeaponInSlot(
        EquipmentComponent equipment,
        EquipmentSlot slot,
        IItemTemplateProvider itemDb)
    {
        // The enum value is range-checked against the slot array before GetSlot, so a slot the
        // array does not cover reads as no weapon.
        if (equipment.Slots == null || (int)slot < 0 || (int)slot >= equipment.Slots.Length) return false;
        var item = equipment.GetSlot(slot);
        return !item.IsEmpty
            && itemDb.TryGet(item.TemplateId, out var t)
            && t.WeaponType != WeaponType.None;
    }
}

// ───────────────────────────── PvE participation ────────────────────────────

internal sealed class PveParticipation
{
    internal const int CreditWindowTicks = 3000;
    internal const float CreditRadius = 40.0f;

    internal readonly record struct Contribution(PlayerState Player, int Tick);
    /// <summary>
    /// Keyed by player id, so repeated hits from one player keep a single entry with the latest
    /// tick.
    /// </summary>
    private readonly Dictionary<int, Contribution> _contributors = new();

    internal IReadOnlyDictionary<int, Contribution> Contributors => _contributors;

    internal void Record(PlayerState player, int tick)
    {
        // Pruning uses the incoming tick, and the long cast keeps the subtraction from
        // overflowing. With tick 5000, an entry at 1500 (gap 3500) is removed, while one at 2000
        // (gap exactly 3000) stays.
        foreach (var entry in _contributors)
        {
            if ((long)tick - entry.Value.Tick > CreditWindowTicks)
                _contributors.Remove(entry.Key);
        }
        _contributors[player.PlayerId] = new Contribution(player, tick);
    }

    internal int[] Resolve(SimulationContext context, AIAgentState victim, int tick) =>
        _contributors.Values
            .Where(entry => tick >= entry.Tick &&
                            (long)tick - entry.Tick <= CreditWindowTicks &&
                            ReferenceEquals(context.GetPlayerIfExists(entry.Player.PlayerId), entry.Player) &&
                            IsNearby(entry.Player, victim))
            .Select(entry => entry.Player.PlayerId)
            .OrderBy(id => id)
            .ToArray();

    internal static int[] ResolveRecipients(SimulationContext context, EntityDiedEvent death, AIAgentState victim)
    {
        // When the death has no explicit credit list and the dead entity is itself a player,
        // nobody is credited.
        if (death.PlayerCreditIds is null && context.GetPlayerIfExists(death.EntityId) is not null)
            return Array.Empty<int>();

        // Without explicit ids, assists plus the killer are used. Assists {7, 3} with killer 3
        // give [7, 3, 3], which Distinct and OrderBy turn into [3, 7] if both players are nearby.
        var ids = death.PlayerCreditIds ?? (death.AssistEntityIds ?? Array.Empty<int>()).Append(death.KillerEntityId);
        return ids.Where(id => id > 0 && context.GetPlayerIfExists(id) is { } player && IsNearby(player, victim))
                  .Distinct()
                  .OrderBy(id => id)
                  .ToArray();
    }

    private static bool IsNearby(PlayerState player, AIAgentState victim)
    {
        // The player's X/Y is compared with the agent's X/Z using the squared distance. dx 24 and
        // dz 32 give 1600, exactly CreditRadius squared, which still counts.
        var dx = player.X - victim.X;
        var dz = player.Y - victim.Z;
        return player.IsSpawned
            && player.ArenaIndex == victim.ArenaIndex
            && (dx * dx) + (dz * dz) <= CreditRadius * CreditRadius;
    }
}
