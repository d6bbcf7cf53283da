using System;
using System.Diagnostics.CodeAnalysis;

namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain;

/// <summary>
/// The endpoints this connector talks to, named once so a verification compares against the same strings the client
/// uses. Internal, like every class in this assembly the platform never sees.
/// </summary>
internal static class CoinbaseCommerceHosts
{
    /// <summary>The one host the client is allowed to reach.</summary>
    public const string ApiHost = "business.coinbase.com";

    /// <summary>The hosted payment page an authorisation is sent to.</summary>
    public const string PaymentPageHost = "payments.coinbase.com";

    /// <summary>The only base address the client is allowed to reach.</summary>
    public static Uri ApiBaseAddress => new($"{Uri.UriSchemeHttps}://{ApiHost}");

    /// <summary>
    /// True when <paramref name="url"/> is the hosted payment page, and none other. An address that cannot be parsed,
    /// uses any other scheme or port, names any other host or carries credentials is not one the connector sends
    /// anyone toward.
    /// </summary>
    public static bool TryReadPaymentPage(string? url, [NotNullWhen(true)] out Uri? page)
    {
        // Uri.TryCreate returns false for null or relative text. The host must match exactly,
        // ignoring case, so a subdomain or a longer name is refused. An explicit ":443" still
        // counts as the default port, while ":8443" does not.
        if (Uri.TryCreate(url, UriKind.Absolute, out var parsed)
            && parsed.Scheme == Uri.UriSchemeHttps
            && parsed.IsDefaultPort
            && parsed.UserInfo.Length == 0
            && parsed.Host.Equals(PaymentPageHost, StringComparison.OrdinalIgnoreCase))
        {
            page = parsed;
            return true;
        }

        // On refusal the out value is always null, so a caller cannot follow a half-checked
        // address.
        page = null;
        return false;
    }
}
