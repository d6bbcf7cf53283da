using System.Text.Json.Serialization;
using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain;

namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Infrastructure.Dtos;

/// <summary>
/// Wire projection of a Coinbase Commerce checkout (charge) the plugin reads. Only
/// <see cref="Id"/> is a required constructor parameter; the other fields may be absent.
/// </summary>
internal sealed record CoinbaseCommerceCheckoutWire(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("url")] string? Url = null,
    [property: JsonPropertyName("status")] string? Status = null,
    [property: JsonPropertyName("fiatAmount")] string? FiatAmount = null,
    [property: JsonPropertyName("fiatCurrency")] string? FiatCurrency = null,
    [property: JsonPropertyName("refunds")] IReadOnlyList<CoinbaseCommerceRefundWire>? Refunds = null)
{
    /// <summary>
    /// Domain projection — treats absent refunds as none, skips null entries, and
    /// flattens the refunds to their domain form.
    /// </summary>
    public CoinbaseCommerceCheckout ToDomain() =>
        new(
            Id,
            Url,
            Status,
            FiatAmount,
            FiatCurrency,
            (Refunds ?? Array.Empty<CoinbaseCommerceRefundWire?>())
                .OfType<CoinbaseCommerceRefundWire>()
                .Select(r => r.ToDomain())
                .ToList());
}
