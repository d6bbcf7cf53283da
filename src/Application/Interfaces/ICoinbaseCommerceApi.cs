namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Application.Interfaces;

using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain;
using global::Hostpanel.Sdk.Plugins.Payment;

/// <summary>
/// A narrow view of Coinbase Commerce, so the logic above it can be exercised with no network.
/// </summary>
internal interface ICoinbaseCommerceApi
{
    /// <summary>
    /// Creates a hosted checkout for the instruction and returns it.
    /// </summary>
    Task<CoinbaseCommerceCheckout> CreateCheckoutAsync(
        PaymentInstruction instruction,
        CoinbaseCommerceCurrency currency,
        string idempotencyKey,
        CancellationToken ct);

    /// <summary>
    /// Reads one checkout, or null when Coinbase does not know it.
    /// </summary>
    Task<CoinbaseCommerceCheckout?> GetCheckoutAsync(string checkoutId, CancellationToken ct);

    /// <summary>
    /// Asks Coinbase to refund some or all of a checkout, carrying the given reason with the refund. This method does not verify that
    /// the checkout exists or is paid.
    /// </summary>
    Task<CoinbaseCommerceRefund> RefundCheckoutAsync(
        string checkoutId,
        long amountMinor,
        CoinbaseCommerceCurrency currency,
        string idempotencyKey,
        string reason,
        CancellationToken ct);

    /// <summary>
    /// Deactivates a checkout so it takes no further payment, and returns it, or null when Coinbase refused or gave no usable answer.
    /// </summary>
    Task<CoinbaseCommerceCheckout?> DeactivateCheckoutAsync(string checkoutId, CancellationToken ct);

    /// <summary>
    /// Checks the saved API key against Coinbase.
    /// </summary>
    Task<CoinbaseCommerceKeyCheck> CheckApiKeyAsync(CancellationToken ct);
}
