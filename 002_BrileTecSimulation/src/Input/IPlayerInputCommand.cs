/*
 * Turns player inventory, loot and market input commands into changes in the simulation. Each
 * command class is an immutable record stamped with a tick and a player id. Its matching handler's
 * Apply looks the player up in the context and runs guard checks, each of which either returns
 * silently or sends a rejection through the command context, before it calls into InventorySystem
 * or MarketSystem. The inventory handlers edit a local inventory value and write it back to the
 * player, then call ProjectInventoryToUiSlots, only after the system call succeeds.
 * LootContainerCommandSupport holds the reach, ownership and transfer rules shared by both loot
 * handlers, and MarketCommandSupport holds the rejection and seller-identity steps shared by the
 * market handlers.
 */
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Systems;
using BrileTec.Simulation.World;
using BrileTec.Shared.Combat;
using BrileTec.Shared.Events;
using BrileTec.Shared.Simulation;
using System;
using System.Numerics;

namespace BrileTec.Simulation.Input
{
    /// <summary>
    /// Asks to drop up to Quantity items from one inventory slot onto the ground. Like every
    /// command here, it carries the tick it targets, a CommandId that defaults to 0, and a
    /// SourceEntityId that is just the player id.
    /// </summary>
    public sealed class InventoryDropItemInputCommand : IOrderedCommand
    {
        public InventoryDropItemInputCommand(int tick, int playerId, int slotIndex, int quantity, int commandId = 0)
        {
            Tick = tick;
            PlayerId = playerId;
            SlotIndex = slotIndex;
            Quantity = quantity;
            CommandId = commandId;
        }

        public int Tick { get; }
        public int PlayerId { get; }
        public int SlotIndex { get; }
        public int Quantity { get; }
        public int CommandId { get; }
        public int SourceEntityId => PlayerId;
    }

    /// <summary>
    /// Drops items by first creating a loot container at a free spot near the player and then
    /// removing the items from the slot. If the removal does not match the amount placed in the
    /// container, the container is rolled back.
    /// </summary>
    internal sealed class InventoryDropItemInputCommandHandler : ISimulationCommandHandler<InventoryDropItemInputCommand>
    {
        private readonly InventorySystem _inventorySystem;
        /// <summary>
        /// Optional; when null, the trade-lock check is skipped and slots offered in a trade can
        /// still be dropped.
        /// </summary>
        private readonly Trade.ITradeLockProvider? _tradeLocks;

        public InventoryDropItemInputCommandHandler(InventorySystem inventorySystem, Trade.ITradeLockProvider? tradeLocks = null)
        {
            _inventorySystem = inventorySystem;
            _tradeLocks = tradeLocks;
        }

