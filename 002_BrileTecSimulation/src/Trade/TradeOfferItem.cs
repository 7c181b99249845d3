namespace BrileTec.Simulation.Trade;

/// <summary>
/// One inventory slot put into a trade offer, with the item as it was when offered; the trade is
/// executed only while the slot still holds exactly this.
/// </summary>
public readonly record struct TradeOfferItem(int SlotIndex, int TemplateId, int Quantity, int Durability);
