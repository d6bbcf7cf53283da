namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain.Enums;

/// <summary>
/// The state Coinbase reports a refund as being in.
/// </summary>
internal enum CoinbaseCommerceRefundStatus
{
    /// <summary>The word was absent or not one this gateway knows.</summary>
    Unknown = 1,

    /// <summary>Reported by Coinbase as waiting on the network.</summary>
    Pending,

    /// <summary>Reported by Coinbase as settled.</summary>
    Completed,

    /// <summary>Reported by Coinbase as failed, which frees the refund key for a retry.</summary>
    Failed,
}
