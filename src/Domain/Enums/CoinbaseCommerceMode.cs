namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain.Enums;

/// <summary>
/// Which Coinbase Commerce service this gateway is pointed at: the sandbox used while a shop is being set up, or the live one that
/// takes real money.
/// </summary>
internal enum CoinbaseCommerceMode
{
    /// <summary>The testing service, where no money moves.</summary>
    Sandbox = 1,

    /// <summary>The service that moves real money.</summary>
    Live,
}
