using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain;

internal sealed record CoinbaseCommerceCheckout(
    string Id,
    string Url,
    string? Status,
    string? FiatAmount,
    string? FiatCurrency,
    IReadOnlyList<CoinbaseCommerceRefund> Refunds)
{
    /// <summary>The checkout's own total as whole minor units, when it is in that currency.</summary>
    public bool TryReadOriginalMinor(CoinbaseCommerceCurrency currency, out long amountMinor)
    {
        // Ordinal, so case must match: a checkout in another currency, or with none, yields false
        // and 0, never a converted amount.
        if (string.Equals(FiatCurrency, currency.Alpha, StringComparison.Ordinal))
        {
            return currency.TryReadMinor(FiatAmount, out amountMinor);
        }

        amountMinor = 0L;
        return false;
    }

    /// <summary>Whether this checkout is the one a caller asked for.</summary>
    public bool IsFor(string requestedId) => string.Equals(Id, requestedId, StringComparison.Ordinal);
}
