/*
 * Tests the plug-in's domain rules directly, with no HTTP: amount text at each currency's
 * exponent, webhook signature checks, stable request ids, which payment-page URLs are accepted,
 * settings validation and building the checkout request. Each test calls static helpers, or a
 * settings object fed from a dictionary. The only shared state is the two currencies looked up
 * once.
 */
using System.Security.Cryptography;
using System.Text;
using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain;
using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Infrastructure.Dtos;

namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Tests;

public class DomainRulesTests
{
    /// <summary>
    /// The null-forgiving ! expects FromAlpha to know both codes. A null there would make each test
    /// that uses them fail when it first uses them.
    /// </summary>
    private static readonly CoinbaseCommerceCurrency Usd = CoinbaseCommerceCurrencies.FromAlpha("USD")!;
    private static readonly CoinbaseCommerceCurrency Jpy = CoinbaseCommerceCurrencies.FromAlpha("JPY")!;

    [Fact]
    public void Amounts_RoundTripAtTheCurrencysExponent()
    {
        // USD has two decimals, so 1205 minor units read as 12.05. JPY has none, so 500 stays 500.
        Assert.Equal("12.05", CoinbaseCommerceAmounts.ToText(1205, Usd));
        Assert.Equal("500", CoinbaseCommerceAmounts.ToText(500, Jpy));
        // Reading allows fewer decimals than the exponent (12.5 gives 1250 cents) and zeros past
        // it (500.00 gives 500 yen), but a nonzero digit past it (500.5 yen) fails.
        Assert.True(Usd.TryReadMinor("12.5", out var cents));
        Assert.Equal(1250, cents);
        Assert.True(Jpy.TryReadMinor("500.00", out var yen));
        Assert.Equal(500, yen);
        Assert.False(Jpy.TryReadMinor("500.5", out _));
    }

    /// <summary>
    /// Each row must be refused: empty text, a point with no digit on one side, a sign, an
    /// exponent, grouping, leading space, three decimals for a two-decimal currency, a second
    /// point, and a 16-digit whole number.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("1.")]
    [InlineData(".5")]
    [InlineData("-1")]
    [InlineData("+1")]
    [InlineData("1e3")]
    [InlineData("1,000")]
    [InlineData(" 1")]
    [InlineData("1.234")]
    [InlineData("1.2.3")]
    [InlineData("1234567890123456")]
    public void Amounts_RefuseInexactForms(string text) => Assert.False(Usd.TryReadMinor(text, out _));

    [Fact]
    public void WebhookSignature_HoldsOnlyForTheSignedBodyInsideTheWindow()
    {
        var now = DateTimeOffset.FromUnixTimeSeconds(1_800_000_000);
        var body = Encoding.UTF8.GetBytes("{\"id\":\"0123456789abcdef01234567\"}");
        string Header(long t) => $"t={t},v0=" + Convert.ToHexStringLower(
            HMACSHA256.HashData("s"u8.ToArray(), Encoding.UTF8.GetBytes($"{t}.").Concat(body).ToArray()));

        // A header 300 seconds old still holds, while one 301 seconds old (three lines on) fails,
        // so the window's edge lies exactly at 300 seconds back.
        Assert.True(CoinbaseCommerceWebhookSignature.IsAuthentic("s", Header(1_800_000_000 - 300), body, now));
        // Appending one space (byte 32) to the body, or signing with another secret, breaks the
        // match even at the current time.
        Assert.False(CoinbaseCommerceWebhookSignature.IsAuthentic("s", Header(1_800_000_000), [.. body, 32], now));
        Assert.False(CoinbaseCommerceWebhookSignature.IsAuthentic("other", Header(1_800_000_000), body, now));
        Assert.False(CoinbaseCommerceWebhookSignature.IsAuthentic("s", Header(1_800_000_000 - 301), body, now));
        // A second t= segment makes an otherwise valid header fail, and so does a missing header.
        Assert.False(CoinbaseCommerceWebhookSignature.IsAuthentic("s", Header(1_800_000_000) + ",t=1800000000", body, now));
        Assert.False(CoinbaseCommerceWebhookSignature.IsAuthentic("s", null, body, now));
    }