        public void Apply(InventoryDropItemInputCommand command, SimulationCommandContext context)
        {
            var player = context.Context.GetPlayerIfExists(command.PlayerId);
            // A missing, unspawned or dead player gets no rejection message; the command is
            // silently ignored. Both IsAlive and Vitals.IsDead are checked, so either one flagging
            // death blocks the drop.
            if (player is null || !player.IsSpawned || !player.IsAlive || player.Vitals.IsDead)
            {
                return;
            }

            // Checked before the slot index is validated, so an out-of-range index is first passed
            // to the lock provider.
            if (_tradeLocks != null && _tradeLocks.IsSlotLocked(command.PlayerId, command.SlotIndex))
            {
                context.NotifyRejected(command.PlayerId, CommandRejectionReason.TradeActionRejected, "That item is offered in a trade.");
                return;
            }

            var inventory = player.InventoryState;
            // A null slot array, an index outside the array, or a zero or negative quantity all
            // give the same "Nothing to drop." rejection as an empty slot.
            if (inventory.Slots == null || command.SlotIndex < 0 || command.SlotIndex >= inventory.Slots.Length || command.Quantity <= 0)
            {
                context.NotifyRejected(command.PlayerId, CommandRejectionReason.InventoryDropRejected, "Nothing to drop.");
                return;
            }

            var instance = inventory.Slots[command.SlotIndex];
            if (instance.IsEmpty)
            {
                context.NotifyRejected(command.PlayerId, CommandRejectionReason.InventoryDropRejected, "Nothing to drop.");
                return;
            }

            // Over-asking is clamped rather than rejected: a request for 10 from a stack of 3
            // drops 3.
            var removeQty = Math.Min(command.Quantity, instance.Quantity);
            var dropPos = ResolvePlayerDropPosition(context.Context, player);
            var hiddenTicks = SimulationTiming.SecondsToTicks(10f);
            var lifetimeTicks = SimulationTiming.SecondsToTicks(120f);
            // The container is created before the inventory is touched, so it holds exactly
            // removeQty of the slot's template with the slot's durability. It receives the current
            // tick, an end tick 120 seconds ahead, the dropping player's id, and a second tick 10
            // seconds ahead (hiddenTicks).
            var staged = context.Context.CreateLootContainer(
                dropPos,
                context.CurrentTick,
                context.CurrentTick + lifetimeTicks,
                player.PlayerId,
                context.CurrentTick + hiddenTicks,
                new[] { new LootStack(instance.TemplateId, removeQty, instance.Durability) });

            // DropFromSlot works on the local inventory through ref and returns how many it
            // removed. The player's InventoryState is not updated until that count is confirmed.
            var actuallyDropped = _inventorySystem.DropFromSlot(ref inventory, command.SlotIndex, removeQty, context.CurrentTick);
            // A short removal would leave the ground container holding more than left the bag.
            // Removing the container keeps the item count unchanged, and because the local
            // inventory is never written back, the player's inventory is left unassigned.
            if (actuallyDropped != removeQty)
            {
                context.Context.RollbackLootContainerCreation(staged.ContainerId);
                BrileTec.Simulation.Logging.SimLogger.Warn($"Inventory drop transaction rolled back: player={player.PlayerId} slot={command.SlotIndex} expected={removeQty} removed={actuallyDropped}");
                context.NotifyRejected(command.PlayerId, CommandRejectionReason.InventoryDropRejected, "The item could not be dropped.");
                return;
            }

            // Reached only when the container and the removal agree, so the world and the bag
            // change together.
            player.InventoryState = inventory;
            player.ProjectInventoryToUiSlots();
        }

        /// <summary>
        /// Picks a ground point at a fixed distance from the player, tried first in the facing
        /// direction and then rotated in 45-degree steps, and returns the first point the
        /// navigation grid accepts.
        /// </summary>
        private static Vector3 ResolvePlayerDropPosition(SimulationContext context, PlayerState player)
        {
            // Distance is 1.5 plus the player's radius (at least 0.2) plus 0.5. For example, a
            // radius of 0.4 gives 1.5 + 0.4 + 0.5 = 2.4.
            var dist = 1.5f + Math.Max(0.2f, player.Radius) + 0.5f;
            // A NaN or infinite yaw would make every candidate point non-finite, so it falls back
            // to 0.
            var yaw = float.IsFinite(player.FacingYaw) ? player.FacingYaw : 0f;
            var grid = context.NavigationGrid;
            const int rays = 8;
            // With 8 rays the step is 2π/8, which is 45 degrees, so the loop covers a full circle
            // around the player.
            var step = MathF.PI * 2f / rays;
            for (var i = 0; i < rays; i++)
            {
                var theta = yaw + i * step;
                // Sin drives X and Cos drives Z, so a yaw of 0 places the first candidate dist
                // units along +Z from the player.
                var ox = MathF.Sin(theta) * dist;
                var oz = MathF.Cos(theta) * dist;
                // The player's 2D Y coordinate becomes world Z, and the height is always 0.
                var pos = new Vector3(player.X + ox, 0f, player.Y + oz);
                // With no navigation grid the first candidate, directly in the facing direction,
                // is accepted without any check.
                if (grid is null || grid.IsValidSpawnPosition(pos.X, pos.Z))
                {
                    return pos;
                }
            }

            // If all eight points are rejected, the drop lands at the player's own position.
            return new Vector3(player.X, 0f, player.Y);
        }
    }

    /// <summary>
    /// Asks to move Quantity items from SourceSlot into DestinationSlot, leaving the rest in the
    /// source.
    /// </summary>
    public sealed class InventorySplitStackInputCommand : IOrderedCommand
    {
        public InventorySplitStackInputCommand(int tick, int playerId, int sourceSlot, int destinationSlot, int quantity, int commandId = 0)
        {
            Tick = tick;
            PlayerId = playerId;
            SourceSlot = sourceSlot;
            DestinationSlot = destinationSlot;
            Quantity = quantity;
            CommandId = commandId;
        }

