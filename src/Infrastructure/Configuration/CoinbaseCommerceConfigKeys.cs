namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Infrastructure.Configuration;

/// <summary>
/// The keys this gateway's configuration is stored under.
/// </summary>
internal static class CoinbaseCommerceConfigKeys
{
    /// <summary>Which Coinbase service the saved credentials are for: the sandbox or the live one.</summary>
    public const string Mode = "mode";

    /// <summary>The API key's name, as Coinbase issued it.</summary>
    public const string ApiKeyName = "api_key_name";

    /// <summary>The API key's private half.</summary>
    public const string ApiKeySecret = "api_key_secret";

    /// <summary>The currency payments and refunds are made in.</summary>
    public const string Currency = "currency";

    /// <summary>The secret every webhook Coinbase sends is signed with.</summary>
    public const string WebhookSecret = "webhook_secret";
}
