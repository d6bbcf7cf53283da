using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Infrastructure.Dtos;

/// <summary>
/// The custom data Coinbase Commerce will echo on a checkout — the
/// component's opaque reference.
/// </summary>
internal sealed record CoinbaseCommerceCheckoutMetadataWire(
    [property: JsonPropertyName("reference")] string? Reference);
