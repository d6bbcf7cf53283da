using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Infrastructure.Dtos;

/// <summary>The error object Commerce returns on a failed call.</summary>
internal sealed record CoinbaseCommerceErrorWire([property: JsonPropertyName("errorType")] string? ErrorType);
