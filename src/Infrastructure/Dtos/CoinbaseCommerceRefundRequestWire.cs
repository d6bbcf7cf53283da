using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Infrastructure.Dtos;

/// <summary>
/// Wire payload of Commerce's "Create a refund" request: the major-unit amount text,
/// the alpha currency code, and the free-text refund reason.
/// </summary>
internal sealed record CoinbaseCommerceRefundRequestWire(
    [property: JsonPropertyName("amount")] string Amount,
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("reason")] string Reason);
