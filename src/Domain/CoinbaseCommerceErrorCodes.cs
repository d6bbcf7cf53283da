using System;
using System.Linq;

namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain;

/// <summary>
/// Names decisions about Coinbase Commerce error codes.
/// Internal, like every class in this assembly the platform never sees.
/// </summary>
internal static class CoinbaseCommerceErrorCodes
{
    // The code Coinbase Commerce returns when the requested resource does not exist.
    public const string NotFound = "not_found";

    // Every code the connector was written against.
    // A code Coinbase Commerce adds later is not one of these, and is refused rather than binding one state to it.
    private static readonly string[] Documented =
    [
        "already_exists",
        "bad_gateway",
        "forbidden",
        "idempotency_error",
        "internal_server_error",
        "invalid_request",
        "not_found",
        "rate_limit_exceeded",
        "request_canceled",
        "service_unavailable",
        "timed_out",
        "unauthorized",
    ];

    /// <summary>
    /// Returns <paramref name="errorType"/> when it is one of the codes the connector knows, and nothing when it is
    /// not: a code this connector was not written against, or none at all. The caller binds no state to the second.
    /// </summary>
    public static string? Bound(string? errorType) =>
        Documented.FirstOrDefault(code => string.Equals(code, errorType, StringComparison.Ordinal));
}
