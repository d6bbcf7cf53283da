namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain.Enums;

/// <summary>
/// Names a deliberate decision by this gateway not to act, so the host can tell which one it was rather than read it as the gateway
/// being out of action.
/// </summary>
internal enum CoinbaseCommerceRefusalKind
{
    /// <summary>The request belongs to the other mode than the one this gateway is pointed at.</summary>
    ModeMismatch = 1,

    /// <summary>The checkout is not in a state it can be refunded from.</summary>
    NotPaid,

    /// <summary>The answer Coinbase gave is not about the checkout that was asked about.</summary>
    AnswerForAnotherResource,

    /// <summary>The amounts to add up are not all readable in the configured currency.</summary>
    AmountsUnreadable,

    /// <summary>
    /// The checkout is already refunded by this amount and no refund carries this request's id, so a retry cannot be told from a new refund.
    /// </summary>
    RetryAmbiguous,

    /// <summary>The answer to the checkout creation carried no usable identifier.</summary>
    MissingCheckoutId,

    /// <summary>The location the answer points the buyer to is not on the service the request was addressed to.</summary>
    ForeignRedirect,

    /// <summary>The refund came back without a usable identifier.</summary>
    MissingRefundId,

    /// <summary>The checkout is not known to Coinbase at all, so a refund asked of it can only be refused.</summary>
    CheckoutUnknown,

    /// <summary>Coinbase answered but did not accept the refund.</summary>
    RefundNotAccepted,

    /// <summary>The amounts do not match.</summary>
    AmountMismatch,

    /// <summary>The checkout could not be cancelled.</summary>
    NotCancelled,
}
