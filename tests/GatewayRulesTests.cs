/*
 * Tests the Coinbase Commerce payment gateway through its public calls, each test on a fresh
 * harness whose settings, clock and Coinbase endpoint it may change first. They cover health
 * reports, payment creation and status, refunds and their retries, cancellation, webhook rejection
 * and the HTTP client's timeout, cancellation and response checks. Refusals are told apart by
 * their kind, not by their message.
 */
using System.Net;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain;
using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain.Enums;
using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Infrastructure.Exceptions;
using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Infrastructure.Exceptions.Enums;

namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Tests;

/// <summary>The branches the jobs rest on, through the gateway.</summary>
public class GatewayRulesTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so settings changed here or the clock moved never
    /// carry over to another test.
    /// </summary>
    private readonly Harness _h = new();

    /// <summary>
    /// Fails unless the job throws a refusal, and returns its kind so a test compares only that.
    /// </summary>
    private static async Task<CoinbaseCommerceRefusalKind> Refusal(Func<Task> job) =>
        (await Assert.ThrowsAsync<CoinbaseCommerceRefusalException>(job)).Kind;

    [Theory]
    [InlineData("currency", "XYZ", PluginHealth.Degraded)]
    [InlineData("api_key_name", "organizations/test/apiKeys/other", PluginHealth.Disabled)]
    [InlineData("mode", "Live", PluginHealth.Disabled)]
    [InlineData("api_key_secret", "not a pem", PluginHealth.Disabled)]
    public async Task Health_ReportsAnUnpricedCurrencyARefusedKeyAndABadSetting(string setting, string value, PluginHealth health)
    {
        // Each row overwrites a single setting in the harness's in-memory configuration before
        // health is asked.
        _h.Settings[$"coinbasecommerce:{setting}"] = value;

        Assert.Equal(health, (await _h.Gateway.GetStatusAsync(CancellationToken.None)).Health);
    }

    [Fact]
    public async Task Health_IsDisabledWhenCoinbaseDoesNotAnswer()
    {
        // Every send throws, so the status check can never reach Coinbase.
        var h = new Harness(new Network((_, _) => throw new HttpRequestException("no route")));

        var report = await h.Gateway.GetStatusAsync(CancellationToken.None);

        Assert.Equal(PluginHealth.Disabled, report.Health);
        Assert.StartsWith("Coinbase could not be asked", report.Message);
    }

    [Fact]
    public void Currency_IsEmptyWhenTheSettingIsNotPriced()
    {
        _h.Settings["coinbasecommerce:currency"] = "XYZ";

        Assert.Equal("", _h.Gateway.CurrencyCode);
    }

    [Theory]
    [InlineData(0, "INV-1", "https://panel.example/r", null)]
    [InlineData(100, " ", "https://panel.example/r", null)]
    [InlineData(100, "INV-1", "http://panel.example/r", null)]
    [InlineData(100, "INV-1", "/r", null)]
    [InlineData(100, "INV-1", "https://panel.example/r", "999")]
    public async Task Create_RefusesBadInputBeforeAnyRequest(long amount, string order, string returnUrl, string? currency)
    {
        var sent = 0;
        // A send would throw InvalidOperationException, which is not an ArgumentException; the
        // counter also proves that no request was even attempted.
        var h = new Harness(new Network((_, _) => throw new InvalidOperationException($"sent {++sent}")));

        await Assert.ThrowsAnyAsync<ArgumentException>(() =>
            h.Gateway.CreatePaymentAsync(new PaymentInstruction(amount, order, returnUrl, currency), default));
        Assert.Equal(0, sent);
    }

    [Fact]
    public async Task Status_IsPendingUnpaidSuccessLessRefundsAndNotFoundDeclined()
    {
        // Created but never paid, so its status stays pending.
        var open = (await _h.CreateAsync()).GatewayOrderId;
        var paid = await _h.CreatePaidAsync();
        // 500 of the default 1999 is refunded, so the status below reports 1999 − 500 = 1499 left.
        await _h.RefundAsync(paid, 500, "R-1", 0);

        Assert.Equal(GatewayPaymentState.Pending, (await _h.Gateway.GetStatusAsync(open, default)).State);
        var refunded = await _h.Gateway.GetStatusAsync(paid, default);
        Assert.Equal((GatewayPaymentState.Success, 1499L, "PartiallyRefunded"), (refunded.State, refunded.AmountMinor, refunded.Detail));
        // An id with no checkout behind it is answered as declined with NotFound, not thrown.
        var unknown = await _h.Gateway.GetStatusAsync(Harness.UnknownId, default);
        Assert.Equal((GatewayPaymentState.Declined, "NotFound"), (unknown.State, unknown.Detail));
    }

    [Fact]
    public async Task Status_OfACheckoutOfTheOtherModeIsRefusedAsAModeMismatch()
    {
        var id = (await _h.CreateAsync()).GatewayOrderId;
        // The checkout was made in the mode set before this change, so asking for it afterwards
        // crosses modes.
        _h.Settings["coinbasecommerce:mode"] = "live";

        Assert.Equal(CoinbaseCommerceRefusalKind.ModeMismatch, await Refusal(() => _h.Gateway.GetStatusAsync(id, default)));
    }

    [Fact]
    public async Task Refund_RetriedWithTheSameIdAnswersTheEarlierRefundAndAPartlyRefundedOneRefundsFurther()
    {
        var id = await _h.CreatePaidAsync();
        var first = await _h.RefundAsync(id, 500, "R-1", 0);

        // A retry with R-1 and 500 already refunded returns the first refund's id without
        // refunding again.
        Assert.Equal(first, await _h.RefundAsync(id, 500, "R-1", 500));
        Assert.NotEqual(first, await _h.RefundAsync(id, 500, "R-2", 500));
        // Only R-1 and R-2 took money: 1999 − 500 − 500 = 999.
        Assert.Equal(999, (await _h.Gateway.GetStatusAsync(id, default)).AmountMinor);
    }

    [Fact]
    public async Task Refund_IsRefusedForAnUnpaidOrUnknownCheckoutAndAnAmbiguousRetry()
    {
        var open = (await _h.CreateAsync()).GatewayOrderId;
        var paid = await _h.CreatePaidAsync();
        await _h.RefundAsync(paid, 500, "R-1", 0);

        Assert.Equal(CoinbaseCommerceRefusalKind.NotPaid, await Refusal(() => _h.RefundAsync(open, 500, "R-1", 0)));
        Assert.Equal(CoinbaseCommerceRefusalKind.CheckoutUnknown, await Refusal(() => _h.RefundAsync(Harness.UnknownId, 500, "R-1", 0)));
        // 500 is already refunded, yet the caller claims 0 and brings a new id, so the gateway
        // cannot tell whether this is a retry.
        Assert.Equal(CoinbaseCommerceRefusalKind.RetryAmbiguous, await Refusal(() => _h.RefundAsync(paid, 500, "R-2", 0)));
    }

    [Fact]
    public async Task Cancel_OfAnExpiredCheckoutIsAlreadyCancelledAndOfAPaidOneAlreadyConfirmed()
    {
        var expiring = (await _h.CreateAsync(dueAt: _h.Clock.GetUtcNow().AddHours(1))).GatewayOrderId;
        var paid = await _h.CreatePaidAsync();
        // Two hours pass the one-hour due time of the first checkout; the paid one was given no
        // due time.
        _h.Clock.Advance(TimeSpan.FromHours(2));

        Assert.Equal(PaymentCancelOutcome.AlreadyCancelled, (await _h.Gateway.CancelPaymentAsync(expiring, default)).Outcome);
        Assert.Equal(PaymentCancelOutcome.AlreadyConfirmed, (await _h.Gateway.CancelPaymentAsync(paid, default)).Outcome);
    }

    [Fact]
    public async Task Webhook_IsTurnedAwayWithoutASecretOnABadSignatureWhenTooLargeAndOnAnotherRoute()
    {
        var id = (await _h.CreateAsync()).GatewayOrderId;
        // The signature matches only this exact body, so any edit below also breaks it.
        var (body, signature) = _h.Coinbase.Pay(id);
        async Task<int> Status(string b, string route = "/webhook") => (await _h.Gateway.HandleAsync(_h.Webhook(b, signature, route), default)).Status;

        // The changed id breaks the signature.
        Assert.Equal(403, await Status(body.Replace(id, Harness.UnknownId)));
        // The padding also breaks the signature, yet the answer is 413, so the size check answers
        // before the signature check.
        Assert.Equal(413, await Status(body + new string(' ', 64 * 1024)));
        Assert.Equal(404, await Status(body, "/other"));
        _h.Settings["coinbasecommerce:webhook_secret"] = "";
        Assert.Equal(403, await Status(body));
        // None of the turned-away calls asked the host to re-read a checkout.
        Assert.Empty(_h.HostReads);
    }

    [Fact]
    public async Task Client_NamesATimeoutOnTheGivenClockAndLetsTheCallersCancellationThrough()
    {
        var entered = new SemaphoreSlim(0);
        var h = new Harness(new Network(async (_, ct) =>
        {
            // Signals that the request has reached the network, so the clock is only moved once
            // the call is waiting on its timeout.
            entered.Release();
            await Task.Delay(Timeout.Infinite, ct);
            throw new InvalidOperationException("never answered");
        }));

        var timedOut = h.Gateway.GetStatusAsync(Harness.UnknownId, default);
        await entered.WaitAsync();
        // Thirty-one seconds on the fake clock are enough to trip the client's timeout without any
        // real waiting.
        h.Clock.Advance(TimeSpan.FromSeconds(31));
        Assert.Equal(CoinbaseCommerceFailureKind.Timeout, (await Assert.ThrowsAsync<CoinbaseCommerceApiException>(() => timedOut)).Kind);

        using var cancel = new CancellationTokenSource();
        var cancelled = h.Gateway.GetStatusAsync(Harness.UnknownId, cancel.Token);
        await entered.WaitAsync();
        cancel.Cancel();
        // A cancellation by the caller surfaces as OperationCanceledException, not as an API
        // failure of kind Timeout.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelled);
    }

    [Theory]
    [InlineData(1024 * 1024 + 1, "https://business.coinbase.com/", "TooLarge")]
    [InlineData(2, "https://elsewhere.example/", "RedirectedAway")]
    public async Task Client_RefusesABodyTooLargeAndAnAnswerFromAnotherHost(int size, string answeredFrom, string kind)
    {
        // HttpClient takes the final request from RequestMessage, so setting it to another host
        // makes the answer look redirected there.
        var h = new Harness(new Network((_, _) => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
        {
            RequestMessage = new HttpRequestMessage(HttpMethod.Get, answeredFrom),
            Content = new StreamContent(new MemoryStream(new byte[size])),
        })));

        var failure = await Assert.ThrowsAsync<CoinbaseCommerceApiException>(() => h.Gateway.GetStatusAsync(Harness.UnknownId, default));

        // The expected kind is passed as the enum's name.
        Assert.Equal(kind, failure.Kind.ToString());
    }
}