        public int Tick { get; }
        public int PlayerId { get; }
        public int SourceSlot { get; }
        public int DestinationSlot { get; }
        public int Quantity { get; }
        public int CommandId { get; }
        public int SourceEntityId => PlayerId;
    }

    /// <summary>
    /// Guards a split against trade locks and the Recent Loot slot rules, then lets
    /// InventorySystem.SplitStack do the move.
    /// </summary>
    internal sealed class InventorySplitStackInputCommandHandler : ISimulationCommandHandler<InventorySplitStackInputCommand>
    {
        private readonly InventorySystem _inventorySystem;
        private readonly Trade.ITradeLockProvider? _tradeLocks;

        public InventorySplitStackInputCommandHandler(InventorySystem inventorySystem, Trade.ITradeLockProvider? tradeLocks = null)
        {
            _inventorySystem = inventorySystem;
            _tradeLocks = tradeLocks;
        }

        public void Apply(InventorySplitStackInputCommand command, SimulationCommandContext context)
        {
            var player = context.Context.GetPlayerIfExists(command.PlayerId);
            // Unlike dropping, a split only requires a spawned player, not a living one.
            if (player is null || !player.IsSpawned)
            {
                return;
            }

            // Trade atomicity: refuse to mutate a slot that's currently
            // mirrored into a trade offer.
            if (_tradeLocks != null
                && (_tradeLocks.IsSlotLocked(command.PlayerId, command.SourceSlot)
                    || _tradeLocks.IsSlotLocked(command.PlayerId, command.DestinationSlot)))
            {
                context.NotifyRejected(command.PlayerId, CommandRejectionReason.TradeActionRejected, "That item is offered in a trade.");
                return;
            }

            // Items may not be moved into a Recent Loot slot from a regular slot. Moving between
            // two Recent Loot slots, or out of one, passes this check.
            if (global::BrileTec.Shared.UI.PlayerUIData.IsRecentLootSlot(command.DestinationSlot)
                && !global::BrileTec.Shared.UI.PlayerUIData.IsRecentLootSlot(command.SourceSlot))
            {
                context.NotifyRejected(command.PlayerId, CommandRejectionReason.RecentLootReadOnly, "Recent Loot is a one-way cache.");
                return;
            }

            var inventory = player.InventoryState;
            // A false result from SplitStack sends no rejection; the command simply has no effect,
            // and the player's inventory is left unassigned.
            if (_inventorySystem.SplitStack(ref inventory, command.SourceSlot, command.DestinationSlot, command.Quantity, context.CurrentTick))
            {
                player.InventoryState = inventory;
                player.ProjectInventoryToUiSlots();
            }
        }
    }

    /// <summary>
    /// Asks to exchange the contents of two inventory slots.
    /// </summary>
    public sealed class InventorySwapSlotsInputCommand : IOrderedCommand
    {
        public InventorySwapSlotsInputCommand(int tick, int playerId, int sourceSlot, int destinationSlot, int commandId = 0)
        {
            Tick = tick;
            PlayerId = playerId;
            SourceSlot = sourceSlot;
            DestinationSlot = destinationSlot;
            CommandId = commandId;
        }

        public int Tick { get; }
        public int PlayerId { get; }
        public int SourceSlot { get; }
        public int DestinationSlot { get; }
        public int CommandId { get; }
        public int SourceEntityId => PlayerId;
    }

    /// <summary>
    /// Guards a swap with the same trade-lock and Recent Loot checks as a split, plus one more rule
    /// for swaps that move items out of Recent Loot.
    /// </summary>
    internal sealed class InventorySwapSlotsInputCommandHandler : ISimulationCommandHandler<InventorySwapSlotsInputCommand>
    {
        private readonly InventorySystem _inventorySystem;
        private readonly Trade.ITradeLockProvider? _tradeLocks;

        public InventorySwapSlotsInputCommandHandler(InventorySystem inventorySystem, Trade.ITradeLockProvider? tradeLocks = null)
        {
            _inventorySystem = inventorySystem;
            _tradeLocks = tradeLocks;
        }

