/*
 * Applies player and world input commands to simulation state: using an inventory item, joining or
 * voting on arena waves, changing weather, forwarding WorldLab strategy directives and claiming
 * world pickups. Each handler receives its command and a SimulationCommandContext and resolves the
 * player through context.Context. It checks conditions in a fixed order and stops at the first
 * failure, usually with NotifyRejected carrying a reason code and a message. On success, the
 * inventory handlers edit a local inventory value, assign it back to player.InventoryState, then
 * call ProjectInventoryToUiSlots so the UI slots follow the new contents.
 */
using System;
using System.Linq;
using CombatCore.Skills;
using GameAgent.Abstractions;
using BrileTec.Shared.Commands;
using BrileTec.Shared.Events;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Items;
using BrileTec.Shared.Networking;
using BrileTec.Shared.WorldEnvironment;
using BrileTec.Simulation.Components;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Skills;
using BrileTec.Simulation.Systems;
using BrileTec.Simulation.Progression;
using BrileTec.Simulation.Trade;
using BrileTec.Simulation.Spawning;
using BrileTec.Simulation.World;
using BrileTec.Simulation.WorldLab;

namespace BrileTec.Simulation.Input;

/// <summary>
/// Consumes one unit from an inventory slot and applies its effect. Template 7311 goes to the
/// link-head path, skill manuals go to TryReadSkillBook, and any other item must carry a heal, mana
/// or energy amount.
/// </summary>
internal sealed class UseInventoryItemInputCommandHandler : ISimulationCommandHandler<UseInventoryItemInputCommand>
{
    private readonly InventorySystem _inventorySystem;
    /// <summary>
    /// When null, healing is applied directly through LimbInjuryRuntime.Heal instead of being
    /// queued.
    /// </summary>
    private readonly DamageSystem? _damageSystem;
    /// <summary>
    /// When null, every skill manual is rejected as unavailable.
    /// </summary>
    private readonly StatsSystem? _statsSystem;
    /// <summary>
    /// When null, no slot is treated as trade-locked.
    /// </summary>
    private readonly ITradeLockProvider? _tradeLocks;

    public UseInventoryItemInputCommandHandler(
        InventorySystem inventorySystem,
        DamageSystem? damageSystem,
        StatsSystem? statsSystem,
        ITradeLockProvider? tradeLocks = null)
    {
        _inventorySystem = inventorySystem;
        _damageSystem = damageSystem;
        _statsSystem = statsSystem;
        _tradeLocks = tradeLocks;
    }

