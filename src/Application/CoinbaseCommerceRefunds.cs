namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Application;

using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain;
using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain.Enums;
using Microsoft.Extensions.Logging;

/// <summary>
/// Returns money to a paid Coinbase checkout. Before a refund is sent at all, the checkout must exist, must be the checkout asked for
/// and must be paid, and the amounts of the checkout and its earlier refunds must be readable in the configured currency.
/// The host's own record of the refund travels with the request as the refund's reason, so a retry is answered from an earlier refund
/// that carries it; an earlier refund that failed or has no usable id is not one to answer with. When the checkout is already refunded
/// by this amount and no refund carries the record, a retry cannot be told from a new refund, and the refund is refused.
/// </summary>
internal sealed class CoinbaseCommerceRefunds(
    ICoinbaseCommerceApi client,
    CoinbaseCommerceModeCheck modeCheck,
    CoinbaseCommerceCurrency currency,
    ILogger logger)
{
    private const string NotTheCheckout = "the answer is not for the checkout that was asked for";

    private const string UnknownCheckout = "the checkout is not known to Coinbase, so it cannot be refunded";

    private const string NotPaid = "the checkout is not paid, so it cannot be refunded";

    private const string AmountsUnreadable =
        "the amounts of the checkout and its refunds cannot be read in the configured currency, so the refund was not sent";

    private const string RetryAmbiguous =
        "the checkout is already refunded by this amount and no refund carries this id, so a retry cannot be told from a new refund";

    private const string NoRefundId = "the refund came back without a usable refund id";

    private const string NotAccepted = "Coinbase did not accept the refund";

    /// <summary>Refunds the whole or part of one paid checkout under the given request key, which a retry of the same request must carry unchanged. Returns Coinbase's id of the refund.</summary>
    public async Task<string> RefundAsync(string checkoutId, long amountMinor, string refundKey, long alreadyRefundedMinor, CancellationToken ct)
    {
        CoinbaseCommerceCheckout? checkout = await client.GetCheckoutAsync(checkoutId, ct);
        if (checkout is null)
        {
            // The mode check runs before the refusal, so a checkout that belongs to the other mode
            // can be reported by that check instead of as unknown.
            await modeCheck.ThrowWhenCheckoutIsInOtherModeAsync(checkoutId, ct);
            throw Refuse(CoinbaseCommerceRefusalKind.CheckoutUnknown, UnknownCheckout);
        }

        // Checked before the status and refunds are read, so a paid state or refunds from another
        // checkout never decide this refund.
        if (!checkout.IsFor(checkoutId))
        {
            throw Refuse(CoinbaseCommerceRefusalKind.AnswerForAnotherResource, NotTheCheckout);
        }

        if (!CoinbaseCommerceCheckoutStates.IsRefundable(CoinbaseCommerceStatusWords.ParseCheckout(checkout.Status)))
        {
            throw Refuse(CoinbaseCommerceRefusalKind.NotPaid, NotPaid);
        }

        // Derived from the key alone, so a retry that carries the same key produces the same
        // reason and finds its earlier refund.
        string reason = CoinbaseCommerceRequestIds.RefundReason(refundKey);
        // When several refunds carry the reason, the first in Coinbase's list answers.
        CoinbaseCommerceRefund? formerRefund = checkout.Refunds.FirstOrDefault(r => IsEarlierRefund(r, reason));
        // A retry returns the earlier refund's id and sends nothing to Coinbase.
        if (formerRefund?.Id is { } formerId)
        {
            return formerId;
        }

        // Coinbase's refunded total, less what the host already counts, is refunding the host does
        // not know of. If it covers this amount, an earlier attempt may have gone through. E.g.
        // total 5000, host 3000, leaves 2000: asking 2000 is refused, asking 2500 is sent.
        if (RefundedTotal(checkout) - alreadyRefundedMinor >= amountMinor)
        {
            throw Refuse(CoinbaseCommerceRefusalKind.RetryAmbiguous, RetryAmbiguous);
        }

        // The key goes both as the idempotency key and, through the reason, onto the refund
        // itself, which is what a later retry is matched by.
        CoinbaseCommerceRefund refund = await client.RefundCheckoutAsync(checkoutId, amountMinor, currency, refundKey, reason, ct);
        return AcceptedRefundId(refund, checkoutId);
    }

    /// <summary>The Coinbase refund that carries this request's reason: without this a retry would be refunded twice.</summary>
    private static bool IsEarlierRefund(CoinbaseCommerceRefund refund, string reason) =>
        string.Equals(refund.Reason, reason, StringComparison.Ordinal)
        // A refund that never took is not one to answer a retry with: the next attempt then sends a fresh one rather than be pointed at the one that failed.
        && CoinbaseCommerceIdentifiers.IsWellFormed(refund.Id)
        && CoinbaseCommerceStatusWords.ParseRefund(refund.Status) is not CoinbaseCommerceRefundStatus.Failed;

    private static CoinbaseCommerceRefusalException Refuse(CoinbaseCommerceRefusalKind kind, string reason) =>
        new(kind, $"Coinbase Commerce: {reason}.");

    /// <summary>
    /// Everything already returned for the checkout, added up in the configured currency; when the checkout's own amount or any of its
    /// refunds cannot be read in that currency, the refund is refused.
    /// </summary>
    private long RefundedTotal(CoinbaseCommerceCheckout checkout)
    {
        // The checkout's own amount is read only to prove it is readable; its value is discarded.
        if (!checkout.TryReadOriginalMinor(currency, out _) || !CoinbaseCommerceRefundTotals.TrySum(checkout.Refunds, currency, out long refundedMinor))
        {
            throw Refuse(CoinbaseCommerceRefusalKind.AmountsUnreadable, AmountsUnreadable);
        }

        return refundedMinor;
    }

    /// <summary>
    /// The id of a refund Coinbase reported as pending or completed; a refund without a usable id, or in any other state, is refused.
    /// </summary>
    private string AcceptedRefundId(CoinbaseCommerceRefund refund, string checkoutId)
    {
        // The id is checked before the status, so a refund without a usable id is refused as such
        // whatever state it reports.
        if (!CoinbaseCommerceIdentifiers.IsWellFormed(refund.Id))
        {
            logger.LogWarning("Coinbase Commerce refund of checkout {CheckoutId} came back without a usable id", checkoutId);
            throw Refuse(CoinbaseCommerceRefusalKind.MissingRefundId, NoRefundId);
        }

        CoinbaseCommerceRefundStatus status = CoinbaseCommerceStatusWords.ParseRefund(refund.Status);
        // Unknown and Failed are both refused, as is any word this gateway does not know.
        if (status is not (CoinbaseCommerceRefundStatus.Pending or CoinbaseCommerceRefundStatus.Completed))
        {
            logger.LogWarning(
                "Coinbase Commerce refund {RefundId} of checkout {CheckoutId} came back as {Status}", refund.Id, checkoutId, status);
            throw Refuse(CoinbaseCommerceRefusalKind.RefundNotAccepted, NotAccepted);
        }

        return refund.Id;
    }
}
