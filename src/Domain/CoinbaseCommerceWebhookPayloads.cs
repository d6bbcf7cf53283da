using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain;

/// <summary>
/// Reads the shape a Coinbase Commerce webhook uses. Internal, like every class in this assembly the platform never
/// sees.
/// </summary>
internal static class CoinbaseCommerceWebhookPayloads
{
    /// <summary>
    /// Only the top-level member is read; an "id" nested deeper is never considered.
    /// </summary>
    private const string CheckoutIdMember = "id";

    /// <summary>
    /// The checkout an event reports, read from the top-level <c>id</c> of the body. A value that is not a
    /// well-formed identifier is refused before anything else touches it.
    /// </summary>
    public static bool TryReadCheckoutId(ReadOnlyMemory<byte> body, [NotNullWhen(true)] out string? checkoutId)
    {
        // This is set before the try, so every false return leaves it null.
        checkoutId = null;

        try
        {
            // Malformed JSON throws JsonException, which the catch turns into false.
            using var document = JsonDocument.Parse(body);

            // A root that is not an object, or an id that is a number or null, falls through to
            // false instead of throwing.
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty(CheckoutIdMember, out var id)
                && id.ValueKind == JsonValueKind.String)
            {
                var value = id.GetString();

                if (value is not null && CoinbaseCommerceIdentifiers.IsWellFormed(value))
                {
                    checkoutId = value;
                    return true;
                }
            }
        }
        catch (JsonException)
        {
            return false;
        }

        return false;
    }
}
