/*
 * Advances resources by one fixed step per call for every agent and player in a SimulationContext,
 * deriving the step from the tick rate rather than from the game time passed in. Agents get
 * limb-injury progression, mana regeneration from their trait state, and slow healing when their
 * Defence trait is tier II or higher. Players also get their stats recalculated through a private
 * StatsSystem when their missing-limb mask changes, or when device charge advances while an aura
 * is on. God mode refills resources and heals directly. Other players regenerate mana and energy
 * from their class definition plus usable equipped items.
 */
using System;
using System.Numerics;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Skills;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Items;
using BrileTec.Shared.Events;
using BrileTec.Shared.Networking;
using BrileTec.Shared.UI;
using BrileTec.Simulation.Components;
using CombatStats = BrileTec.Simulation.Combat;

namespace BrileTec.Simulation.Systems;

/// <summary>
/// Immutable bundle of resolved player values: combat stats, movement tuning, resource maxima, and
/// the windup, strike and recovery phase lengths in ticks.
/// </summary>
public readonly record struct ResolvedPlayerStats(
    CombatStats.CombatStatsComponent CombatStats,
    float MoveSpeed,
    float Acceleration,
    float Friction,
    float MaxHealth,
    float MaxMana,
    float MaxEnergy,
    int WindupTicks,
    int StrikeTicks,
    int RecoveryTicks);

public sealed class ResourceSystem
{
    private readonly GameDataCatalog _data;
    private readonly IItemTemplateProvider _items;
    /// <summary>
    /// Seconds per simulation tick: a tickRate of 50 gives 0.02, and a tickRate of 0 or below is
    /// raised to 1, giving a step of 1 second.
    /// </summary>
    private readonly float _fixedDeltaSeconds;
    /// <summary>
    /// A separate StatsSystem instance, used here only to recalculate player stats after injury or
    /// aura changes.
    /// </summary>
    private readonly StatsSystem _injuryStats;

    public ResourceSystem(GameDataCatalog data, int tickRate = 50, IItemTemplateProvider? itemTemplates = null)
    {
        _data = data ?? throw new ArgumentNullException(nameof(data));
        _items = itemTemplates ?? ItemTemplateDatabase.Shared;
        // AI/player/enemy regeneration scales with the actual simulation
        // cadence rather than assuming a fixed tick rate.
        _fixedDeltaSeconds = 1f / Math.Max(1, tickRate);
        _injuryStats = new StatsSystem(_data, _items, tickRate);
    }

