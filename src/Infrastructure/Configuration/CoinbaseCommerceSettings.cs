/*
 * Reads the plugin's configuration through the supplied lookup, re-reading on every call with
 * nothing cached. Each value is trimmed, and blank or missing values count as unset. Mode falls
 * back to sandbox and the currency to USD. Signer checks the key name and the PEM before building
 * a token signer, so bad settings fail with an InvalidOperationException that names the setting.
 */
using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain;
using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain.Enums;
using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Infrastructure.Authentication;

namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Infrastructure.Configuration;

/// <summary>
/// The plugin's settings, read through a key lookup.
/// </summary>
internal sealed class CoinbaseCommerceSettings(Func<string, string?> read)
{
    private const string DefaultCurrency = "USD";

    /// <summary>
    /// An unset mode means sandbox, but a set value that does not parse throws rather than falling
    /// back.
    /// </summary>
    public CoinbaseCommerceMode Mode() => Optional(CoinbaseCommerceConfigKeys.Mode) switch
    {
        null => CoinbaseCommerceMode.Sandbox,
        var raw => CoinbaseCommerceModes.TryParse(raw, out var parsed)
            ? parsed
            : throw Invalid(CoinbaseCommerceConfigKeys.Mode, "must be 'sandbox' or 'live'"),
    };

    /// <summary>The currency as configured, defaulted when unset.</summary>
    public string CurrencyAlpha() => Optional(CoinbaseCommerceConfigKeys.Currency) ?? DefaultCurrency;

    /// <summary>The pricing currency; throws if it is not one of ours.</summary>
    public CoinbaseCommerceCurrency Currency() =>
        CoinbaseCommerceCurrencies.FromAlpha(CurrencyAlpha())
        ?? throw Invalid(CoinbaseCommerceConfigKeys.Currency, "must name a currency this plugin prices in");

    /// <summary>The webhook signing secret, or <see langword="null"/> when unset.</summary>
    public string? WebhookSecret() => Optional(CoinbaseCommerceConfigKeys.WebhookSecret);

    /// <summary>A token signer built from the API key, whose secret Coinbase issues as a PEM.</summary>
    public CoinbaseCommerceTokenSigner Signer(TimeProvider time)
    {
        // The name must be present and well formed before the secret is read, so a missing name is
        // reported first.
        var name = Optional(CoinbaseCommerceConfigKeys.ApiKeyName) ?? throw Required(CoinbaseCommerceConfigKeys.ApiKeyName);
        if (!CoinbaseCommerceApiKeys.IsWellFormedName(name))
        {
            throw Invalid(CoinbaseCommerceConfigKeys.ApiKeyName, "must be visible ASCII only, with no space");
        }

        // Escaped line breaks are expanded before the PEM check, so the check sees exactly the
        // text the signer will later load.
        var secret = CoinbaseCommerceApiKeys.NormalizeSecret(
            Optional(CoinbaseCommerceConfigKeys.ApiKeySecret) ?? throw Required(CoinbaseCommerceConfigKeys.ApiKeySecret));
        if (!CoinbaseCommerceTokenSigner.CanSignWith(secret))
        {
            throw Invalid(
                CoinbaseCommerceConfigKeys.ApiKeySecret,
                "must be the PEM of an ECDSA private key; create the API key with the ECDSA signature algorithm");
        }

        // The signer receives the normalized secret, not the raw setting.
        return new CoinbaseCommerceTokenSigner(name, secret, time);
    }

    private static InvalidOperationException Required(string setting) =>
        new($"Coinbase Commerce: '{setting}' setting is required.");

    private static InvalidOperationException Invalid(string setting, string rule) =>
        new($"Coinbase Commerce: the '{setting}' setting {rule}.");

    private string? Optional(string key)
    {
        // A value that is only whitespace trims to empty and is treated as unset.
        var value = read(key)?.Trim();
        return string.IsNullOrEmpty(value) ? null : value;
    }
}
