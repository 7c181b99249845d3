using System;
using BrileTec.Simulation.Logging;

namespace BrileTec.Simulation.Input;

/// <summary>
/// Authoritative delivery of a market listing purchased/cancelled while the character was
/// offline (or while the source world could not inline-deliver), applied when that character
/// next loads. Identified by a stable <see cref="DeliveryId"/> for idempotency.
/// Never client-controlled. Uses only deterministic integer fields.
/// </summary>
public sealed class MarketDeliveryGrantInputCommand : IOrderedCommand
{
    public int Tick { get; }
    public int PlayerId { get; }
    public Guid DeliveryId { get; }
    /// <summary>
    /// Kind is a raw byte; its meaning is decided by whatever applies the grant, not here.
    /// </summary>
    public byte Kind { get; }
    public long ListingId { get; }
    public int Amount { get; }
    public int ItemTemplateId { get; }
    public int Quantity { get; }
    public int Durability { get; }
    public int CommandId { get; }
    /// <summary>
    /// Credits the grant to the receiving player, so ordering and attribution follow that
    /// character.
    /// </summary>
    public int SourceEntityId => PlayerId;

    public MarketDeliveryGrantInputCommand(
        int tick,
        int playerId,
        Guid deliveryId,
        byte kind,
        long listingId,
        int amount,
        int itemTemplateId,
        int quantity,
        int durability,
        int commandId = 0)
    {
        Tick = tick;
        PlayerId = playerId;
        // The same DeliveryId arriving twice must be applied once; this is the key that makes
        // repeated grants safe to replay.
        DeliveryId = deliveryId;
        Kind = kind;
        ListingId = listingId;
        Amount = amount;
        ItemTemplateId = itemTemplateId;
        Quantity = quantity;
        Durability = durability;
        CommandId = commandId;
    }
}