        public void Apply(InventorySwapSlotsInputCommand command, SimulationCommandContext context)
        {
            var player = context.Context.GetPlayerIfExists(command.PlayerId);
            if (player is null || !player.IsSpawned)
            {
                return;
            }

            var sourceSlot = command.SourceSlot;
            var destinationSlot = command.DestinationSlot;
            if (_tradeLocks != null
                && (_tradeLocks.IsSlotLocked(command.PlayerId, sourceSlot)
                    || _tradeLocks.IsSlotLocked(command.PlayerId, destinationSlot)))
            {
                context.NotifyRejected(command.PlayerId, CommandRejectionReason.TradeActionRejected, "That item is offered in a trade.");
                return;
            }

            if (global::BrileTec.Shared.UI.PlayerUIData.IsRecentLootSlot(destinationSlot)
                && !global::BrileTec.Shared.UI.PlayerUIData.IsRecentLootSlot(sourceSlot))
            {
                context.NotifyRejected(command.PlayerId, CommandRejectionReason.RecentLootReadOnly, "Recent Loot is a one-way cache.");
                return;
            }

            var inventory = player.InventoryState;
            // A swap from Recent Loot into an occupied bag slot would push the bag item into
            // Recent Loot, so it is only allowed into an empty slot. The bounds checks here keep
            // this test from indexing outside the array; any other bad index is left to SwapSlots.
            if (global::BrileTec.Shared.UI.PlayerUIData.IsRecentLootSlot(sourceSlot)
                && !global::BrileTec.Shared.UI.PlayerUIData.IsRecentLootSlot(destinationSlot)
                && inventory.Slots != null
                && destinationSlot >= 0
                && destinationSlot < inventory.Slots.Length
                && !inventory.Slots[destinationSlot].IsEmpty)
            {
                context.NotifyRejected(command.PlayerId, CommandRejectionReason.RecentLootReadOnly, "Move loot to an empty bag slot.");
                return;
            }
            // A failed swap sends no message; the player's inventory is left unassigned.
            if (_inventorySystem.SwapSlots(ref inventory, sourceSlot, destinationSlot, context.CurrentTick))
            {
                player.InventoryState = inventory;
                player.ProjectInventoryToUiSlots();
            }
        }
    }

    /// <summary>
    /// Moves one stack from a world loot container into the player's inventory. Once the last stack
    /// is taken, the container is removed from the world.
    /// </summary>
    internal sealed class LootTakeItemInputCommandHandler : ISimulationCommandHandler<LootTakeItemInputCommand>
    {
        private readonly InventorySystem _inventorySystem;

        public LootTakeItemInputCommandHandler(InventorySystem inventorySystem)
        {
            _inventorySystem = inventorySystem;
        }

        public void Apply(LootTakeItemInputCommand command, SimulationCommandContext context)
        {
            var player = context.Context.GetPlayerIfExists(command.PlayerId);
            if (player is null || !player.IsSpawned || !player.IsAlive)
            {
                // Unlike the inventory handlers, the loot handlers answer an unready player with a
                // rejection instead of ignoring the command.
                context.NotifyRejected(command.PlayerId, CommandRejectionReason.WorldPickupNotFound, "Loot denied: player not ready.");
                return;
            }

            var container = context.Context.GetLootContainerIfExists(command.ContainerId);
            // An unknown container and an out-of-range stack index both report the loot as gone.
            if (container is null || command.SlotIndex < 0 || command.SlotIndex >= container.Items.Count)
            {
                context.NotifyRejected(command.PlayerId, CommandRejectionReason.WorldPickupNotFound, "That loot is gone.");
                return;
            }

            if (!LootContainerCommandSupport.IsWithinLootReach(player, container))
            {
                context.NotifyRejected(command.PlayerId, CommandRejectionReason.WorldPickupOutOfRange, "Too far — move closer to the loot.");
                return;
            }

            // Failing the ownership window reuses the WorldPickupNotFound reason but carries its
            // own message.
            if (!LootContainerCommandSupport.CanLootContainer(player, container, context.CurrentTick))
            {
                context.NotifyRejected(command.PlayerId, CommandRejectionReason.WorldPickupNotFound, "Reserved for the killer.");
                return;
            }

            // Any false result from TryTakeLootStack is reported as a full inventory, since its
            // index was already checked above.
            if (!LootContainerCommandSupport.TryTakeLootStack(context.Context, _inventorySystem, player, container, command.SlotIndex, context.CurrentTick))
            {
                context.NotifyRejected(command.PlayerId, CommandRejectionReason.WorldPickupInventoryFull, "Inventory full — drop something first.");
                return;
            }

            // Removing the container once it is empty credits this player, with the Collected
            // reason.
            if (container.Items.Count == 0)
            {
                context.Context.RemoveLootContainer(
                    container.ContainerId,
                    BrileTec.Simulation.Snapshot.WorldObjectRemovalReason.Collected,
                    player.PlayerId);
            }
        }
    }

