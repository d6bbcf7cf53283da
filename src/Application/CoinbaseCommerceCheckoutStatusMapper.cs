using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain;
using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Application;

/// <summary>
/// Maps a Coinbase Commerce checkout reading onto the plugin's payment view.
/// </summary>
internal static class CoinbaseCommerceCheckoutStatusMapper
{
    /// <summary>Maps one checkout reading.</summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="checkout"/> carries a status that has no mapping, which would be a new
    /// member of the domain type rather than anything Coinbase sent.
    /// </exception>
    public static GatewayPaymentStatus Map(
        CoinbaseCommerceCheckout checkout, string requestedId, ILogger logger)
    {
        // Unlike a cancellation, a read for the wrong checkout does not throw. It reports pending
        // with no amount, so nothing is credited from another checkout's data.
        if (!checkout.IsFor(requestedId))
        {
            logger.LogWarning(
                "Coinbase Commerce checkout {CheckoutId} was asked for but the answer is for another checkout, so it is reported as pending",
                requestedId);

            return new(
                GatewayPaymentState.Pending, null,
                CoinbaseCommerceCheckoutStatus.Unknown.ToString(), null, null, null);
        }

        var status = CoinbaseCommerceStatusWords.ParseCheckout(checkout.Status);
        var label = status.ToString();

        switch (status)
        {
            // Both states mean money reached the merchant. MapPaid checks the amounts before
            // anything is reported paid.
            case CoinbaseCommerceCheckoutStatus.Completed:
            case CoinbaseCommerceCheckoutStatus.PartiallyRefunded:
                return MapPaid(checkout, status, logger);

            // Coinbase moved the money to the merchant and every bit of it has come back.
            case CoinbaseCommerceCheckoutStatus.Refunded:
                logger.LogWarning(
                    "Coinbase Commerce checkout {CheckoutId} is refunded in full, so it is reported as declined; check whether the host still holds a credit for it",
                    requestedId);

                return new(GatewayPaymentState.Declined, null, label, null, null, null);

            // No money moved.
            case CoinbaseCommerceCheckoutStatus.Deactivated:
            case CoinbaseCommerceCheckoutStatus.Expired:
            case CoinbaseCommerceCheckoutStatus.Failed:
                return new(GatewayPaymentState.Declined, null, label, null, null, null);

            case CoinbaseCommerceCheckoutStatus.Active:
            case CoinbaseCommerceCheckoutStatus.Processing:
                return new(GatewayPaymentState.Pending, null, label, null, null, null);

            // A status this plugin does not name is read as pending rather than declined.
            case CoinbaseCommerceCheckoutStatus.Unknown:
                logger.LogWarning(
                    "Coinbase Commerce checkout {CheckoutId} has a status this plugin does not know, so it is reported as pending",
                    requestedId);

                return new(GatewayPaymentState.Pending, null, label, null, null, null);

            default:
                throw new ArgumentOutOfRangeException(nameof(checkout), status,
                    "The checkout status is not handled.");
        }
    }

    // The amount settled in the checkout's currency, or a pending reading when its amounts or its
    // currency do not check out.
    private static GatewayPaymentStatus MapPaid(
        CoinbaseCommerceCheckout checkout,
        CoinbaseCommerceCheckoutStatus status,
        ILogger logger)
    {
        var label = status.ToString();
        var currency = CoinbaseCommerceCurrencies.FromAlpha(checkout.FiatCurrency);
        // This stays 0 for Completed, so a completed checkout reports its full original amount.
        long refundedMinor = 0;

        // Each of these reports pending rather than paid: an unknown currency, an unreadable
        // amount, an amount of zero or less, or a partial refund whose refunds cannot be summed or
        // reach the original. For example, refunds of 5000 against 5000 make a partial refund
        // impossible.
        if (currency is null
            || !checkout.TryReadOriginalMinor(currency, out var originalMinor)
            || originalMinor <= 0
            || (status == CoinbaseCommerceCheckoutStatus.PartiallyRefunded
                && (!CoinbaseCommerceRefundTotals.TrySum(checkout.Refunds, currency, out refundedMinor)
                    || refundedMinor >= originalMinor)))
        {
            logger.LogWarning(
                "Coinbase Commerce checkout {CheckoutId} reads {Status} but its currency or amounts do not check out, so it is reported as pending",
                checkout.Id, label);

            return new(GatewayPaymentState.Pending, null, label, null, null, null);
        }

        // The settled amount is the charge amount less what was already returned.
        return new(
            GatewayPaymentState.Success, checkout.Id, label,
            originalMinor - refundedMinor, currency.Numeric, null);
    }
}
