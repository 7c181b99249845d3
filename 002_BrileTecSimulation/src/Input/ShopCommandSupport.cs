/*
 * Converts a shop system failure code into the rejection reason sent back to the client, so the
 * buy and sell handlers share one mapping.
 */
using System.Diagnostics.CodeAnalysis;
using BrileTec.Simulation.Systems;

namespace BrileTec.Simulation.Input;

/// <summary>
/// Shared command translation helpers for shop command handlers.
/// </summary>
internal static class ShopCommandSupport
{
    internal static CommandRejectionReason MapShopFailureToReason(ShopCommandFailure failure, bool isBuy)
    {
        // The three context failures all become ShopContextInvalid. Every other failure, including
        // any value not listed, becomes ShopBuyRejected or ShopSellRejected according to isBuy.
        return failure switch
        {
            ShopCommandFailure.NpcContextInvalid => CommandRejectionReason.ShopContextInvalid,
            ShopCommandFailure.PlayerNotReady => CommandRejectionReason.ShopContextInvalid,
            ShopCommandFailure.NpcHasNoShop => CommandRejectionReason.ShopContextInvalid,
            ShopCommandFailure.ShopUnavailable => CommandRejectionReason.ShopUnavailable,
            _ => isBuy ? CommandRejectionReason.ShopBuyRejected : CommandRejectionReason.ShopSellRejected
        };
    }
}
