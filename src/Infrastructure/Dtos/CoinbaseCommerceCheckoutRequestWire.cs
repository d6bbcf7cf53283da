using System.Globalization;
using System.Text.Json.Serialization;
using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain;

namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Infrastructure.Dtos;

/// <summary>Wire payload of Commerce's "Create a charge" request.</summary>
internal sealed record CoinbaseCommerceCheckoutRequestWire(
    [property: JsonPropertyName("amount")] string Amount,
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("metadata")] CoinbaseCommerceCheckoutMetadataWire Metadata,
    [property: JsonPropertyName("successRedirectUrl")] string SuccessRedirectUrl,
    [property: JsonPropertyName("failRedirectUrl")] string FailRedirectUrl,
    [property: JsonPropertyName("expiresAt")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ExpiresAt)
{
    private const int MaxDescriptionLength = 500;

    /// <summary>Commerce's <c>expiresAt</c> format — RFC3339 UTC basic timestamp, no fractional seconds.</summary>
    private const string ExpiryFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";

    /// <summary>
    /// Maps a host instruction to the wire request: the major-unit amount text, the
    /// alpha currency code, a description bounded — UTF-16-safely, never splitting a
    /// surrogate pair — to 500 characters (the order number when the instruction
    /// carries no description), the order-number-only metadata, the host return URL on
    /// both redirects, and the instruction's <c>DueAt</c> mapped to <c>expiresAt</c>:
    /// a <c>DueAt</c> at or before <paramref name="now"/> yields an absent expiry.
    /// </summary>
    /// <remarks>
    /// Pure — no I/O: the minor→major conversion lives in <see cref="CoinbaseCommerceAmounts"/>.
    /// </remarks>
    public static CoinbaseCommerceCheckoutRequestWire For(
        PaymentInstruction instruction,
        CoinbaseCommerceCurrency currency,
        DateTimeOffset now)
    {
        // A null, empty or whitespace-only description falls back to the order number, which then
        // goes through the same 500-unit bound.
        var description = string.IsNullOrWhiteSpace(instruction.Description)
            ? instruction.OrderNumber
            : instruction.Description;

        // A null expiry is left out of the JSON entirely because of WhenWritingNull, rather than
        // being sent as null. A due time equal to now also counts as past.
        return new CoinbaseCommerceCheckoutRequestWire(
            CoinbaseCommerceAmounts.ToText(instruction.AmountMinor, currency),
            currency.Alpha,
            Truncate(description),
            new CoinbaseCommerceCheckoutMetadataWire(instruction.OrderNumber),
            instruction.ReturnUrl,
            instruction.ReturnUrl,
            instruction.DueAt is { } dueAt && dueAt > now
                ? dueAt.UtcDateTime.ToString(ExpiryFormat, CultureInfo.InvariantCulture)
                : null);
    }

    /// <summary>
    /// Bounds the description to <see cref="MaxDescriptionLength"/> UTF-16 code units,
    /// backing off one unit when the cut would strand a high surrogate, so a surrogate
    /// pair is never split.
    /// </summary>
    private static string Truncate(string description)
    {
        // Input of exactly 500 units passes through unchanged, whatever its last character is.
        if (description.Length <= MaxDescriptionLength)
        {
            return description;
        }

        // When index 499 holds a high surrogate, its low half sits at 500 and would be cut off, so
        // the cut drops to 499 and the result is 499 units long instead of 500.
        var cut = char.IsHighSurrogate(description[MaxDescriptionLength - 1])
            ? MaxDescriptionLength - 1
            : MaxDescriptionLength;

        return description[..cut];
    }
}