    public void Apply(UseInventoryItemInputCommand command, SimulationCommandContext context)
    {
        // A missing or unspawned player is ignored silently, with no rejection sent.
        var player = context.Context.GetPlayerIfExists(command.PlayerId);
        if (player is null || !player.IsSpawned)
        {
            return;
        }

        // The `== true` comparison makes a null provider count as unlocked. The trade check runs
        // before the death check, so a locked slot reports the trade message even for a dead
        // player.
        if (_tradeLocks?.IsSlotLocked(command.PlayerId, command.SlotIndex) == true)
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.TradeActionRejected, "That item is offered in a trade.");
            return;
        }

        if (!player.IsAlive || player.Vitals.IsDead)
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.InventoryUseRejected, "Items cannot be used while dead.");
            return;
        }

        var inventory = player.InventoryState;
        // Guards against a null slot array and an out-of-range index before the slot is read.
        if (inventory.Slots is null || command.SlotIndex < 0 || command.SlotIndex >= inventory.Slots.Length)
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.InventoryUseRejected, "Invalid inventory slot.");
            return;
        }

        var item = inventory.Slots[command.SlotIndex];
        if (item.IsEmpty)
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.InventoryUseRejected, "No item in that slot.");
            return;
        }

        if (!context.Context.ItemTemplates.TryGet(item.TemplateId, out var template))
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.InventoryUseRejected, "Unknown item.");
            return;
        }

        // The unit is consumed only inside the callback, which runs only if PlantLastCartLinkHead
        // accepts the placement.
        if (item.TemplateId == 7311)
        {
            var scene = context.Context.LastCartScene;
            if (scene?.CanPlantLinkHead(player) == true &&
                context.Context.PlantLastCartLinkHead?.Invoke(player, context.CurrentTick, () =>
                {
                    // The drop runs on commitInventory with a cloned Slots array, and
                    // player.InventoryState is replaced only when exactly one unit was removed, so
                    // a failed drop leaves the player's slots as they were.
                    var commitInventory = inventory;
                    commitInventory.Slots = (ItemInstance[])inventory.Slots.Clone();
                    if (_inventorySystem.DropFromSlot(ref commitInventory, command.SlotIndex, 1, context.CurrentTick) != 1)
                    {
                        return false;
                    }

                    player.InventoryState = commitInventory;
                    context.Context.WorldLab?.RecordItemFlow(item.TemplateId, -1, "link-head supply", false);
                    player.ProjectInventoryToUiSlots();
                    return true;
                }) == true)
            {
                return;
            }

            // Reached when there is no scene, the scene refuses the player, the delegate is null,
            // or the delegate returns anything but true.
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.InventoryUseRejected, "Link-head placement unavailable.");
            return;
        }

        // A skill book takes precedence, so any heal, mana or energy amounts on the same template
        // are never applied.
        if (template.SkillBook is not null)
        {
            TryReadSkillBook(command, context, player, template.SkillBook, ref inventory);
            return;
        }

        var hasHealAmount = template.TryGetHealAmount(out var healAmount);
        var hasManaAmount = template.TryGetManaAmount(out var manaAmount);
        var hasEnergyAmount = template.TryGetEnergyAmount(out var energyAmount);

        if (!hasHealAmount && !hasManaAmount && !hasEnergyAmount)
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.InventoryUseRejected, "Item cannot be used.");
            return;
        }

        var resources = player.Resources;
        var healthLimit = LimbInjuryRuntime.HealthLimit(player);
        // The 0.01 margin treats near-full values as full. The target is the injury-limited cap,
        // not MaxHealth. For example, with a limit of 80 and health at 79.995, 79.995 < 79.99 is
        // false, so no healing is needed.
        var needsHealth = hasHealAmount && player.Vitals.Health < healthLimit - 0.01f;
        // A MaxMana of zero means the player has no mana pool, so the mana part never counts as
        // needed.
        var needsMana = hasManaAmount && resources.MaxMana > 0f && resources.Mana < resources.MaxMana - 0.01f;
        var needsEnergy = hasEnergyAmount && resources.MaxEnergy > 0f && resources.Energy < resources.MaxEnergy - 0.01f;

        if (!needsHealth && !needsMana && !needsEnergy)
        {
            // The injury message wins whenever a heal item meets a limit below MaxHealth. A
            // heal-only item otherwise reports full health, and every other case reports full
            // resources.
            var rejectMessage = hasHealAmount && healthLimit < player.Vitals.MaxHealth - 0.01f
                ? "Injuries limit healing. Rest until they recover, or use Remedy."
                : hasHealAmount && !hasManaAmount && !hasEnergyAmount ? "Health is already full."
                : "Resources are already full.";
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.InventoryUseRejected, rejectMessage);
            return;
        }

        // The unit is consumed only after all checks pass and before any effect is applied, so
        // effects happen only when an item was actually removed.
        var consumed = _inventorySystem.DropFromSlot(ref inventory, command.SlotIndex, 1, context.CurrentTick);
        if (consumed <= 0)
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.InventoryUseRejected, "Unable to consume item.");
            return;
        }

        player.InventoryState = inventory;
        player.ProjectInventoryToUiSlots();
        context.Context.WorldLab?.RecordItemFlow(item.TemplateId, -consumed, "consumable use", false);

        if (needsHealth)
        {
            if (_damageSystem is not null)
            {
                // The player's id is passed for both parties, so the potion heals its own user
                // through the damage system's queue.
                _damageSystem.QueueHealing(
                    player.PlayerId,
                    player.PlayerId,
                    healAmount,
                    1f,
                    DamageSourceKind.Unspecified);
            }
            else
            {
                LimbInjuryRuntime.Heal(player, healAmount);
            }
        }

        if (needsMana || needsEnergy)
        {
            // Resources are read again after the healing step, so the write-back starts from the
            // player's current values. Clamping caps gains: with Mana 40 of 50 and a gain of 30,
            // the result is 50.
            resources = player.Resources;
            if (needsMana)
            {
                resources.Mana = Math.Clamp(resources.Mana + manaAmount, 0f, resources.MaxMana);
            }

            if (needsEnergy)
            {
                resources.Energy = Math.Clamp(resources.Energy + energyAmount, 0f, resources.MaxEnergy);
            }

            player.Resources = resources;
        }
    }

    /// <summary>
    /// Previews the manual, consumes one unit, adds the granted mastery to the skill's state,
    /// recalculates stats, then stores the inventory and notifies the player. A preview or consume
    /// failure rejects the command and changes nothing.
    /// </summary>
    private void TryReadSkillBook(
        UseInventoryItemInputCommand command,
        SimulationCommandContext context,
        PlayerState player,
        SkillBookSpec book,
        ref InventoryComponent inventory)
    {
        if (_statsSystem is null)
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.InventoryUseRejected, "Skill training is unavailable.");
            return;
        }

        // TryPreview returns the skill definition, the learning stat value and the mastery gain.
        // When it refuses, it returns an optional reason, and the fallback text is used when that
        // reason is null.
        if (!SkillBookLearning.TryPreview(
                context.Context.GameData,
                _statsSystem,
                player,
                book,
                out var definition,
                out var learningStat,
                out var mastery,
                out var deniedReason))
        {
            context.NotifyRejected(
                command.PlayerId,
                CommandRejectionReason.InventoryUseRejected,
                deniedReason ?? "This skill manual cannot be read.");
            return;
        }

        // The template id is read before the drop, because the drop can empty the slot.
        var templateId = inventory.Slots[command.SlotIndex].TemplateId;
        var consumed = _inventorySystem.DropFromSlot(ref inventory, command.SlotIndex, 1, context.CurrentTick);
        if (consumed <= 0)
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.InventoryUseRejected, "Unable to consume skill manual.");
            return;
        }

        context.Context.WorldLab?.RecordItemFlow(templateId, -consumed, "skill manual", false);
        // GetOrCreateState supplies a state when the skill has none yet. The mastery is added to
        // any existing points, and the state is stored back through SetState.
        var state = player.SkillLoadout.GetOrCreateState(book.SkillId);
        state.MasteryPoints += mastery;
        player.SkillLoadout.SetState(book.SkillId, state);
        _statsSystem.RecalculatePlayerStats(player, context.CurrentTick);
        player.InventoryState = inventory;
        player.ProjectInventoryToUiSlots();
        // The stat is formatted with "0.#", so a learning stat of 12.34 prints as 12.3.
        context.NotifyPlayer(command.PlayerId, $"{definition.Name}: +{mastery} Mastery ({book.RequirementStat} {learningStat:0.#}).");
    }
}