    /// <summary>
    /// Takes every stack from a container that fits. Stacks that do not fit stay in the container,
    /// and the container is only removed once it is empty.
    /// </summary>
    internal sealed class LootTakeAllInputCommandHandler : ISimulationCommandHandler<LootTakeAllInputCommand>
    {
        private readonly InventorySystem _inventorySystem;

        public LootTakeAllInputCommandHandler(InventorySystem inventorySystem)
        {
            _inventorySystem = inventorySystem;
        }

        public void Apply(LootTakeAllInputCommand command, SimulationCommandContext context)
        {
            var player = context.Context.GetPlayerIfExists(command.PlayerId);
            if (player is null || !player.IsSpawned || !player.IsAlive)
            {
                context.NotifyRejected(command.PlayerId, CommandRejectionReason.WorldPickupNotFound, "Loot denied: player not ready.");
                return;
            }

            var container = context.Context.GetLootContainerIfExists(command.ContainerId);
            if (container is null)
            {
                context.NotifyRejected(command.PlayerId, CommandRejectionReason.WorldPickupNotFound, "That loot is gone.");
                return;
            }

            if (!LootContainerCommandSupport.IsWithinLootReach(player, container))
            {
                context.NotifyRejected(command.PlayerId, CommandRejectionReason.WorldPickupOutOfRange, "Too far — move closer to the loot.");
                return;
            }

            if (!LootContainerCommandSupport.CanLootContainer(player, container, context.CurrentTick))
            {
                context.NotifyRejected(command.PlayerId, CommandRejectionReason.WorldPickupNotFound, "Reserved for the killer.");
                return;
            }

            // Iterate from the end so removing a taken stack does not shift
            // the indices still to be visited.
            var anyTaken = false;
            for (var i = container.Items.Count - 1; i >= 0; i--)
            {
                if (LootContainerCommandSupport.TryTakeLootStack(context.Context, _inventorySystem, player, container, i, context.CurrentTick))
                {
                    anyTaken = true;
                }
            }

            // This also covers a container that was already empty when the command arrived: the
            // loop never runs and the container is removed.
            if (container.Items.Count == 0)
            {
                context.Context.RemoveLootContainer(
                    container.ContainerId,
                    BrileTec.Simulation.Snapshot.WorldObjectRemovalReason.Collected,
                    player.PlayerId);
                return;
            }

            // A rejection is sent only when nothing at all was taken. If, say, 2 of 3 stacks fit,
            // the player gets the 2 and no message, and the third stays in the container.
            if (!anyTaken)
            {
                context.NotifyRejected(command.PlayerId, CommandRejectionReason.WorldPickupInventoryFull, "Inventory full — drop something first.");
            }
        }
    }

    /// <summary>
    /// Shared rules for taking loot: a flat reach test, an owner protection window, and an
    /// all-or-nothing transfer of one stack.
    /// </summary>
    internal static class LootContainerCommandSupport
    {
        /// <summary>
        /// Compares squared distances on the ground plane, so no square root is needed and height
        /// is ignored. With a radius of 0.5 the reach is 3.5 + 0.5 = 4.0, so any squared distance
        /// up to 16 passes.
        /// </summary>
        internal static bool IsWithinLootReach(PlayerState player, BrileTec.Simulation.World.WorldLootContainerState container)
        {
            var dx = player.X - container.Position.X;
            // The player's Y is compared with the container's Z, matching the drop position, which
            // stores player Y as world Z.
            var dz = player.Y - container.Position.Z;
            var reach = 3.5f + Math.Max(0.2f, player.Radius);
            return (dx * dx + dz * dz) <= reach * reach;
        }