    [Fact]
    public void RequestIds_AreStableAndKeepCheckoutsApartFromRefunds()
    {
        // The same order text always gives the same id, and checkout and refund ids differ even
        // for the same text.
        Assert.Equal(CoinbaseCommerceRequestIds.ForCheckout("INV-1"), CoinbaseCommerceRequestIds.ForCheckout("INV-1"));
        Assert.NotEqual(CoinbaseCommerceRequestIds.ForCheckout("INV-1"), CoinbaseCommerceRequestIds.ForCheckout("INV-2"));
        Assert.NotEqual(CoinbaseCommerceRequestIds.ForCheckout("INV-1"), CoinbaseCommerceRequestIds.ForRefund("INV-1"));
        // The pattern is a lower-case version-4 UUID layout: a 4 leads the third group, and the
        // fourth group starts with 8, 9, a or b.
        Assert.Matches("^[0-9a-f]{8}-[0-9a-f]{4}-4[0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}$", CoinbaseCommerceRequestIds.ForRefund("R-1"));
    }

    /// <summary>
    /// Accepted: https on the exact host in any letter case, with port 443 written or left out.
    /// Refused: http, another port, a sub-domain, a host that only begins with the name, user info,
    /// and a relative path.
    /// </summary>
    [Theory]
    [InlineData("https://payments.coinbase.com/checkout/abc", true)]
    [InlineData("https://PAYMENTS.coinbase.com:443/x", true)]
    [InlineData("http://payments.coinbase.com/x", false)]
    [InlineData("https://payments.coinbase.com:8443/x", false)]
    [InlineData("https://evil.payments.coinbase.com/x", false)]
    [InlineData("https://payments.coinbase.com.evil.example/x", false)]
    [InlineData("https://user@payments.coinbase.com/x", false)]
    [InlineData("/checkout/abc", false)]
    public void PaymentPage_OnlyCoinbasesOwnHttpsPage(string url, bool accepted) =>
        Assert.Equal(accepted, CoinbaseCommerceHosts.TryReadPaymentPage(url, out _));

    /// <summary>
    /// Each row spoils one setting of an otherwise complete set: a mode written Live, an unknown
    /// currency, a key name with a space or none, a secret that is not PEM, or a P-384 key.
    /// </summary>
    [Theory]
    [InlineData("mode", "Live")]
    [InlineData("currency", "XYZ")]
    [InlineData("api_key_name", "my key")]
    [InlineData("api_key_name", null)]
    [InlineData("api_key_secret", "not a pem")]
    [InlineData("api_key_secret", "p384")]
    public void Settings_RefuseWhatCannotWork(string setting, string? value)
    {
        using var p256 = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var p384 = ECDsa.Create(ECCurve.NamedCurves.nistP384);
        // The base secret is a P-256 PEM whose newlines are written as the two characters
        // backslash and n. The "p384" row is swapped for a real P-384 PEM.
        var values = new Dictionary<string, string?>
        {
            ["api_key_name"] = "organizations/o/apiKeys/k",
            ["api_key_secret"] = p256.ExportECPrivateKeyPem().Replace("\n", "\\n"),
            [setting] = value == "p384" ? p384.ExportECPrivateKeyPem() : value,
        };
        // A key that is missing from the dictionary reads as null through GetValueOrDefault, which
        // is how the null key-name row is expressed.
        var settings = new CoinbaseCommerceSettings(key => values.GetValueOrDefault(key));

        // Assert.Throws passes on the first throw, so a row passes whichever of the three calls
        // throws, and the later calls run only if the earlier ones return.
        Assert.Throws<InvalidOperationException>(() =>
        {
            settings.Mode();
            settings.Currency();
            settings.Signer(TimeProvider.System);
        });
    }

    [Fact]
    public void CheckoutRequest_BoundsTheDescriptionWholeAndDropsAPastExpiry()
    {
        // The description is 499 a's, then an emoji that takes two UTF-16 chars, then a tail. The
        // expected result keeps only the a's, so the emoji is dropped whole rather than split.
        var now = new DateTimeOffset(2026, 12, 1, 0, 0, 0, TimeSpan.Zero);
        var description = new string('a', 499) + "😀" + "tail";
        // A DueAt equal to now counts as past and gives no expiry. 1999 minor USD gives "19.99".
        var past = CoinbaseCommerceCheckoutRequestWire.For(
            new PaymentInstruction(1999, "INV-1", "https://panel.example/r", null, description, now), Usd, now);
        // A blank description falls back to the order number. An expiry one hour ahead is written
        // as UTC in the yyyy-MM-ddTHH:mm:ssZ form.
        var future = CoinbaseCommerceCheckoutRequestWire.For(
            new PaymentInstruction(1999, "INV-1", "https://panel.example/r", null, " ", now.AddHours(1)), Usd, now);

        Assert.Equal(new string('a', 499), past.Description);
        Assert.Null(past.ExpiresAt);
        Assert.Equal("19.99", past.Amount);
        Assert.Equal("INV-1", future.Description);
        Assert.Equal("2026-12-01T01:00:00Z", future.ExpiresAt);
    }
}
