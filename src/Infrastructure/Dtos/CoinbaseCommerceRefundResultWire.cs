using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Infrastructure.Dtos;

/// <summary>The <c>data</c> result of Commerce's "Create a refund" request — the issued refund.</summary>
internal sealed record CoinbaseCommerceRefundResultWire([property: JsonPropertyName("refund")] CoinbaseCommerceRefundWire Refund);
