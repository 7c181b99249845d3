/*
 * Advances each player's mana, energy and mana-block timer by one simulation tick. Update walks
 * every player and skips dead ones. God-mode players get full mana and energy, plus healing when
 * they are out of combat. Other players regenerate at their class's base rates plus the sum of
 * their equipped items' regen stats, scaled by the fixed tick length set in the constructor. Each
 * player's Resources value is read, changed and assigned back before the next player is handled.
 */
using System;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Items;
using BrileTec.Simulation.Core;

namespace BrileTec.Simulation.Systems;

public sealed class ResourceSystem
{
    private readonly GameDataCatalog _data;
    private readonly IItemTemplateProvider _items;
    private readonly float _fixedDeltaSeconds;

    public int Priority => 2;

    public ResourceSystem(GameDataCatalog data, int tickRate = 50, IItemTemplateProvider? itemTemplates = null)
    {
        _data = data ?? throw new ArgumentNullException(nameof(data));
        _items = itemTemplates ?? ItemTemplateDatabase.Shared;
        // Step length in seconds for one tick. A tickRate of 50 gives 0.02; a tickRate of zero or
        // less is treated as 1, which gives a one-second step.
        _fixedDeltaSeconds = 1f / Math.Max(1, tickRate);
    }

    public void Update(SimulationGameTime gameTime, SimulationContext context)
    {
        if (context is null)
        {
            return;
        }

        // The step is always the fixed per-tick value from construction, so the regen rates below
        // are per second.
        var delta = _fixedDeltaSeconds;
        if (delta <= 0f)
        {
            return;
        }

        foreach (var player in context.GetAllPlayers())
        {
            if (!player.IsAlive)
            {
                continue;
            }

            // Creative mode: keep the resource pool topped up and claw back HP
            // slowly outside combat.
            if (player.GodModeActive)
            {
                var godResources = player.Resources;
                godResources.Mana = godResources.MaxMana;
                godResources.Energy = godResources.MaxEnergy;
                godResources.ManaBlockSeconds = 0f;
                player.Resources = godResources;
                player.RunExhaustedLockout = false;
                var godVitals = player.Vitals;
                // The player counts as in combat while the current tick is before
                // GodRegenSuppressedUntilTick, and healing waits until that tick is reached.
                bool inCombat = context.CurrentTick < player.GodRegenSuppressedUntilTick;
                if (!inCombat && godVitals.Health < godVitals.MaxHealth)
                {
                    // Worked example: MaxHealth 500 with a 0.02 s step heals 0.6 per tick, which
                    // is 30 per second.
                    var heal = godVitals.MaxHealth * 0.06f * delta;       // ~6% max HP / sec
                    if (heal > 0f)
                    {
                        player.Vitals = godVitals.Heal(heal);
                    }
                }
                continue;
            }

            // An unknown class id falls back to the Warrior definition. If that is also missing,
            // classDef stays null and only equipment regen applies.
            if (!_data.TryGetClass(player.Progression.ClassId, out var classDef))
            {
                _data.TryGetClass("Warrior", out classDef);
            }

            // Class base regen (per second), then a flat equipment contribution.
            var manaPerSec = 0f;
            var energyPerSec = 0f;
            if (classDef is not null)
            {
                if (classDef.ResourceRegen.TryGetValue("ManaRegen", out var m))
                {
                    manaPerSec = m;
                }

                if (classDef.ResourceRegen.TryGetValue("EnergyRegen", out var e))
                {
                    energyPerSec = e;
                }
            }

            var equipment = player.EquipmentState;
            var equipSlots = equipment.Slots;
            if (equipSlots is not null)
            {
                for (var i = 0; i < equipSlots.Length; i++)
                {
                    var eq = equipSlots[i];
                    // Empty slots and items whose template the provider cannot resolve add nothing
                    // to either rate.
                    if (eq.IsEmpty || !_items.TryGet(eq.TemplateId, out var eqTemplate))
                    {
                        continue;
                    }

                    if (eqTemplate.TryGetStatValue("ManaRegen", out var mReg))
                    {
                        manaPerSec += mReg;
                    }

                    if (eqTemplate.TryGetStatValue("EnergyRegen", out var eReg))
                    {
                        energyPerSec += eReg;
                    }
                }
            }

            var resources = player.Resources;
            // The summed rate may be negative, so the clamp keeps mana within 0..MaxMana. For
            // example, 5 mana per second over a 0.02 s step adds 0.1.
            resources.Mana = Math.Clamp(resources.Mana + manaPerSec * delta, 0f, resources.MaxMana);

            // Energy is gated out entirely for the duration of a Run burst;
            // it resumes as soon as IsRunning clears.
            if (!player.IsRunning)
            {
                resources.Energy = Math.Clamp(resources.Energy + energyPerSec * delta, 0f, resources.MaxEnergy);
            }

            // Mana-block countdown.
            if (resources.ManaBlockSeconds > 0f)
            {
                // Counts down by one step per tick and stops at zero instead of going negative.
                resources.ManaBlockSeconds = Math.Max(0f, resources.ManaBlockSeconds - delta);
            }

            // Assigning the value back is what commits the new mana, energy and timer on the
            // player.
            player.Resources = resources;
        }
    }
}
