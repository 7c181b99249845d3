/*
 * Each tick, goes through every spawned player and clears admin-bound items from their inventory
 * slots. It also clears them from equipment slots, unless GodModeBypass reports the player as
 * active. Each slot's template id is looked up in the item catalogue, and templates missing from
 * it are left alone. When anything is removed, the changed state is stamped with the current tick
 * and written back to the player. Then, in that order, the weapon-swap loadout is normalized (only
 * if equipment changed), stats are recalculated and both UI slot projections are refreshed.
 */
using System;
using System.Runtime.CompilerServices;
using BrileTec.Shared.Items;
using BrileTec.Shared.UI;
using BrileTec.Simulation.Components;
using BrileTec.Simulation.Core;

namespace BrileTec.Simulation.Systems;

public sealed class AdminBoundItemSystem
{
    private readonly IItemTemplateProvider _itemDb;
    private readonly EquipmentSystem _equipment;
    private readonly StatsSystem _stats;

    public AdminBoundItemSystem(IItemTemplateProvider itemDb, EquipmentSystem equipment, StatsSystem stats)
    {
        // A null provider falls back to the shared template database instead of throwing, while
        // the equipment and stats systems are required.
        _itemDb = itemDb ?? ItemTemplateDatabase.Shared;
        _equipment = equipment ?? throw new ArgumentNullException(nameof(equipment));
        _stats = stats ?? throw new ArgumentNullException(nameof(stats));
    }

    public void Update(SimulationContext context)
    {
        if (context == null)
            return;

        int tick = context.CurrentTick;
        foreach (var player in context.GetAllPlayers())
        {
            if (player == null || !player.IsSpawned)
                continue;

            // The bypass only spares equipped items; admin-bound items in the inventory are
            // removed even for players it covers.
            bool staffOverride = GodModeBypass.IsActive(player);
            bool changed = false;

            var inventory = player.InventoryState;
            if (inventory.Slots != null)
            {
                for (int i = 0; i < inventory.Slots.Length; i++)
                {
                    if (!inventory.Slots[i].IsEmpty &&
                        _itemDb.TryGet(inventory.Slots[i].TemplateId, out var template) &&
                        template.AdminBound)
                    {
                        inventory.Slots[i].Clear();
                        changed = true;
                    }
                }
                if (changed)
                {
                    // The tick stamp and write-back happen only when at least one slot was
                    // cleared, so untouched players keep their previous LastMutatedTick.
                    inventory.LastMutatedTick = tick;
                    player.InventoryState = inventory;
                }
            }

            bool equipmentChanged = false;
            if (!staffOverride)
            {
                var equipment = player.EquipmentState;
                if (equipment.Slots != null)
                {
                    for (int i = 0; i < equipment.Slots.Length; i++)
                    {
                        if (!equipment.Slots[i].IsEmpty &&
                            _itemDb.TryGet(equipment.Slots[i].TemplateId, out var template) &&
                            template.AdminBound)
                        {
                            equipment.Slots[i].Clear();
                            equipmentChanged = true;
                        }
                    }
                    if (equipmentChanged)
                    {
                        equipment.LastMutatedTick = tick;
                        player.EquipmentState = equipment;
                    }
                }
            }

            if (!changed && !equipmentChanged)
                continue;

            // Loadout normalization runs only when equipment was cleared, and it comes before the
            // stat recalculation and UI projections.
            if (equipmentChanged)
                _equipment.NormalizeWeaponSwapLoadout(player, tick);
            _stats.RecalculatePlayerStats(player, tick);
            player.ProjectInventoryToUiSlots();
            player.ProjectEquipmentToUiSlots();
        }
    }
}
