using System.Net.Http;
using Hostpanel.Sdk.Base;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Lifecycle;
using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Application;
using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain;
using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain.Enums;
using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Infrastructure;
using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Infrastructure.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce;

/// <summary>
/// Coinbase Commerce payment gateway: it takes crypto payments on a Coinbase Commerce hosted
/// checkout, against its live or sandbox API.
/// </summary>
/// <remarks>
/// The host asks this plugin to create a checkout and points the payer at the provider's hosted
/// page. The outcome is taken from signed notifications and from the status read, and an open
/// checkout can be cancelled or a paid one refunded.
/// </remarks>
public sealed class CoinbaseCommercePaymentGateway
    : PaymentGatewayBase, IPaymentPlugin, IPaymentCancelPlugin, IPluginEndpoints, IPluginStatus
{
    /// <summary>The id the plugin registers itself under.</summary>
    public const string PluginId = "coinbasecommerce";

    // The currency field of a payment request carries an empty string when the gateway takes no
    // choice of currency.
    private const string NoCurrency = "";

    // The longest order number a checkout is created for.
    private const int MaxOrderNumberLength = 100;

    private readonly ILogger<CoinbaseCommercePaymentGateway> _logger;
    private readonly HttpClient _http;
    private readonly TimeProvider _time;
    private readonly CoinbaseCommerceSettings _settings;

    /// <summary>
    /// Wires the gateway with its settings, its logger and the shared HTTP client.
    /// </summary>
    public CoinbaseCommercePaymentGateway(IConfiguration configuration,
        ILogger<CoinbaseCommercePaymentGateway> logger,
        IHttpClientFactory httpClientFactory)
        : this(configuration, logger, httpClientFactory.CreateClient(PluginId), TimeProvider.System)
    {
    }

    /// <summary>
    /// The clock and client come in directly, so signing and webhook time checks can run against a
    /// supplied clock. The public constructor uses the named client and the system clock.
    /// </summary>
    internal CoinbaseCommercePaymentGateway(IConfiguration configuration,
        ILogger<CoinbaseCommercePaymentGateway> logger,
        HttpClient httpClient,
        TimeProvider time)
        : base(PluginId, configuration, logger)
    {
        _logger = logger;
        _http = httpClient;
        _time = time;
        // Every operation asks the settings for mode, currency and keys at call time, rather than
        // holding them.
        _settings = new CoinbaseCommerceSettings(GetConfig);
    }

    // Empty when the configured currency is one the plugin cannot price checkouts in.
    /// <inheritdoc/>
    public string CurrencyCode => ConfiguredCurrency()?.Numeric ?? NoCurrency;

    /// <inheritdoc/>
    public bool AcceptsCurrency(string currencyNumeric) => CoinbaseCommerceCurrencies.FromNumeric(currencyNumeric) is not null;

    /// <inheritdoc/>
    public async Task<PaymentSession> CreatePaymentAsync(PaymentInstruction instruction, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);

        // Bad input is refused here, before any client is built or any request is sent.
        if (instruction.AmountMinor <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(instruction), instruction.AmountMinor,
                "A payment amount must be positive.");
        }

        // A whitespace-only order number counts as empty.
        if (string.IsNullOrWhiteSpace(instruction.OrderNumber) || instruction.OrderNumber.Length > MaxOrderNumberLength)
        {
            throw new ArgumentException(
                $"The order number must be 1 to {MaxOrderNumberLength} characters.", nameof(instruction));
        }

        // A relative address, or one over plain http, is refused.
        if (!Uri.TryCreate(instruction.ReturnUrl, UriKind.Absolute, out var returnUri)
            || returnUri.Scheme != Uri.UriSchemeHttps)
        {
            throw new ArgumentException("The return URL must be an absolute https address.", nameof(instruction));
        }

        // The currency is resolved before the client, so an unpriced currency throws without a
        // network call.
        var currency = ChargeCurrency(instruction.Currency);
        var client = CreateClient(_settings.Mode());

        // The checkout's request id is derived from the order number alone.
        var checkout = await client.CreateCheckoutAsync(
            instruction, currency,
            CoinbaseCommerceRequestIds.ForCheckout(instruction.OrderNumber), ct);
        // Later calls refuse any id that fails this same test, so a session holding one could
        // never be read, refunded or cancelled.
        if (!CoinbaseCommerceIdentifiers.IsWellFormed(
                checkout.Id))
        {
            throw new CoinbaseCommerceRefusalException(
                CoinbaseCommerceRefusalKind.MissingCheckoutId,
                "Coinbase Commerce: the answer names no checkout id, or one that Coinbase does not " +
                    "write.");
        }

        // The payer is only sent to an address on Coinbase's own payment page.
        if (!CoinbaseCommerceHosts.TryReadPaymentPage(checkout.Url, out var paymentPage))
        {
            throw new CoinbaseCommerceRefusalException(
                CoinbaseCommerceRefusalKind.ForeignRedirect,
                "Coinbase Commerce: the answer names an address to send the payer to that is not " +
                    "Coinbase's own.");
        }

        // Amounts must match exactly in minor units. Asking 1999 and getting 2000 back is refused,
        // and so is an amount that cannot be read.
        if (!MatchesRequest(checkout, instruction.AmountMinor, currency))
        {
            throw new CoinbaseCommerceRefusalException(
                CoinbaseCommerceRefusalKind.AmountMismatch,
                "Coinbase Commerce: the checkout that was created does not carry the amount that " +
                    "was asked for.");
        }

        // The session carries the vetted page address, not the raw URL from the answer.
        return new PaymentSession(checkout.Id, paymentPage.AbsoluteUri);
    }

    /// <inheritdoc/>
    public async Task<GatewayPaymentStatus> GetStatusAsync(string gatewayOrderId, CancellationToken ct)
    {
        // The id is checked before any client is built.
        RequireCheckoutId(gatewayOrderId);

        var mode = _settings.Mode();
        var reader = new CoinbaseCommerceStatusReader(
            CreateClient(mode), ModeCheckFor(mode), _logger);
        return await reader.ReadAsync(gatewayOrderId, ct);
    }

    /// <inheritdoc/>
    public async Task<string> RefundAsync(RefundInstruction instruction, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);

        RequireCheckoutId(instruction.GatewayOrderId);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(instruction.AmountMinor);
        // Zero already refunded is allowed, but the refund itself must be above zero.
        ArgumentOutOfRangeException.ThrowIfNegative(instruction.AlreadyRefundedMinor);

        // Each refund carries its own request id, taken from the host's refund id.
        var requestId = CoinbaseCommerceRequestIds.ForRefund(instruction.RefundId);
        var mode = _settings.Mode();

        var refunds = new CoinbaseCommerceRefunds(
            CreateClient(mode), ModeCheckFor(mode), ChargeCurrency(instruction.Currency), _logger);
        return await refunds.RefundAsync(
            instruction.GatewayOrderId, instruction.AmountMinor, requestId,
            instruction.AlreadyRefundedMinor, ct);
    }

    /// <inheritdoc/>
    public async Task<PaymentCancelResult> CancelPaymentAsync(string gatewayOrderId, CancellationToken ct)
    {
        RequireCheckoutId(gatewayOrderId);

        var mode = _settings.Mode();
        var cancellations = new CoinbaseCommerceCancellations(
            CreateClient(mode), ModeCheckFor(mode), _logger);
        return await cancellations.CancelAsync(gatewayOrderId, ct);
    }

    /// <inheritdoc/>
    public async Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct)
    {
        // The webhook secret is read per call, so a changed setting takes effect on the next
        // notification.
        var webhooks = new CoinbaseCommerceWebhooks(_logger, _time);
        return await webhooks.HandleAsync(call, _settings.WebhookSecret(), ct);
    }

    // The key is checked against the mode that is set, so an unusable setup is reported as such;
    // a key Coinbase rejects reads as a problem.
    /// <inheritdoc/>
    public async Task<PluginStatusReport> GetStatusAsync(CancellationToken ct)
    {
        CoinbaseCommerceMode mode;
        ICoinbaseCommerceApi client;

        // Bad mode or key settings surface as InvalidOperationException here. They are reported as
        // Disabled with that message rather than thrown to the host; other exceptions still
        // propagate.
        try
        {
            mode = _settings.Mode();
            client = CreateClient(mode);
        }
        catch (InvalidOperationException ex)
        {
            return new PluginStatusReport(PluginHealth.Disabled, ex.Message);
        }

        var modeName = CoinbaseCommerceModes.Name(mode);
        var check = await client.CheckApiKeyAsync(ct);

        if (check.Outcome == CoinbaseCommerceKeyCheckOutcome.Rejected)
        {
            return new PluginStatusReport(
                PluginHealth.Disabled, $"Coinbase rejected the API key for the {modeName} mode.");
        }

        if (check.Outcome == CoinbaseCommerceKeyCheckOutcome.NotAnswered)
        {
            return new PluginStatusReport(
                PluginHealth.Disabled, "Coinbase could not be asked: " + check.Detail);
        }

        // Only Degraded, because a host that names the invoice currency still prices through the
        // instruction and never touches this setting.
        return ConfiguredCurrency() is null
            ? new PluginStatusReport(
                PluginHealth.Degraded,
                $"Coinbase accepted the API key for the {modeName} mode, but the currency setting " +
                "names a currency the plugin does not price checkouts in, so a host that does not " +
                "name the invoice currency cannot pay through it.")
            : new PluginStatusReport(
                PluginHealth.Healthy, $"Coinbase accepted the API key for the {modeName} mode.");
    }

    private static bool MatchesRequest(
        CoinbaseCommerceCheckout checkout, long amountMinor, CoinbaseCommerceCurrency currency)
    {
        return checkout.TryReadOriginalMinor(currency, out var originalMinor)
            && originalMinor == amountMinor;
    }

    private static void RequireCheckoutId(string? checkoutId)
    {
        if (!CoinbaseCommerceIdentifiers.IsWellFormed(
                checkoutId))
        {
            throw new ArgumentException(
                "The gateway order id is not a Coinbase checkout id.", nameof(checkoutId));
        }
    }

    // The currency a checkout or refund is priced in: the configured currency when the instruction
    // names none, otherwise the instruction's currency, which must be one this plugin prices
    // checkouts in.
    private CoinbaseCommerceCurrency ChargeCurrency(string? numeric)
    {
        if (numeric is null or NoCurrency)
        {
            return _settings.Currency();
        }

        return CoinbaseCommerceCurrencies.FromNumeric(numeric)
            ?? throw new ArgumentException(
                "Coinbase Commerce: the invoice currency is not one this plugin prices checkouts in.",
                nameof(numeric));
    }

    // The configured currency, or nothing when it is not one this plugin knows about.
    private CoinbaseCommerceCurrency? ConfiguredCurrency() => CoinbaseCommerceCurrencies.FromAlpha(_settings.CurrencyAlpha());

    // The client of the other mode is only built when the mode check needs it.
    private CoinbaseCommerceModeCheck ModeCheckFor(CoinbaseCommerceMode mode)
    {
        // The lambda captures this call's mode, so the other mode is always its opposite.
        return new CoinbaseCommerceModeCheck(mode, () => CreateClient(CoinbaseCommerceModes.Other(mode)));
    }

    private ICoinbaseCommerceApi CreateClient(CoinbaseCommerceMode mode)
    {
        // Each operation gets a new client over the shared HttpClient, with a signer built from
        // the current settings.
        return new CoinbaseCommerceApiClient(
            _http, mode, _settings.Signer(_time), _logger, _time);
    }
}
