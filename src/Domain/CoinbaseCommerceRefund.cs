using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain;

/// <summary>
/// One refund of a charge, as Coinbase Commerce reports it. Internal, like every class in this assembly the
/// platform never sees.
/// </summary>
internal sealed record CoinbaseCommerceRefund(
    string? Id, string? Status, string? Reason, string? FiatAmount, string? FiatCurrency);
