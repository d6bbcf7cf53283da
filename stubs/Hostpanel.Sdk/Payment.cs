// Stands in for the control panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Payment;

/// <summary>A payment gateway the host charges invoices through.</summary>
public interface IPaymentPlugin
{
    /// <summary>The ISO 4217 numeric code of the currency the gateway prices in, or "" when it takes the invoice's.</summary>
    string CurrencyCode { get; }

    bool AcceptsCurrency(string currencyNumeric);

    Task<PaymentSession> CreatePaymentAsync(PaymentInstruction instruction, CancellationToken ct);

    Task<GatewayPaymentStatus> GetStatusAsync(string gatewayOrderId, CancellationToken ct);

    /// <summary>Refunds part or all of a payment and returns the gateway's refund id.</summary>
    Task<string> RefundAsync(RefundInstruction instruction, CancellationToken ct);
}

/// <summary>A payment gateway that can withdraw an unpaid payment.</summary>
public interface IPaymentCancelPlugin
{
    Task<PaymentCancelResult> CancelPaymentAsync(string gatewayOrderId, CancellationToken ct);
}

/// <summary>What the host asks to be paid; a null currency means the gateway's own.</summary>
public sealed record PaymentInstruction(
    long AmountMinor, string OrderNumber, string ReturnUrl,
    string? Currency = null, string? Description = null, DateTimeOffset? DueAt = null);

/// <summary>The gateway's order id and the page the payer is sent to.</summary>
public sealed record PaymentSession(string GatewayOrderId, string PaymentUrl);

public sealed record RefundInstruction(
    string GatewayOrderId, long AmountMinor, string RefundId, long AlreadyRefundedMinor, string? Currency = null);

/// <summary>A payment's state, with the settled amount and its numeric currency once it is paid.</summary>
public sealed record GatewayPaymentStatus(
    GatewayPaymentState State, string? TransactionId, string? Detail, long? AmountMinor,
    string? CurrencyNumeric = null, string? FailureReason = null);

public sealed record PaymentCancelResult(PaymentCancelOutcome Outcome, string? GatewayOrderId = null);
