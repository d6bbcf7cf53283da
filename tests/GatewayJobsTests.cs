using System.Text;
using Hostpanel.Sdk.Plugins.Enums;

namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Tests;

/// <summary>One test a job, through the gateway on the Coinbase Commerce stand-in.</summary>
public class GatewayJobsTests
{
    private readonly Harness _h = new();

    [Fact]
    public async Task Health_IsHealthyWhenCoinbaseAcceptsTheKey()
    {
        var report = await _h.Gateway.GetStatusAsync(CancellationToken.None);

        Assert.Equal(PluginHealth.Healthy, report.Health);
        Assert.Contains("sandbox", report.Message);
    }

    [Fact]
    public void Currency_IsTheConfiguredNumericCodeAndOnlyPricedOnesAreAccepted()
    {
        // The configured currency is reported by its numeric code, 840 for USD. Another priced
        // currency, 978, is accepted, while 999 is not.
        Assert.Equal("840", _h.Gateway.CurrencyCode);
        Assert.True(_h.Gateway.AcceptsCurrency("978"));
        Assert.False(_h.Gateway.AcceptsCurrency("999"));
    }

    [Fact]
    public async Task Create_ReturnsTheCheckoutAndCoinbasesPaymentPage()
    {
        var session = await _h.CreateAsync();

        Assert.Matches("^[0-9a-f]{24}$", session.GatewayOrderId);
        Assert.Equal($"https://payments.coinbase.com/checkout/{session.GatewayOrderId}", session.PaymentUrl);

        // A request that names no currency carries an empty string and is priced in the configured one.
        var unnamed = (await _h.Gateway.CreatePaymentAsync(new(1000, "INV-2", "https://panel.example/return", ""), default)).GatewayOrderId;
        // Paying the checkout and reading its status is how the test sees which currency priced
        // it.
        _h.Coinbase.Pay(unnamed);
        Assert.Equal("840", (await _h.Gateway.GetStatusAsync(unnamed, default)).CurrencyNumeric);
    }

    [Fact]
    public async Task Status_OfAPaidCheckoutIsSuccessWithItsAmountAndCurrency()
    {
        var id = await _h.CreatePaidAsync();

        var status = await _h.Gateway.GetStatusAsync(id, default);

        Assert.Equal((GatewayPaymentState.Success, 1999L, "840"), (status.State, status.AmountMinor, status.CurrencyNumeric));
    }

    [Fact]
    public async Task Refund_ReturnsCoinbasesRefundId()
    {
        var id = await _h.CreatePaidAsync();

        // After a 500 refund on the paid 1999, the status amount is 1499, so the reported amount
        // is net of refunds. The second refund passes the 500 already refunded and an empty
        // currency string.
        Assert.Matches("^[0-9a-f]{24}$", await _h.RefundAsync(id, 500, "R-1", 0));
        Assert.Equal(1499, (await _h.Gateway.GetStatusAsync(id, default)).AmountMinor);
        Assert.Matches("^[0-9a-f]{24}$", await _h.Gateway.RefundAsync(new(id, 500, "R-2", 500, ""), default));
    }

    [Fact]
    public async Task Cancel_DeactivatesAnOpenCheckout()
    {
        var id = (await _h.CreateAsync()).GatewayOrderId;

        var result = await _h.Gateway.CancelPaymentAsync(id, default);

        Assert.Equal((PaymentCancelOutcome.Cancelled, id), (result.Outcome, result.GatewayOrderId));
        // A deactivated checkout reads back as Declined.
        Assert.Equal(GatewayPaymentState.Declined, (await _h.Gateway.GetStatusAsync(id, default)).State);
    }

    [Fact]
    public async Task Webhook_AcknowledgesASignedCallAndAsksTheHostToReRead()
    {
        var id = (await _h.CreateAsync()).GatewayOrderId;
        var (body, signature) = _h.Coinbase.Pay(id);

        var reply = await _h.Gateway.HandleAsync(_h.Webhook(body, signature), default);

        Assert.Equal((200, "ok"), (reply.Status, Encoding.UTF8.GetString(reply.Body)));
        // The webhook makes the host re-read exactly this checkout, once.
        Assert.Equal([id], _h.HostReads);
    }
}
