using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain;
using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Application;

/// <summary>
/// Tells a payment apart from one that is unknown in a mode the module is not set to.
/// </summary>
/// <remarks>
/// A checkout taken in the other mode is not found in the mode that is set. Asking the other mode
/// once, only when the checkout that was asked for is not there, turns that answer into one that
/// names the cause.
/// </remarks>
internal sealed class CoinbaseCommerceModeCheck
{
    private readonly CoinbaseCommerceMode _mode;
    /// <summary>
    /// This is a factory, so a normal read never builds the second client.
    /// </summary>
    private readonly Func<ICoinbaseCommerceApi> _otherClient;

    /// <summary>
    /// Wires the check to the mode in force and to the client of the other mode, which is only
    /// built when an answer turns out to need it.
    /// </summary>
    public CoinbaseCommerceModeCheck(
        CoinbaseCommerceMode mode, Func<ICoinbaseCommerceApi> otherClient)
    {
        _mode = mode;
        _otherClient = otherClient;
    }

    /// <summary>
    /// Throws the refusal that names the other Coinbase mode, when the checkout exists in that
    /// mode.
    /// </summary>
    public async Task ThrowWhenCheckoutIsInOtherModeAsync(string checkoutId, CancellationToken ct)
    {
        // There is one call to the other mode, made only after the set mode has missed.
        var found = await _otherClient()
            .GetCheckoutAsync(checkoutId, ct);
        if (found is null)
        {
            // The other mode does not know it either. Returning leaves the outcome to the caller.
            return;
        }

        var other = CoinbaseCommerceModes.Other(_mode);

        throw new CoinbaseCommerceRefusalException(
            CoinbaseCommerceRefusalKind.ModeMismatch,
            $"Coinbase Commerce: the checkout exists in {CoinbaseCommerceModes.Name(other)} mode, "
                + $"but the plugin is set to {CoinbaseCommerceModes.Name(_mode)} mode. "
                + "Set the 'mode' setting to match the payment.");
    }
}
