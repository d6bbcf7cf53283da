using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain;

/// <summary>
/// The checkout statuses in which Coinbase accepts a refund request.
/// </summary>
internal static class CoinbaseCommerceCheckoutStates
{
    /// <summary>Whether Coinbase accepts a refund of a checkout in this status.</summary>
    public static bool IsRefundable(CoinbaseCommerceCheckoutStatus status) =>
        status is CoinbaseCommerceCheckoutStatus.Completed
            or CoinbaseCommerceCheckoutStatus.PartiallyRefunded
            or CoinbaseCommerceCheckoutStatus.Refunded;
}