/// <summary>Starts, joins or resets a server wave for the caller's arena.</summary>
public sealed record WaveParticipationInputCommand(
    int Tick,
    int PlayerId,
    int EncounterId,
    WaveParticipationAction Action,
    int CommandId = 0) : IOrderedCommand
{
    /// <inheritdoc />
    public int SourceEntityId => PlayerId;
}

/// <summary>
/// Accepts a wave action only if the wave system exists and the player exists and is spawned. Any
/// failure, including an unknown action, sends one generic rejection; unlike item use, a missing
/// player is rejected rather than ignored.
/// </summary>
internal sealed class WaveParticipationInputCommandHandler : ISimulationCommandHandler<WaveParticipationInputCommand>
{
    private readonly WaveSystem? _waves;

    public WaveParticipationInputCommandHandler(WaveSystem? waves) => _waves = waves;

    public void Apply(WaveParticipationInputCommand command, SimulationCommandContext context)
    {
        var player = context.Context.GetPlayerIfExists(command.PlayerId);
        // RequestStart is valid only with EncounterId 0. JoinWave passes the encounter id to the
        // wave system. RequestReset first requires that the id match the arena's current
        // encounter, and short-circuiting skips the vote otherwise.
        var accepted = _waves is not null && player is not null && player.IsSpawned && (command.Action switch
        {
            WaveParticipationAction.RequestStart => command.EncounterId == 0
                && _waves.RequestStartWaveVote(player.ArenaIndex, command.PlayerId),
            WaveParticipationAction.JoinWave => _waves.RequestJoinWave(
                player.ArenaIndex, command.PlayerId, command.EncounterId),
            WaveParticipationAction.RequestReset => _waves.MatchesEncounter(
                player.ArenaIndex, command.EncounterId)
                && _waves.RequestArenaResetVote(player.ArenaIndex, command.PlayerId),
            _ => false,
        });
        if (!accepted)
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.StartWaveRejected,
                "Wave request no longer available. Check the current wave and participation.");
        }
    }
}

