using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Infrastructure.Dtos;

/// <summary>
/// The token's header section.
/// </summary>
internal sealed record CoinbaseCommerceTokenHeaderWire(
    [property: JsonPropertyName("alg")] string Algorithm,
    [property: JsonPropertyName("kid")] string KeyName,
    [property: JsonPropertyName("nonce")] string Nonce,
    [property: JsonPropertyName("typ")] string Type);
