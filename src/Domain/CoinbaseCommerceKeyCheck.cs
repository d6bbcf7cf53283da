using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain;

/// <summary>
/// The outcome of checking the saved keys against the gateway, with its detail. Internal, like every class in this
/// assembly the platform never sees.
/// </summary>
internal sealed record CoinbaseCommerceKeyCheck(CoinbaseCommerceKeyCheckOutcome Outcome, string? Detail = null);
