namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Infrastructure.Exceptions.Enums;

/// <summary>One kind per way a Coinbase Commerce call can fail, so a caller decides on the kind of failure and not on its wording.</summary>
internal enum CoinbaseCommerceFailureKind
{
    /// <summary>The call ran out of time before Coinbase answered; whether it happened is not known.</summary>
    Timeout = 1,

    /// <summary>No connection could be made at all.</summary>
    Transport,

    /// <summary>An answer arrived but it was not one this gateway could read, or was not the answer it asked for.</summary>
    Unreadable,

    /// <summary>Coinbase answered saying there was nothing to show for what was asked after.</summary>
    NotFound,

    /// <summary>Coinbase answered and refused the request.</summary>
    Refused,

    /// <summary>Coinbase asked the gateway to slow down.</summary>
    RateLimited,

    /// <summary>Coinbase answered saying it could not act now.</summary>
    ServerError,

    /// <summary>An answer arrived, but it was larger than the gateway is willing to read.</summary>
    TooLarge,

    /// <summary>Coinbase sent the request on to a different address than the one that was asked.</summary>
    RedirectedAway,
}
