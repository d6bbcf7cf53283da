using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain;
using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Infrastructure;

/// <summary>
/// Builds the Coinbase Commerce paths this plugin will ever request.
///
/// <para>Every path is relative to <see cref="CoinbaseCommerceHosts.ApiBaseAddress"/>
/// and passed to <see cref="CoinbaseCommerceApiClient"/> as a relative
/// request. Only fixed segments and escaped identifiers make up a path,
/// so none can resolve outside that fixed base.</para>
/// </summary>
internal static class CoinbaseCommerceEndpoints
{
    /// <summary>
    /// The sandbox sits on the same host under a prefix. For example, Sandbox gives
    /// "/sandbox/api/v1/checkouts" and Live gives "/api/v1/checkouts".
    /// </summary>
    private const string SandboxPrefix = "/sandbox";
    private const string CheckoutsPath = "/api/v1/checkouts";
    /// <summary>
    /// These segments follow the escaped id, e.g. "/api/v1/checkouts/a%2Fb/refund" for id "a/b".
    /// The slash is escaped, so the id stays one segment.
    /// </summary>
    private const string RefundSegment = "refund";
    private const string DeactivateSegment = "deactivate";

    /// <summary>The checkouts collection for the routed host.</summary>
    public static string Checkouts(CoinbaseCommerceMode mode) => mode switch
    {
        CoinbaseCommerceMode.Sandbox => SandboxPrefix + CheckoutsPath,
        CoinbaseCommerceMode.Live => CheckoutsPath,
        _ => throw CoinbaseCommerceModes.Undefined(mode),
    };

    /// <summary>
    /// A single checkout. The id is escaped — it is Coinbase Commerce's
    /// own identifier and is never allowed to reshape the path.
    /// </summary>
    public static string Checkout(CoinbaseCommerceMode mode, string checkoutId) =>
        Checkouts(mode) + "/" + Uri.EscapeDataString(checkoutId);

    /// <summary>The refund of one checkout.</summary>
    public static string Refund(CoinbaseCommerceMode mode, string checkoutId) =>
        Checkout(mode, checkoutId) + "/" + RefundSegment;

    /// <summary>The deactivation of one checkout.</summary>
    public static string Deactivate(CoinbaseCommerceMode mode, string checkoutId) =>
        Checkout(mode, checkoutId) + "/" + DeactivateSegment;
}
