using System;
using Hostpanel.Sdk.Plugins.Payment;

namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain;

/// <summary>
/// One currency the connector accepts, by its alphabetic and numeric code. Internal, like every class in this assembly
/// the platform never sees.
/// </summary>
internal sealed record CoinbaseCommerceCurrency(string Alpha, string Numeric)
{
    /// <summary>
    /// Converts a Coinbase Commerce fiat decimal into minor currency units through the shared SDK conversion. Returns
    /// false when the text is empty, negative or cannot be converted, so there is no exact amount.
    /// </summary>
    public bool TryReadMinor(string text, out long amountMinor)
    {
        amountMinor = 0;

        // Null and empty text both end here, which lets a caller pass an absent amount straight
        // in.
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        try
        {
            // The alphabetic code decides how many minor units the text scales to.
            var minor = PluginMoney.ToMinorUnits(text, Alpha);

            if (minor < 0)
            {
                return false;
            }

            amountMinor = minor;
            return true;
        }
        catch (Exception exception) when (exception is FormatException or OverflowException)
        {
            // Only format and overflow failures become false; any other exception still
            // propagates.
            return false;
        }
    }
}
