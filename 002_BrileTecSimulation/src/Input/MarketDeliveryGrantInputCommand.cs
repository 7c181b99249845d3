/*
 * An immutable ordered command that grants one delivery to one player at a given tick. It bundles
 * the delivery's Guid, a kind byte, a market listing id, an amount and item fields (template,
 * quantity, durability), and CommandId defaults to 0 when omitted.
 */
using System;

namespace BrileTec.Simulation.Input;

public sealed class MarketDeliveryGrantInputCommand : IOrderedCommand
{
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
        DeliveryId = deliveryId;
        Kind = kind;
        ListingId = listingId;
        Amount = amount;
        ItemTemplateId = itemTemplateId;
        Quantity = quantity;
        Durability = durability;
        CommandId = commandId;
    }

    public int Tick { get; }

    public int PlayerId { get; }

    public Guid DeliveryId { get; }

    public byte Kind { get; }

    public long ListingId { get; }

    public int Amount { get; }

    public int ItemTemplateId { get; }

    public int Quantity { get; }

    public int Durability { get; }

    public int CommandId { get; }

    /// <summary>
    /// Mirrors PlayerId, so the command is attributed to the receiving player.
    /// </summary>
    public int SourceEntityId => PlayerId;
}