        internal static bool CanLootContainer(PlayerState player, BrileTec.Simulation.World.WorldLootContainerState container, int currentTick)
        {
            // An owner id of 0 means anyone may loot. Otherwise only the owner may loot until
            // ProtectedUntilTick, after which anyone may.
            return container.OwnerPlayerId == 0 || currentTick >= container.ProtectedUntilTick || container.OwnerPlayerId == player.PlayerId;
        }

        /// <summary>
        /// Grants one container stack in full or not at all. The stack is removed from the
        /// container only after the inventory accepted it, and the collection event reports the
        /// amount actually granted.
        /// </summary>
        internal static bool TryTakeLootStack(
            BrileTec.Simulation.Core.SimulationContext context,
            InventorySystem inventorySystem,
            PlayerState player,
            BrileTec.Simulation.World.WorldLootContainerState container,
            int slotIndex,
            int currentTick)
        {
            // Guards the loot-all loop and any other caller against stale indices, returning false
            // instead of throwing.
            if (slotIndex < 0 || slotIndex >= container.Items.Count)
            {
                return false;
            }

            var stack = container.Items[slotIndex];
            var inventory = player.InventoryState;
            int granted;
            // Stacks with durability go through the instance path, which keeps the durability
            // value. That path has no CanFitLoot pre-check and relies on allowPartial false with a
            // positive return value.
            if (stack.Durability > 0)
            {
                granted = inventorySystem.AddLootItemInstance(
                    ref inventory,
                    player.PlayerId,
                    stack.TemplateId,
                    quantity: stack.Quantity,
                    durability: stack.Durability,
                    allowPartial: false,
                    currentTick: currentTick);
                if (granted <= 0) return false;
            }
            else
            {
                // Checking fit before adding means a stack too large for the bag is refused
                // outright rather than partly added.
                if (!inventorySystem.CanFitLoot(in inventory, stack.TemplateId, quantity: stack.Quantity))
                {
                    return false;
                }

                granted = inventorySystem.AddLootItem(
                    ref inventory,
                    player.PlayerId,
                    stack.TemplateId,
                    quantity: stack.Quantity,
                    allowPartial: false,
                    currentTick: currentTick);
                // Logged because CanFitLoot had just said the stack fits; the container and
                // inventory are both left as they were.
                if (granted <= 0)
                {
                    BrileTec.Simulation.Logging.SimLogger.Warn($"LootTake grant failed despite CanFitLoot: player={player.PlayerId} container={container.ContainerId} slot={slotIndex}");
                    return false;
                }
            }

            // RemoveAt shifts later stacks down, which is why the loot-all handler walks indices
            // from the end.
            container.Items.RemoveAt(slotIndex);
            player.InventoryState = inventory;
            player.ProjectInventoryToUiSlots();

            context.EventBus.Publish(new BrileTec.Shared.Events.ItemCollectedEvent(
                player.PlayerId,
                stack.TemplateId,
                granted,
                currentTick));
            return true;
        }
    }

    /// <summary>
    /// Helpers shared by the market handlers, so every market failure uses the same rejection
    /// reason and message type.
    /// </summary>
    internal static class MarketCommandSupport
    {
        /// <summary>
        /// Every market rejection is sent with the MarketActionRejected reason and the Info message
        /// type.
        /// </summary>
        public static void Reject(SimulationCommandContext context, int playerId, string message)
        {
            context.NotifyRejected(
                playerId,
                CommandRejectionReason.MarketActionRejected,
                message,
                BrileTec.Shared.Events.GameMessageType.Info);
        }

        /// <summary>
        /// Resolves a ready player and the durable key used to identify a seller. Every false
        /// return sets error, which is why callers can dereference it with the null-forgiving
        /// operator.
        /// </summary>
        public static bool TryResolveSeller(
            SimulationCommandContext context,
            int playerId,
            out PlayerState? player,
            out string sellerKey,
            out string error)
        {
            sellerKey = string.Empty;
            var p = context.Context.GetPlayerIfExists(playerId);
            if (p is null || !p.IsSpawned || !p.IsAlive)
            {
                player = null;
                error = "Market action denied: player not ready.";
                return false;
            }

            // The player is returned even when the key lookup then fails; callers ignore it on a
            // false result.
            player = p;
            // Sessions with no bound settler key cannot list or cancel, so market ownership always
            // follows a durable identity rather than a session player id.
            if (!context.Context.Settlements.TryResolveSettlerKey(playerId, out sellerKey))
            {
                error = "Market action denied: no durable identity bound (anonymous sessions cannot sell).";
                return false;
            }

            error = null;
            return true;
        }
    }

