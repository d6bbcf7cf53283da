using System.Net;
using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Infrastructure.Exceptions.Enums;

namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Infrastructure.Exceptions;

/// <summary>
/// A failure talking to Coinbase Commerce, with enough context to act on —
/// which request failed, how, and what Coinbase Commerce said — without
/// exposing internals to the caller.
///
/// <para>The split between <see cref="CoinbaseCommerceFailureKind.Transport"/>,
/// <see cref="CoinbaseCommerceFailureKind.Timeout"/>,
/// <see cref="CoinbaseCommerceFailureKind.Unreadable"/> and the HTTP
/// kinds reports what actually broke: "Coinbase Commerce was
/// unreachable", "the request timed out", "Coinbase Commerce returned
/// something this component could not read" and "Coinbase Commerce
/// refused the request" are different problems with different remedies.
/// A caller acts on the <see cref="Kind"/>; the status and the wire
/// error type appear only in the message. The one thing this type never
/// carries is a credential.</para>
/// </summary>
/// <seealso cref="CoinbaseCommerceFailureKind"/>
public sealed class CoinbaseCommerceApiException : Exception
{
    /// <summary>
    /// Used by the client that constructs these exceptions
    /// (<c>CoinbaseCommerceApiClient</c>).
    /// </summary>
    internal CoinbaseCommerceApiException(
        string operation,
        CoinbaseCommerceFailureKind kind,
        HttpStatusCode? status = null,
        string? errorType = null)
        : base(BuildMessage(operation, kind, status, errorType))
    {
        // Callers branch on Kind. The message text is for people and logs, not for parsing.
        Kind = kind;
    }

    internal CoinbaseCommerceFailureKind Kind { get; }

    private static string BuildMessage(
        string operation,
        CoinbaseCommerceFailureKind kind,
        HttpStatusCode? status,
        string? errorType)
    {
        // Every kind needs an arm here. A kind without one makes construction throw
        // ArgumentOutOfRangeException.
        var what = kind switch
        {
            CoinbaseCommerceFailureKind.Timeout => "timed out",
            CoinbaseCommerceFailureKind.Transport => "could not be reached",
            CoinbaseCommerceFailureKind.Unreadable => "the answer was not readable",
            CoinbaseCommerceFailureKind.TooLarge => "the answer was too large",
            CoinbaseCommerceFailureKind.RedirectedAway => "the answer came from another address",
            CoinbaseCommerceFailureKind.NotFound => HttpText(status),
            CoinbaseCommerceFailureKind.Refused => HttpText(status),
            CoinbaseCommerceFailureKind.RateLimited => HttpText(status),
            CoinbaseCommerceFailureKind.ServerError => HttpText(status),
            _ => throw new ArgumentOutOfRangeException(
                nameof(kind), kind, "Unknown Coinbase Commerce failure kind."),
        };

        // The wire error type is appended only when Coinbase Commerce
        // supplied one — a 404 with an empty body still reads as a
        // sentence.
        var detail = string.IsNullOrEmpty(errorType) ? string.Empty : " " + errorType;
        // For example, "Coinbase Commerce get checkout failed: HTTP 404 not_found."
        return $"Coinbase Commerce {operation} failed: {what}{detail}.";
    }

    /// <summary>
    /// An HTTP kind built without a status still yields a sentence, ending in "no usable response".
    /// </summary>
    private static string HttpText(HttpStatusCode? status) =>
        status is { } code ? $"HTTP {(int)code}" : "no usable response";
}
