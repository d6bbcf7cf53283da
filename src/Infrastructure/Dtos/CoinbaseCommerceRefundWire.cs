using System.Text.Json.Serialization;
using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain;

namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Infrastructure.Dtos;

/// <summary>
/// A refund exactly as Coinbase serialises it: every member may be
/// absent.
/// </summary>
internal sealed record CoinbaseCommerceRefundWire(
    [property: JsonPropertyName("id")] string? Id,
    [property: JsonPropertyName("status")] string? Status = null,
    [property: JsonPropertyName("reason")] string? Reason = null,
    [property: JsonPropertyName("fiatAmount")] string? FiatAmount = null,
    [property: JsonPropertyName("fiatCurrency")] string? FiatCurrency = null)
{
    /// <summary>
    /// Copies every field across as is, nulls included, so an absent id or status reaches the
    /// domain refund unchanged.
    /// </summary>
    public CoinbaseCommerceRefund ToDomain() => new(Id, Status, Reason, FiatAmount, FiatCurrency);
}
