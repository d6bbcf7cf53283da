using System;

namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain;

/// <summary>
/// One currency the connector accepts, by its alphabetic and numeric code and its ISO 4217 minor-unit digits. Internal,
/// like every class in this assembly the platform never sees.
/// </summary>
internal sealed record CoinbaseCommerceCurrency(string Alpha, string Numeric, int Exponent = 2)
{
    /// <summary>
    /// Converts a Coinbase Commerce fiat decimal into minor currency units through <see cref="CoinbaseCommerceAmounts"/>.
    /// Returns false when the text is empty, negative or cannot be converted, so there is no exact amount.
    /// </summary>
    public bool TryReadMinor(string? text, out long amountMinor)
    {
        amountMinor = 0;

        // Null and empty text both end here, which lets a caller pass an absent amount straight
        // in.
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        // The exponent decides how many minor units the text scales to; a sign, or a figure that
        // is not exact at that precision, gives false.
        return CoinbaseCommerceAmounts.TryParseMinor(text, this, out amountMinor);
    }
}