    /// <summary>
    /// Lists the item in a slot for a total price after the market exists and the seller identity
    /// resolves. Whatever validation TryCreateListing does, it reports through its error string,
    /// and a generic message stands in when that is null.
    /// </summary>
    internal sealed class MarketCreateListingInputCommandHandler : ISimulationCommandHandler<MarketCreateListingInputCommand>
    {
        private readonly BrileTec.Simulation.Economy.MarketSystem? _marketSystem;

        public MarketCreateListingInputCommandHandler(BrileTec.Simulation.Economy.MarketSystem? marketSystem)
        {
            _marketSystem = marketSystem;
        }

        public void Apply(MarketCreateListingInputCommand command, SimulationCommandContext context)
        {
            if (_marketSystem is null)
            {
                MarketCommandSupport.Reject(context, command.PlayerId, "Market unavailable right now.");
                return;
            }

            if (!MarketCommandSupport.TryResolveSeller(context, command.PlayerId, out var player, out var sellerKey, out var identityError))
            {
                MarketCommandSupport.Reject(context, command.PlayerId, identityError!);
                return;
            }

            if (!_marketSystem.TryCreateListing(player!, sellerKey, command.SlotIndex, command.TotalPrice, context.CurrentTick, out var error))
            {
                MarketCommandSupport.Reject(context, command.PlayerId, error ?? "Listing denied.");
                return;
            }

            context.NotifyPlayer(command.PlayerId, "Listing created.");
        }
    }

    /// <summary>
    /// Buys a listing. The buyer needs only to be a ready player, not a resolved seller key, and
    /// ExpectedTotalPrice is passed along so the market can compare it with the listing's current
    /// price.
    /// </summary>
    internal sealed class MarketBuyListingInputCommandHandler : ISimulationCommandHandler<MarketBuyListingInputCommand>
    {
        private readonly BrileTec.Simulation.Economy.MarketSystem? _marketSystem;

        public MarketBuyListingInputCommandHandler(BrileTec.Simulation.Economy.MarketSystem? marketSystem)
        {
            _marketSystem = marketSystem;
        }

        public void Apply(MarketBuyListingInputCommand command, SimulationCommandContext context)
        {
            if (_marketSystem is null)
            {
                MarketCommandSupport.Reject(context, command.PlayerId, "Market unavailable right now.");
                return;
            }

            var player = context.Context.GetPlayerIfExists(command.PlayerId);
            if (player is null || !player.IsSpawned || !player.IsAlive)
            {
                MarketCommandSupport.Reject(context, command.PlayerId, "Market action denied: player not ready.");
                return;
            }

            if (!_marketSystem.TryBuy(player, command.ListingId, command.ExpectedTotalPrice, context.CurrentTick, out var error))
            {
                MarketCommandSupport.Reject(context, command.PlayerId, error ?? "Purchase denied.");
                return;
            }

            context.NotifyPlayer(command.PlayerId, "Purchase complete.");
        }
    }

    /// <summary>
    /// Cancels a listing owned by the resolved seller key; success means the market has returned
    /// the items, per the confirmation message.
    /// </summary>
    internal sealed class MarketCancelListingInputCommandHandler : ISimulationCommandHandler<MarketCancelListingInputCommand>
    {
        private readonly BrileTec.Simulation.Economy.MarketSystem? _marketSystem;

        public MarketCancelListingInputCommandHandler(BrileTec.Simulation.Economy.MarketSystem? marketSystem)
        {
            _marketSystem = marketSystem;
        }

        public void Apply(MarketCancelListingInputCommand command, SimulationCommandContext context)
        {
            if (_marketSystem is null)
            {
                MarketCommandSupport.Reject(context, command.PlayerId, "Market unavailable right now.");
                return;
            }

            if (!MarketCommandSupport.TryResolveSeller(context, command.PlayerId, out var player, out var sellerKey, out var identityError))
            {
                MarketCommandSupport.Reject(context, command.PlayerId, identityError!);
                return;
            }

            if (!_marketSystem.TryCancel(player!, sellerKey, command.ListingId, context.CurrentTick, out var error))
            {
                MarketCommandSupport.Reject(context, command.PlayerId, error ?? "Cancel denied.");
                return;
            }

            context.NotifyPlayer(command.PlayerId, "Listing cancelled; items returned.");
        }
    }

