using System;
using System.Collections.Generic;
using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain;

/// <summary>
/// Totals the refunds of a charge, so the connector can see what remains refundable on it. Internal, like every class
/// in this assembly the platform never sees.
/// </summary>
internal static class CoinbaseCommerceRefundTotals
{
    /// <summary>
    /// Sum the amounts of the refunds that still stand, in minor units. A refund that has failed moved no money back,
    /// so it counts for nothing here. Returns false when the arithmetic cannot be made exact, so there is no
    /// trustworthy total: another currency, overflow, or a figure that is not a whole number of minor units.
    /// </summary>
    public static bool TrySum(
        IReadOnlyList<CoinbaseCommerceRefund> refunds,
        CoinbaseCommerceCurrency currency,
        out long totalMinor)
    {
        // An empty list sums to zero and succeeds.
        var total = 0L;

        foreach (var refund in refunds)
        {
            // Only a refund reported as failed is skipped. Pending, completed and unrecognised
            // words all count against what remains refundable.
            if (CoinbaseCommerceStatusWords.ParseRefund(refund.Status) is CoinbaseCommerceRefundStatus.Failed)
            {
                continue;
            }

            // The currency match is ordinal, so "usd" does not match "USD". A missing amount fails
            // in TryReadMinor. Overflow is tested by subtraction so the check itself cannot
            // overflow.
            if (!string.Equals(refund.FiatCurrency, currency.Alpha, StringComparison.Ordinal)
                || !currency.TryReadMinor(refund.FiatAmount!, out var amountMinor)
                || amountMinor > long.MaxValue - total)
            {
                // One unreadable refund voids the whole total rather than undercounting it.
                totalMinor = 0;
                return false;
            }

            total += amountMinor;
        }

        totalMinor = total;
        return true;
    }
}
