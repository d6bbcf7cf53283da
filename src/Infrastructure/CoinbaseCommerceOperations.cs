namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Infrastructure;

/// <summary>
/// Names of the Coinbase Commerce operations this gateway performs.
/// </summary>
internal static class CoinbaseCommerceOperations
{
    /// <summary>
    /// Each value is distinct plain text, so one operation can be told from another by name.
    /// </summary>
    public const string CreateCheckout = "create checkout";

    public const string GetCheckout = "get checkout";

    public const string RefundCheckout = "refund checkout";

    public const string DeactivateCheckout = "deactivate checkout";

    public const string CheckApiKey = "check API key";
}
