using System;
using System.Linq;

namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain;

/// <summary>
/// The fiat currencies the connector accepts for Coinbase Commerce. Paying in anything else is rejected up front.
/// Internal, like every class in this assembly the platform never sees.
/// </summary>
internal static class CoinbaseCommerceCurrencies
{
    // Anything else is refused up front rather than left to surface as a failed charge.
    private static readonly CoinbaseCommerceCurrency[] Supported =
    [
        new("AED", "784"),
        new("AUD", "036"),
        new("BGN", "975"),
        new("BRL", "986"),
        new("CAD", "124"),
        new("CHF", "756"),
        new("CNY", "156"),
        new("CZK", "203"),
        new("DKK", "208"),
        new("EUR", "978"),
        new("GBP", "826"),
        new("HKD", "344"),
        new("HUF", "348"),
        new("ILS", "376"),
        new("INR", "356"),
        new("JPY", "392", 0),
        new("KRW", "410", 0),
        new("MXN", "484"),
        new("MYR", "458"),
        new("NOK", "578"),
        new("NZD", "554"),
        new("PHP", "608"),
        new("PLN", "985"),
        new("QAR", "634"),
        new("RON", "946"),
        new("SAR", "682"),
        new("SEK", "752"),
        new("SGD", "702"),
        new("THB", "764"),
        new("TRY", "949"),
        new("USD", "840"),
        new("ZAR", "710"),
    ];

    /// <summary>The supported row with this alphabetic code, or nothing.</summary>
    public static CoinbaseCommerceCurrency? FromAlpha(string alpha) =>
        Supported.FirstOrDefault(c => string.Equals(c.Alpha, alpha, StringComparison.Ordinal));

    /// <summary>The supported row with this numeric code, or nothing.</summary>
    public static CoinbaseCommerceCurrency? FromNumeric(string numeric) =>
        Supported.FirstOrDefault(c => string.Equals(c.Numeric, numeric, StringComparison.Ordinal));
}
