using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Infrastructure.Dtos;

/// <summary>
/// The token's claims, in this order: subject, issuer, not-before,
/// expiry, then URI.
/// </summary>
internal sealed record CoinbaseCommerceTokenClaimsWire(
    [property: JsonPropertyName("sub")] string Subject,
    [property: JsonPropertyName("iss")] string Issuer,
    [property: JsonPropertyName("nbf")] long NotBefore,
    [property: JsonPropertyName("exp")] long Expires,
    [property: JsonPropertyName("uri")] string Uri);
