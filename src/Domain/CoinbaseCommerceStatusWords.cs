using System;
using System.Collections.Generic;
using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain;

/// <summary>
/// The words Coinbase Commerce reports a checkout and a refund in.
/// Internal, like every class in this assembly the platform never sees.
/// </summary>
internal static class CoinbaseCommerceStatusWords
{
    /// <summary>
    /// The lookup is ordinal and case-sensitive, so "completed" in lower case maps to Unknown.
    /// Unknown is never a key and is reached only through the fallback. The null guard in the
    /// parsers is needed because a dictionary lookup with a null key throws.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, CoinbaseCommerceCheckoutStatus> CheckoutWords =
        new Dictionary<string, CoinbaseCommerceCheckoutStatus>(StringComparer.Ordinal)
        {
            ["ACTIVE"] = CoinbaseCommerceCheckoutStatus.Active,
            ["PROCESSING"] = CoinbaseCommerceCheckoutStatus.Processing,
            ["DEACTIVATED"] = CoinbaseCommerceCheckoutStatus.Deactivated,
            ["EXPIRED"] = CoinbaseCommerceCheckoutStatus.Expired,
            ["COMPLETED"] = CoinbaseCommerceCheckoutStatus.Completed,
            ["FAILED"] = CoinbaseCommerceCheckoutStatus.Failed,
            ["REFUNDED"] = CoinbaseCommerceCheckoutStatus.Refunded,
            ["PARTIALLY_REFUNDED"] = CoinbaseCommerceCheckoutStatus.PartiallyRefunded,
        };

    /// <summary>
    /// Refund words are kept apart from checkout words. COMPLETED and FAILED appear in both but map
    /// to different enums, so a refund status is never read as a checkout one.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, CoinbaseCommerceRefundStatus> RefundWords =
        new Dictionary<string, CoinbaseCommerceRefundStatus>(StringComparer.Ordinal)
        {
            ["PENDING"] = CoinbaseCommerceRefundStatus.Pending,
            ["COMPLETED"] = CoinbaseCommerceRefundStatus.Completed,
            ["FAILED"] = CoinbaseCommerceRefundStatus.Failed,
        };

    /// <summary>
    /// Maps Coinbase Commerce's checkout status vocabulary onto <see cref="CoinbaseCommerceCheckoutStatus"/>. Returns
    /// <see cref="CoinbaseCommerceCheckoutStatus.Unknown"/> for any word the connector was not written against, so
    /// the caller takes no decision from one.
    /// </summary>
    public static CoinbaseCommerceCheckoutStatus ParseCheckout(string? raw) =>
        raw is not null && CheckoutWords.TryGetValue(raw, out var status)
            ? status
            : CoinbaseCommerceCheckoutStatus.Unknown;

    /// <summary>
    /// Maps Coinbase Commerce's refund status vocabulary onto <see cref="CoinbaseCommerceRefundStatus"/>. Returns
    /// <see cref="CoinbaseCommerceRefundStatus.Unknown"/> for any word the connector was not written against, so
    /// the caller takes no decision from one.
    /// </summary>
    public static CoinbaseCommerceRefundStatus ParseRefund(string? raw) =>
        raw is not null && RefundWords.TryGetValue(raw, out var status)
            ? status
            : CoinbaseCommerceRefundStatus.Unknown;
}
