// The example host: it does the control panel's part. It loads the gateway through its public constructor with the
// settings of a JSON file, a console logger and HTTP clients that run on the Coinbase Commerce stand-in, then runs one
// job a typed line. Nothing in its settings is a real credential.
using System.Globalization;
using System.Text;
using CoinbaseCommerce.StandIn;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Host;
using Hostpanel.Sdk.Plugins.Payment;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Renrelia.Hostpanel.Plugins.CoinbaseCommerce;

var configuration = new ConfigurationBuilder()
    .AddJsonFile(Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "appsettings.json")))
    .Build();
var coinbase = configuration.GetSection("coinbase_standin");
var standIn = new CoinbaseCommerceStandIn(
    new Dictionary<string, string> { [coinbase["issued_key_name"]!] = coinbase["issued_public_key"]! },
    coinbase["webhook_secret"]!, TimeProvider.System);
using var loggers = LoggerFactory.Create(b => b.AddSimpleConsole(o => o.SingleLine = true));
var gateway = new CoinbaseCommercePaymentGateway(
    configuration, loggers.CreateLogger<CoinbaseCommercePaymentGateway>(), new StandInClients(standIn));
var host = new ExampleHost(gateway);

Console.WriteLine("health | currency [numeric] | create <amountMinor> <orderNumber> <returnUrl> [currency|-] [dueAt|-] [description...]");
Console.WriteLine("pay <id> | status <id> | refund <id> <amountMinor> <refundId> <alreadyRefundedMinor> [currency] | cancel <id> | set <setting> <value>");
while (Console.ReadLine() is { } line)
{
    var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    try
    {
        Console.WriteLine(w.Length == 0 ? "" : await RunAsync(w));
    }
    catch (Exception e)
    {
        Console.WriteLine($"refused: {e.Message}");
    }
}

async Task<string> RunAsync(string[] w)
{
    string? Word(int i) => w.Length > i && w[i] != "-" ? w[i] : null;
    switch (w[0])
    {
        case "health":
            var report = await gateway.GetStatusAsync(CancellationToken.None);
            return $"{report.Health}: {report.Message}";
        case "currency":
            return $"currency '{gateway.CurrencyCode}'" + (w.Length > 1 ? $", accepts {w[1]}: {gateway.AcceptsCurrency(w[1])}" : "");
        case "create":
            var session = await gateway.CreatePaymentAsync(new PaymentInstruction(
                long.Parse(w[1], CultureInfo.InvariantCulture), w[2], w[3], Word(4),
                w.Length > 6 ? string.Join(' ', w[6..]) : null,
                Word(5) is { } due ? DateTimeOffset.Parse(due, CultureInfo.InvariantCulture) : null), CancellationToken.None);
            return $"session {session.GatewayOrderId} {session.PaymentUrl}";
        case "pay":
            // The payer pays on Coinbase, and Coinbase's signed webhook reaches the plug-in's route.
            var (body, signature) = standIn.Pay(w[1]);
            var reply = await gateway.HandleAsync(new PluginCall(
                PluginArea.WebhookHandling, PluginRouteMethod.Post, "/webhook",
                new Dictionary<string, IReadOnlyList<string>> { ["X-Webhook-Signature"] = [signature] },
                Encoding.UTF8.GetBytes(body), host), CancellationToken.None);
            return $"webhook {reply.Status} {Encoding.UTF8.GetString(reply.Body)}";
        case "status":
            return ExampleHost.Describe(await gateway.GetStatusAsync(w[1], CancellationToken.None));
        case "refund":
            return "refund " + await gateway.RefundAsync(new RefundInstruction(
                w[1], long.Parse(w[2], CultureInfo.InvariantCulture), w[3],
                long.Parse(w[4], CultureInfo.InvariantCulture), Word(5)), CancellationToken.None);
        case "cancel":
            var cancel = await gateway.CancelPaymentAsync(w[1], CancellationToken.None);
            return $"cancel {cancel.Outcome} {cancel.GatewayOrderId}";
        case "set":
            // As the panel's settings page would; the plug-in reads its settings per call.
            configuration[$"{CoinbaseCommercePaymentGateway.PluginId}:{w[1]}"] = string.Join(' ', w[2..]);
            return $"{w[1]} set";
        default:
            return $"unknown command {w[0]}";
    }
}

/// <summary>The host's payment side: asked by the webhook handler, it reads the checkout again.</summary>
internal sealed class ExampleHost(CoinbaseCommercePaymentGateway gateway) : IPluginHostPaymentApi
{
    public static string Describe(GatewayPaymentStatus s) =>
        $"status {s.State} {s.Detail} {s.AmountMinor} {s.CurrencyNumeric}".TrimEnd();

    public async Task RequestOrderReadAsync(string gatewayOrderId, CancellationToken ct) =>
        Console.WriteLine($"host read {gatewayOrderId}: " + Describe(await gateway.GetStatusAsync(gatewayOrderId, ct)));
}

/// <summary>Every client the gateway asks for runs on the Coinbase Commerce stand-in.</summary>
internal sealed class StandInClients(HttpMessageHandler standIn) : IHttpClientFactory
{
    public HttpClient CreateClient(string name) => new(standIn, disposeHandler: false);
}
