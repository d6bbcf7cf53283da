using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain;
using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Application;

/// <summary>
/// Cancels a Coinbase Commerce checkout, the cancellation reaching the server even when most of
/// its response is lost.
/// </summary>
/// <remarks>
/// The status is asked for first to decide whether the attempt is worth making. When the
/// deactivation gives no answer, the checkout is read back to learn what became of it.
/// </remarks>
internal sealed class CoinbaseCommerceCancellations
{
    // The checkout the answer is about is not the one that was asked for, so the answer tells the
    // plugin nothing about it.
    private const string NotTheCheckout =
        "the answer is not for the checkout that was asked for";

    private readonly ICoinbaseCommerceApi _client;
    private readonly CoinbaseCommerceModeCheck _modeCheck;
    private readonly ILogger _logger;

    /// <summary>Wires the cancellation to the client, the mode check and the logger.</summary>
    public CoinbaseCommerceCancellations(
        ICoinbaseCommerceApi client,
        CoinbaseCommerceModeCheck modeCheck,
        ILogger logger)
    {
        _client = client;
        _modeCheck = modeCheck;
        _logger = logger;
    }

    /// <summary>
    /// Cancels the checkout, settling an ambiguous error by reading the checkout back.
    /// </summary>
    /// <exception cref="CoinbaseCommerceRefusalException">
    /// The answer is about another checkout, the checkout exists only in the other mode, or it is
    /// not cancelled.
    /// </exception>
    public async Task<PaymentCancelResult> CancelAsync(string checkoutId, CancellationToken ct)
    {
        // The first read decides whether a deactivation is worth sending. A checkout that is
        // already closed or paid never gets one.
        var initial = await _client.GetCheckoutAsync(checkoutId, ct);
        if (initial is null)
        {
            // The checkout is missing in this mode. This throws when the other mode has it;
            // otherwise a checkout neither mode knows is reported as already cancelled.
            await _modeCheck.ThrowWhenCheckoutIsInOtherModeAsync(checkoutId, ct);
            return new PaymentCancelResult(PaymentCancelOutcome.AlreadyCancelled);
        }

        RequireAnswerFor(initial, checkoutId);

        // A null outcome means Active, the only state that goes on to the deactivation call.
        var answered = OutcomeOf(CoinbaseCommerceStatusWords.ParseCheckout(initial.Status));
        if (answered is { } already)
        {
            return new PaymentCancelResult(already);
        }

        // A null answer means the call gave no usable reply. It does not mean the checkout is
        // open.
        var deactivated = await _client.DeactivateCheckoutAsync(checkoutId, ct);
        if (deactivated is not null)
        {
            RequireAnswerFor(deactivated, checkoutId);
            // Only this path can report Cancelled, since only here is the deactivation known to be
            // this call's doing.
            return Result(checkoutId, CoinbaseCommerceStatusWords.ParseCheckout(deactivated.Status));
        }

        // The deactivation gave no answer, so a reading back, not the body of the failed request,
        // is what makes the outcome known.
        var settled = await _client.GetCheckoutAsync(checkoutId, ct);
        if (settled is null)
        {
            // Coinbase no longer knows the checkout, between the read above and this one.
            throw NotCancelled();
        }

        RequireAnswerFor(settled, checkoutId);

        // Deactivated or Expired read back here reports AlreadyCancelled, even when this call's
        // deactivation is what closed it. Still Active throws.
        answered = OutcomeOf(CoinbaseCommerceStatusWords.ParseCheckout(settled.Status));
        if (answered is null)
        {
            throw NotCancelled();
        }

        return new PaymentCancelResult(answered.Value);
    }

    // Refuses an answer about another checkout, which the shared client cannot refuse on its own
    // because this instance knows which checkout it asked for.
    private static void RequireAnswerFor(CoinbaseCommerceCheckout checkout, string checkoutId)
    {
        if (!checkout.IsFor(checkoutId))
        {
            throw new CoinbaseCommerceRefusalException(
                CoinbaseCommerceRefusalKind.AnswerForAnotherResource,
                $"Coinbase Commerce: {NotTheCheckout}.");
        }
    }

    // Reads a checkout state into the two outcomes a cancellation can lead to, or into none, which
    // means the checkout is still open. Nothing of Coinbase's own wording travels with the result.
    private static PaymentCancelOutcome? OutcomeOf(CoinbaseCommerceCheckoutStatus status) => status switch
    {
        CoinbaseCommerceCheckoutStatus.Active => null,
        CoinbaseCommerceCheckoutStatus.Deactivated or
            CoinbaseCommerceCheckoutStatus.Expired or
            CoinbaseCommerceCheckoutStatus.Failed => PaymentCancelOutcome.AlreadyCancelled,
        CoinbaseCommerceCheckoutStatus.Unknown or
            CoinbaseCommerceCheckoutStatus.Processing or
            CoinbaseCommerceCheckoutStatus.Completed or
            CoinbaseCommerceCheckoutStatus.Refunded or
            CoinbaseCommerceCheckoutStatus.PartiallyRefunded => PaymentCancelOutcome.AlreadyConfirmed,
        _ => throw new ArgumentOutOfRangeException(nameof(status), status,
            "The checkout status is not handled."),
    };

    /// <summary>
    /// Deactivated carries the checkout id with Cancelled. Any other closed or paid state carries
    /// no id.
    /// </summary>
    private PaymentCancelResult Result(string checkoutId, CoinbaseCommerceCheckoutStatus status)
    {
        if (status == CoinbaseCommerceCheckoutStatus.Deactivated)
        {
            return new PaymentCancelResult(PaymentCancelOutcome.Cancelled, checkoutId);
        }

        // Unknown goes on to OutcomeOf, which reports it as already confirmed, so a payment that
        // may have landed is never called cancelled.
        if (status == CoinbaseCommerceCheckoutStatus.Unknown)
        {
            _logger.LogWarning(
                "Coinbase Commerce checkout {CheckoutId} has a status this plugin does not know after it was deactivated, so it is reported as not cancellable",
                checkoutId);
        }

        // Still Active after a deactivation that answered is a refusal, not a result.
        var outcome = OutcomeOf(status) ?? throw NotCancelled();
        return new PaymentCancelResult(outcome);
    }

    // The checkout is still open after the call that asked for it not to be.
    private static CoinbaseCommerceRefusalException NotCancelled() => new(
        CoinbaseCommerceRefusalKind.NotCancelled,
        "Coinbase Commerce: the checkout is still open although it was asked to be deactivated.");
}
