using System;
using System.Security.Cryptography;

namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain;

/// <summary>
/// How the connector picks an idempotency key.
///
/// The gateway treats two requests that share a key as one operation, so two different operations must never share
/// one. This class names the two shapes of key the connector uses so the separation is one rule rather than a
/// scheme re-derived at each call site, and so a test can hold a checkout creation apart from a refund.
/// Internal, like every class in this assembly the platform never sees.
/// </summary>
internal static class CoinbaseCommerceRequestIds
{
    // The two shapes differ only in this prefix, so a checkout creation and a refund over the same local identifier
    // cannot collide into one idempotency key.
    private const string CheckoutScope = "checkout:";
    private const string RefundScope = "refund:";

    // The prefix that marks the gateway-side refund as one the connector raised, before the local key that raised it.
    private const string RefundReasonPrefix = "Hostpanel refund ";

    // A UUID is sixteen octets.
    private const int UuidBytes = 16;

    // The variant bits go into the top two bits of the variant octet, the version into the top four of the version
    // octet.
    private const int VariantByte = 8;
    private const int VersionByte = 6;

    /// <summary>
    /// The idempotency key to quote when creating the checkout of one order. It is derived from the order number, so
    /// a retry after a lost reply quotes the same key rather than creating a second charge.
    /// </summary>
    public static string ForCheckout(string orderNumber)
    {
        // A blank order number is refused, or every blank caller would share one key.
        ArgumentException.ThrowIfNullOrWhiteSpace(orderNumber);
        return Derive(CheckoutScope + orderNumber);
    }

    /// <summary>
    /// The idempotency key to quote when raising one refund. It is derived from the local refund identifier, so a
    /// repeated delivery of the same refund refunds once, and a second refund for the same money refunds again
    /// because the identifier differs.
    /// </summary>
    public static string ForRefund(string refundId)
    {
        // The same holds for a blank refund identifier.
        ArgumentException.ThrowIfNullOrWhiteSpace(refundId);
        return Derive(RefundScope + refundId);
    }

    /// <summary>
    /// The reason written on a gateway-side refund. It names the local key rather than the business reason.
    /// </summary>
    public static string RefundReason(string refundKey) => RefundReasonPrefix + refundKey;

    // A UUID built from the SHA-256 of the text, with the version 4 and variant bits set.
    // Identical input gives an identical key, which is the entire point.
    private static string Derive(string text)
    {
        // UTF-8 gives the same bytes for the same text on any machine, so the key repeats.
        var hash = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text));
        // The range copies the first sixteen hash octets and discards the rest.
        var uuid = hash[..UuidBytes];
        // The top four bits become 0100, marking version 4. For example, 0xFF becomes 0x4F.
        uuid[VersionByte] = (byte)((uuid[VersionByte] & 0x0F) | 0x40);
        // The top two bits become 10, the RFC 4122 variant. For example, 0xFF becomes 0xBF.
        uuid[VariantByte] = (byte)((uuid[VariantByte] & 0x3F) | 0x80);
        // Big-endian keeps the octets in hash order, so the version digit leads the third group,
        // as in xxxxxxxx-xxxx-4xxx.
        return new Guid(uuid, bigEndian: true).ToString("D");
    }
}
