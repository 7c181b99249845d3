/*
 * Immutable records for one player's view of a trade: each offer's gold, item entries and
 * confirmation, plus the session and partner details.
 */
using System;
using System.Collections.Generic;

namespace BrileTec.Shared.Networking;

public sealed record TradeOfferEntry(int TemplateId, int Quantity);

public sealed record TradeOfferView(int Gold, IReadOnlyList<TradeOfferEntry> Items, bool Confirmed)
{
    public static readonly TradeOfferView Empty = new(0, Array.Empty<TradeOfferEntry>(), false);
}

public sealed record TradeStateView(
    int ViewerPlayerId,
    int SessionId,
    byte State,
    bool ViewerIsProposer,
    int PartnerPlayerId,
    string PartnerName,
    TradeOfferView MyOffer,
    TradeOfferView PartnerOffer)
{
    /// <summary>
    /// Session id 0 means no trade; the serializer writes such a view as a single zero byte.
    /// </summary>
    public bool HasContent => SessionId != 0;

    public static TradeStateView Empty(int viewerPlayerId) => new(
        viewerPlayerId, 0, 0, false, 0, string.Empty,
        TradeOfferView.Empty, TradeOfferView.Empty);
}
