namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Application;

using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain;
using global::Hostpanel.Sdk.Plugins.Enums;
using global::Hostpanel.Sdk.Plugins.Payment;

/// <summary>
/// Reads the state of one checkout off Coinbase and hands it to the host.
/// </summary>
internal sealed class CoinbaseCommerceStatusReader(
    ICoinbaseCommerceApi client,
    CoinbaseCommerceModeCheck modeCheck,
    Microsoft.Extensions.Logging.ILogger logger)
{
    /// <summary>
    /// The detail handed to the host for a checkout Coinbase does not know.
    /// </summary>
    private const string UnknownCheckoutText = "NotFound";

    /// <summary>Asks Coinbase for the checkout and maps it to the host's payment status.</summary>
    public async Task<GatewayPaymentStatus> ReadAsync(string requestedId, CancellationToken ct)
    {
        CoinbaseCommerceCheckout? checkout = await client.GetCheckoutAsync(requestedId, ct);
        if (checkout is null)
        {
            // A checkout Coinbase does not know of may belong to the other mode.
            await modeCheck.ThrowWhenCheckoutIsInOtherModeAsync(requestedId, ct);
            // An unknown checkout reaches the host as Declined with "NotFound" as its detail, with
            // no amount or further data.
            return new GatewayPaymentStatus(GatewayPaymentState.Declined, null, UnknownCheckoutText, null);
        }

        // The requested id goes along with the answer, not just the checkout Coinbase returned.
        return CoinbaseCommerceCheckoutStatusMapper.Map(checkout, requestedId, logger);
    }
}
