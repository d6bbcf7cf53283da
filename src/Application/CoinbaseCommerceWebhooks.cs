namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Application;

using System.Net;
using System.Text;
using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain;
using global::Hostpanel.Sdk.Plugins.Endpoints;
using global::Hostpanel.Sdk.Plugins.Enums;
using global::Hostpanel.Sdk.Plugins.Host;
using Microsoft.Extensions.Logging;

/// <summary>
/// Handles the one call this gateway receives from Coinbase: a webhook. The body is first proved to have come from someone who knows
/// the webhook's secret, and only then read for the checkout it is about. A call that does not pass is turned away without detail
/// about why. A call that passes only asks the host to re-read the checkout it names.
/// </summary>
internal sealed class CoinbaseCommerceWebhooks(ILogger logger, TimeProvider time)
{
    /// <summary>The route the plugin declares for this call.</summary>
    public const string Route = "/webhook";

    /// <summary>
    /// The largest body accepted; a larger one is refused by its length before it is read.
    /// </summary>
    public const int MaxBodyBytes = 64 * 1024;

    private const string TextPlain = "text/plain; charset=utf-8";

    private const string Acknowledged = "ok";

    private const string Refused = "Invalid signature";

    private const string NotConfigured = "Webhook secret is not configured";

    private const string TooLarge = "Body too large";

    private const string RouteNotFoundCode = "route_not_found";

    /// <summary>Verifies and acknowledges one call; a call this gateway does not serve is turned away before any of it is read.</summary>
    public async Task<PluginReply> HandleAsync(PluginCall call, string? secret, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(call);

        // A call for any other area, method or route gets a bare 404 before the secret, body or
        // headers are looked at.
        if (call.Area is not PluginArea.WebhookHandling || call.Method is not PluginRouteMethod.Post || call.Route != Route)
        {
            return PluginReply.Problem((int)HttpStatusCode.NotFound, RouteNotFoundCode);
        }

        // With no secret nothing can be verified, so every webhook is refused until one is set.
        if (string.IsNullOrEmpty(secret))
        {
            logger.LogWarning("A Coinbase webhook arrived but no webhook secret is set, so it cannot be verified");
            return Text(HttpStatusCode.Forbidden, NotConfigured);
        }

        // Size is checked before the signature, so an oversized body is never hashed. The limit is
        // 65536 bytes.
        if (call.Body.Length > MaxBodyBytes)
        {
            logger.LogWarning("A Coinbase webhook body over the size limit was ignored");
            return Text(HttpStatusCode.RequestEntityTooLarge, TooLarge);
        }

        string? signature = HeaderValue(call.Headers, CoinbaseCommerceWebhookSignature.HeaderName);
        // The current time comes from the injected TimeProvider, so the check can be run against a
        // fixed clock.
        if (!CoinbaseCommerceWebhookSignature.IsAuthentic(secret, signature, call.Body.Span, time.GetUtcNow()))
        {
            logger.LogWarning("A Coinbase webhook failed signature verification and was ignored");
            return Text(HttpStatusCode.Forbidden, Refused);
        }

        // The checkout id is read only after verification, so an unsigned body is never parsed.
        if (!CoinbaseCommerceWebhookPayloads.TryReadCheckoutId(call.Body, out string? checkoutId))
        {
            logger.LogWarning("A verified Coinbase webhook did not name a checkout and was dropped");
            // A verified body that names no checkout gets the same 200 "ok" as one that does.
            return Text(HttpStatusCode.OK, Acknowledged);
        }

        // A host without the payment API still gets a 200. The checkout is then read on the host's
        // own schedule.
        if (call.Host is IPluginHostPaymentApi paymentApi)
        {
            await paymentApi.RequestOrderReadAsync(checkoutId, ct);
        }
        else
        {
            logger.LogInformation(
                "A Coinbase webhook for checkout {CheckoutId} was verified, but the host cannot be asked to read it now; it settles on the host's own schedule",
                checkoutId);
        }

        return Text(HttpStatusCode.OK, Acknowledged);
    }

    /// <summary>A plain-text answer.</summary>
    private static PluginReply Text(HttpStatusCode status, string body) =>
        PluginReply.Raw((int)status, Encoding.UTF8.GetBytes(body), TextPlain);

    private static string? HeaderValue(IReadOnlyDictionary<string, IReadOnlyList<string>> headers, string name)
    {
        foreach ((string key, IReadOnlyList<string> values) in headers)
        {
            // Header names match ignoring case. A matching name with no values is skipped and the
            // search goes on. Only the first value is used.
            if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase) && values.Count > 0)
            {
                return values[0];
            }
        }

        return null;
    }
}