    /// <summary>
    /// The gameTime argument is not read, so each call advances regeneration by exactly one fixed
    /// step; calling it more than once per tick regenerates faster.
    /// </summary>
    public void Update(SimulationGameTime gameTime, SimulationContext context)
    {
        if (context is null)
        {
            return;
        }

        var deltaSeconds = _fixedDeltaSeconds;
        if (deltaSeconds <= 0f)
        {
            return;
        }

        foreach (var agent in context.GetAllAgents())
        {
            // Injury progression runs before the alive checks, so dead agents still have their
            // limb injuries advanced.
            LimbInjuryRuntime.Advance(agent, context.CurrentTick);
            if (!agent.IsAlive)
            {
                continue;
            }

            if (agent.Vitals.IsDead)
            {
                continue;
            }

            var traitState = agent.TraitState;
            // Mana stays within 0 to MaximumMana; with ManaRegeneration 5 and a 0.02 s step, an
            // agent gains 0.1 mana per tick.
            traitState.Mana = Math.Clamp(
                traitState.Mana + (traitState.ManaRegeneration * deltaSeconds),
                0f,
                traitState.MaximumMana);
            if (agent.Traits.Defence >= BrileTec.Shared.Combat.TraitTier.II)
            {
                // Heals 0.15% of max health per second: at 1000 max health and a 0.02 s step, that
                // is 0.3 health per tick.
                LimbInjuryRuntime.Heal(agent, agent.Vitals.MaxHealth * 0.0015f * deltaSeconds);
            }
        }

        foreach (var player in context.GetAllPlayers())
        {
            LimbInjuryRuntime.Advance(player, context.CurrentTick);
            // AppliedEquipmentMask records the missing-limb mask that stats were last recalculated
            // for, so syncing it afterwards limits recalculation to one per change; this runs even
            // for dead players.
            if (player.Injuries.AppliedEquipmentMask != player.Injuries.MissingMask)
            {
                _injuryStats.RecalculatePlayerStats(player, context.CurrentTick);
                player.Injuries.AppliedEquipmentMask = player.Injuries.MissingMask;
            }
            if (!player.IsAlive)
            {
                continue;
            }

            // Device charge advances for every living player, but stats are recalculated only when
            // Advance returns true and an aura is active.
            if (DeviceChargePolicy.Advance(player, deltaSeconds) && player.AuraActive)
            {
                _injuryStats.RecalculatePlayerStats(player, context.CurrentTick);
            }

            // God mode bypasses class and equipment regeneration: mana and energy are pinned at
            // their maxima, the block timer and run lockout are cleared, and healing runs at 6% of
            // max health per second.
            if (player.GodModeActive)
            {
                var resources = player.Resources;
                resources.Mana = resources.MaxMana;
                resources.Energy = resources.MaxEnergy;
                resources.ManaBlockSeconds = 0f;
                player.Resources = resources;
                player.RunExhaustedLockout = false;
                var godVitals = player.Vitals;
                // Gating is intentionally separated from regeneration: no
                // healing happens until the suppression tick has passed.
                var healingSuppressed = context.CurrentTick < player.GodRegenSuppressedUntilTick;
                if (!healingSuppressed && godVitals.Health < godVitals.MaxHealth)
                {
                    // At 1000 max health and a 0.02 s step, this restores 1.2 health per tick.
                    var restored = godVitals.MaxHealth * 0.06f * deltaSeconds;
                    if (restored > 0f)
                    {
                        LimbInjuryRuntime.Heal(player, restored);
                    }
                }
                continue;
            }

            // An unknown class id falls back to the Warrior definition; if that is missing too,
            // class regeneration stays zero and only equipment contributes.
            if (!_data.TryGetClass(player.Progression.ClassId, out var classDef))
            {
                _data.TryGetClass("Warrior", out classDef);
            }

            var manaRegen = 0f;
            var energyRegen = 0f;
            if (classDef is not null)
            {
                if (classDef.ResourceRegen.TryGetValue("ManaRegen", out var regenMana)) manaRegen = regenMana;
                if (classDef.ResourceRegen.TryGetValue("EnergyRegen", out var regenEnergy)) energyRegen = regenEnergy;
            }

            var equipment = player.EquipmentState;
            if (equipment.Slots is not null)
            {
                for (int i = 0; i < equipment.Slots.Length; i++)
                {
                    var instance = equipment.Slots[i];
                    // The slot index is cast to EquipmentSlot, so the slot array order must match
                    // that enum; an item counts only if the injury rules allow it in that slot.
                    if (!instance.IsEmpty && _items.TryGet(instance.TemplateId, out var template) &&
                        LimbInjuryRuntime.CanUseItem(player, template, (EquipmentSlot)i))
                    {
                        if (template.TryGetStatValue("ManaRegen", out var iMana)) manaRegen += iMana;
                        if (template.TryGetStatValue("EnergyRegen", out var iEnergy)) energyRegen += iEnergy;
                    }
                }
            }

            var resourcesState = player.Resources;
            // When passive regeneration is blocked, neither mana nor energy rises, but the mana
            // block timer below still counts down.
            var allowPassiveRestore = DeviceChargePolicy.AllowsPassiveRegeneration(player);
            if (allowPassiveRestore)
            {
                resourcesState.Mana = Math.Clamp(resourcesState.Mana + (manaRegen * deltaSeconds), 0f, resourcesState.MaxMana);
            }
            if (allowPassiveRestore)
            {
                // Passive Energy recovery is paused while running or while
                // the laser channel is active.
                var laserActive = player.LaserChannel?.IsActive == true;
                if (!player.IsRunning && !laserActive)
                    resourcesState.Energy = Math.Clamp(resourcesState.Energy + (energyRegen * deltaSeconds), 0f, resourcesState.MaxEnergy);
            }
            // Counts down and stops at zero: 0.05 with a 0.02 s step goes to 0.03, then 0.01, then
            // 0.
            if (resourcesState.ManaBlockSeconds > 0f)
            {
                resourcesState.ManaBlockSeconds = Math.Max(0f, resourcesState.ManaBlockSeconds - deltaSeconds);
            }
            // Writes the edited resource values back to the player.
            player.Resources = resourcesState;
        }
    }
}