/// <summary>Ordered weather request applied to the shared world environment.</summary>
public sealed class SetWeatherInputCommand : PlayerOrderedInputCommand
{
    public SetWeatherInputCommand(int tick, int playerId, WeatherChatRequest request, int commandId = 0)
        : base(tick, playerId, commandId) => Request = request;

    public WeatherChatRequest Request { get; }
}

internal sealed class SetWeatherInputCommandHandler : ISimulationCommandHandler<SetWeatherInputCommand>
{
    private readonly ChatSystem? _chatSystem;

    public SetWeatherInputCommandHandler(ChatSystem? chatSystem) => _chatSystem = chatSystem;

    /// <summary>
    /// The weather is applied even when the player no longer exists, using the world age from
    /// Settlements at the current tick. The result message is posted on the Admin channel to the
    /// player's arena, or arena 0 when there is no player. With no chat system the weather still
    /// changes, but no message is sent.
    /// </summary>
    public void Apply(SetWeatherInputCommand command, SimulationCommandContext context)
    {
        var worldAge = context.Context.Settlements.WorldAgeTicks(context.CurrentTick);
        var result = context.Context.WorldEnvironment.Apply(command.Request, worldAge);
        var player = context.Context.GetPlayerIfExists(command.PlayerId);
        _chatSystem?.EmitServerPayload(new ChatMessagePayload(
            0,
            "World",
            result.Message,
            ChatChannel.Admin,
            player?.ArenaIndex ?? 0,
            SenderPlayerId: command.PlayerId));
    }
}

/// <summary>Boundary-tick strategy directive for WorldLab.</summary>
public sealed record WorldLabStrategyInputCommand(
    int Tick,
    int BoundaryTick,
    int ClanId,
    WorldLabPriority Priority,
    string Reason,
    bool ModelAssisted = false) : IOrderedCommand
{
    /// <summary>
    /// The directive has no player source, and ClanId doubles as the command id.
    /// </summary>
    public int SourceEntityId => 0;
    public int CommandId => ClanId;
}

/// <summary>
/// Does nothing when WorldLab is null; otherwise the whole command is passed through.
/// </summary>
internal sealed class WorldLabStrategyInputCommandHandler : ISimulationCommandHandler<WorldLabStrategyInputCommand>
{
    public void Apply(WorldLabStrategyInputCommand command, SimulationCommandContext context) =>
        context.Context.WorldLab?.ApplyStrategy(command);
}