    /// <summary>
    /// Reloads market listings and the next listing id from a command. There is no player check,
    /// and the command is ignored if no market is configured.
    /// </summary>
    internal sealed class MarketRestoreCommandHandler : ISimulationCommandHandler<MarketRestoreCommand>
    {
        private readonly BrileTec.Simulation.Economy.MarketSystem? _marketSystem;

        public MarketRestoreCommandHandler(BrileTec.Simulation.Economy.MarketSystem? marketSystem)
        {
            _marketSystem = marketSystem;
        }

        public void Apply(MarketRestoreCommand command, SimulationCommandContext context)
        {
            _marketSystem?.Restore(command.NextListingId, command.Listings, context.CurrentTick);
        }
    }

    /// <summary>
    /// Applies one delivery grant to a player, passing the kind, listing, amount, item template,
    /// quantity and durability to the market. A missing market or an unspawned player ends it
    /// silently, and a dead but spawned player still receives the grant.
    /// </summary>
    internal sealed class MarketDeliveryGrantInputCommandHandler : ISimulationCommandHandler<MarketDeliveryGrantInputCommand>
    {
        private readonly BrileTec.Simulation.Economy.MarketSystem? _marketSystem;

        public MarketDeliveryGrantInputCommandHandler(BrileTec.Simulation.Economy.MarketSystem? marketSystem)
        {
            _marketSystem = marketSystem;
        }

        public void Apply(MarketDeliveryGrantInputCommand command, SimulationCommandContext context)
        {
            if (_marketSystem is null)
            {
                return;
            }

            var player = context.Context.GetPlayerIfExists(command.PlayerId);
            if (player is null || !player.IsSpawned)
            {
                return;
            }

            _marketSystem.ApplyDeliveryGrant(
                player,
                command.Kind,
                command.ListingId,
                command.Amount,
                command.ItemTemplateId,
                command.Quantity,
                command.Durability,
                context.CurrentTick);
        }
    }

    /// <summary>
    /// Asks to list the item in SlotIndex on the market for TotalPrice.
    /// </summary>
    public sealed class MarketCreateListingInputCommand : IOrderedCommand
    {
        public MarketCreateListingInputCommand(int tick, int playerId, int slotIndex, int totalPrice, int commandId = 0)
        {
            Tick = tick;
            PlayerId = playerId;
            SlotIndex = slotIndex;
            TotalPrice = totalPrice;
            CommandId = commandId;
        }

        public int Tick { get; }
        public int PlayerId { get; }
        public int SlotIndex { get; }
        public int TotalPrice { get; }
        public int CommandId { get; }
        public int SourceEntityId => PlayerId;
    }

    /// <summary>
    /// Asks to buy a listing. ListingId is a long, and ExpectedTotalPrice is the price the buyer
    /// expects to pay.
    /// </summary>
    public sealed class MarketBuyListingInputCommand : IOrderedCommand
    {
        public MarketBuyListingInputCommand(int tick, int playerId, long listingId, int expectedTotalPrice, int commandId = 0)
        {
            Tick = tick;
            PlayerId = playerId;
            ListingId = listingId;
            ExpectedTotalPrice = expectedTotalPrice;
            CommandId = commandId;
        }

        public int Tick { get; }
        public int PlayerId { get; }
        public long ListingId { get; }
        public int ExpectedTotalPrice { get; }
        public int CommandId { get; }
        public int SourceEntityId => PlayerId;
    }

    /// <summary>
    /// Asks to withdraw one of the player's own listings by its id.
    /// </summary>
    public sealed class MarketCancelListingInputCommand : IOrderedCommand
    {
        public MarketCancelListingInputCommand(int tick, int playerId, long listingId, int commandId = 0)
        {
            Tick = tick;
            PlayerId = playerId;
            ListingId = listingId;
            CommandId = commandId;
        }

        public int Tick { get; }
        public int PlayerId { get; }
        public long ListingId { get; }
        public int CommandId { get; }
        public int SourceEntityId => PlayerId;
    }
}
