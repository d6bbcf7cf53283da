/*
 * Wires the gateway as a host would: a new P-256 key is made, its private PEM goes into the
 * settings and its public PEM is registered with the Coinbase object under the same key name. The
 * settings and the shared fake clock let tests reconfigure the gateway and move time. The harness
 * is also the host payment API and records each re-read it is asked for. Helpers create, pay and
 * refund checkouts and build webhook calls.
 */
using System.Security.Cryptography;
using System.Text;
using CoinbaseCommerce.StandIn;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Host;
using Hostpanel.Sdk.Plugins.Payment;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;

namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Tests;

/// <summary>
/// The gateway as a host joins it, over an HttpClient on the Coinbase Commerce stand-in (or on the given network), on a
/// clock the test moves. It is also the host the webhook handler asks to re-read a checkout.
/// </summary>
internal sealed class Harness : IPluginHostPaymentApi
{
    /// <summary>
    /// An id under which no checkout is ever created.
    /// </summary>
    public const string UnknownId = "0123456789abcdef01234567";
    private const string KeyName = "organizations/test/apiKeys/key";

    public Harness(HttpMessageHandler? network = null)
    {
        // Disposing the key at the end is fine, because both PEMs are exported as strings first.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Settings = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["coinbasecommerce:api_key_name"] = KeyName,
            ["coinbasecommerce:api_key_secret"] = key.ExportECPrivateKeyPem().Replace("\n", "\\n"),
            ["coinbasecommerce:webhook_secret"] = "whsec",
        }).Build();
        // The Clock initializer has already run before this body, so the Coinbase object and the
        // gateway share the same clock, and both sides use the same webhook secret.
        Coinbase = new(new Dictionary<string, string> { [KeyName] = key.ExportSubjectPublicKeyInfoPem() }, "whsec", Clock);
        // With no network given, requests go straight to the Coinbase object, which is itself the
        // message handler.
        Gateway = new(Settings, NullLogger<CoinbaseCommercePaymentGateway>.Instance, new HttpClient(network ?? Coinbase), Clock);
    }

    public FakeTimeProvider Clock { get; } = new(new DateTimeOffset(2026, 12, 1, 12, 0, 0, TimeSpan.Zero));

    public IConfigurationRoot Settings { get; }

    public CoinbaseCommerceStandIn Coinbase { get; }

    public CoinbaseCommercePaymentGateway Gateway { get; }

    /// <summary>
    /// Gateway order ids the webhook handler asked this host to re-read, in order.
    /// </summary>
    public List<string> HostReads { get; } = [];

    /// <summary>
    /// A fresh GUID keeps every order reference unique across calls.
    /// </summary>
    public Task<PaymentSession> CreateAsync(long amountMinor = 1999, DateTimeOffset? dueAt = null) =>
        Gateway.CreatePaymentAsync(
            new(amountMinor, "INV-" + Guid.NewGuid(), "https://panel.example/return", DueAt: dueAt), default);

    public async Task<string> CreatePaidAsync()
    {
        var id = (await CreateAsync()).GatewayOrderId;
        // The webhook body and signature that Pay returns are dropped; only the checkout becoming
        // paid matters here.
        Coinbase.Pay(id);
        return id;
    }

    public Task<string> RefundAsync(string id, long amountMinor, string refundId, long alreadyRefundedMinor) =>
        Gateway.RefundAsync(new(id, amountMinor, refundId, alreadyRefundedMinor), default);

    public PluginCall Webhook(string body, string signature, string route = "/webhook") => new(
        PluginArea.WebhookHandling, PluginRouteMethod.Post, route,
        new Dictionary<string, IReadOnlyList<string>> { ["x-webhook-signature"] = [signature] },
        Encoding.UTF8.GetBytes(body), this);

    public Task RequestOrderReadAsync(string gatewayOrderId, CancellationToken ct)
    {
        HostReads.Add(gatewayOrderId);
        return Task.CompletedTask;
    }
}

/// <summary>A network that answers as the test says.</summary>
internal sealed class Network(Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> answer) : HttpMessageHandler
{
    /// <summary>
    /// Hands every request, with its token, to the test's delegate.
    /// </summary>
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) => answer(request, ct);
}