/// <summary>
/// Moves a world pickup into the player's loot after readiness, ownership, range and capacity
/// checks, then publishes an ItemCollectedEvent.
/// </summary>
internal sealed class WorldPickupClaimInputCommandHandler : ISimulationCommandHandler<WorldPickupClaimInputCommand>
{
    private readonly InventorySystem _inventorySystem;

    public WorldPickupClaimInputCommandHandler(InventorySystem inventorySystem)
    {
        _inventorySystem = inventorySystem;
    }

    public void Apply(WorldPickupClaimInputCommand command, SimulationCommandContext context)
    {
        var player = context.Context.GetPlayerIfExists(command.PlayerId);
        if (player is null || !player.IsSpawned || !player.IsAlive)
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.WorldPickupNotFound, "Pickup denied: player not ready.");
            return;
        }

        WorldPickupState? pickup = null;
        // A linear scan that keeps the first pickup with a matching id.
        foreach (var candidate in context.Context.GetAllWorldPickups())
        {
            if (candidate.PickupId == command.PickupId)
            {
                pickup = candidate;
                break;
            }
        }

        // Health orbs are checked before the null check and handed to HealthOrbs. The result of
        // TryCollect is ignored, so an orb never produces a rejection here.
        if (pickup?.IsHealthOrb == true)
        {
            context.Context.HealthOrbs?.TryCollect(player, pickup);
            return;
        }

        if (pickup is null)
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.WorldPickupNotFound, "Pickup is no longer there.");
            return;
        }

        if (!pickup.CanCollect(player.PlayerId, context.CurrentTick))
        {
            // When the owner is the one blocked, the wording says the item is still settling;
            // anyone else is told it is reserved.
            context.NotifyRejected(
                command.PlayerId,
                CommandRejectionReason.WorldPickupProtected,
                pickup.OwnerPlayerId == player.PlayerId
                    ? "The dropped item is still settling."
                    : "Reserved for its owner.");
            return;
        }

        // The player's Y is compared against the pickup's Z to give the ground-plane distance. The
        // range is 3.5 plus the radius, with a minimum radius of 0.2. For a radius of 0.5 the
        // range is 4.0, so an offset of (3, 3) gives 18 > 16 and is rejected.
        var dx = player.X - pickup.Position.X;
        var dz = player.Y - pickup.Position.Z;
        var range = 3.5f + Math.Max(0.2f, player.Radius);
        if (dx * dx + dz * dz > range * range)
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.WorldPickupOutOfRange, "Too far to grab — move closer.");
            return;
        }

        var inventory = player.InventoryState;
        // This capacity pre-check lets a full inventory be reported before the commit is
        // attempted.
        if (!_inventorySystem.CanFitLootItem(
                inventory,
                pickup.ItemTemplateId,
                pickup.Quantity,
                pickup.Durability))
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.WorldPickupInventoryFull, "Recent Loot is full — organize it first.");
            return;
        }

        var added = 0;
        // The callback reports success only when the full quantity fits, and it records the added
        // amount for the event. If the commit fails, the handler returns without a message, and
        // the local inventory edits are discarded because they are never assigned to the player.
        var removed = context.Context.TryCommitWorldPickup(
            pickup.PickupId,
            player.PlayerId,
            loot =>
            {
                added = _inventorySystem.AddLootItemInstance(
                    ref inventory,
                    player.PlayerId,
                    loot.ItemTemplateId,
                    loot.Quantity,
                    loot.Durability,
                    false,
                    context.CurrentTick);
                return added == loot.Quantity;
            });
        if (!removed)
        {
            return;
        }

        player.InventoryState = inventory;
        player.ProjectInventoryToUiSlots();
        // The event carries the quantity actually added by the commit callback.
        context.Context.EventBus.Publish(new ItemCollectedEvent(player.PlayerId, pickup.ItemTemplateId, added, context.CurrentTick));
    }
}
