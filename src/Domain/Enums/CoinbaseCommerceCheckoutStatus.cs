namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain.Enums;

/// <summary>One word per state the checkout can be in, as Coinbase reports it.</summary>
internal enum CoinbaseCommerceCheckoutStatus
{
    /// <summary>The word was absent or not one this gateway knows.</summary>
    Unknown = 1,

    /// <summary>The checkout is live and waiting on payment.</summary>
    Active,

    /// <summary>
    /// The buyer paid and Coinbase is confirming it on the network.
    /// </summary>
    Processing,

    /// <summary>The checkout was withdrawn before it was paid.</summary>
    Deactivated,

    /// <summary>The checkout's time ran out before it was paid.</summary>
    Expired,

    /// <summary>The checkout is paid.</summary>
    Completed,

    /// <summary>The checkout took no payment and will not.</summary>
    Failed,

    /// <summary>The checkout has been refunded in full.</summary>
    Refunded,

    /// <summary>Part of the checkout has been refunded; the rest still stands as paid.</summary>
    PartiallyRefunded,
}
