using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain;
using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain.Enums;
using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Infrastructure.Authentication;
using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Infrastructure.Dtos;
using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Infrastructure.Exceptions;
using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Infrastructure.Exceptions.Enums;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Infrastructure;

/// <summary>
/// Talks to Coinbase Commerce over HTTPS. Implements
/// <see cref="ICoinbaseCommerceApi"/>, so every caller above it sees typed
/// checkout models and never an HTTP status, a wire shape, or a decoder.
///
/// <para>Every request is authenticated by its own per-request token
/// (see <see cref="CoinbaseCommerceTokenSigner"/>), so this client
/// holds no state a caller must set up first. The <see cref="HttpClient"/>
/// is handed in and carries no default authentication header.</para>
///
/// <para><b>The failure taxonomy.</b> Every status above 299 is a business
/// answer this plugin reports, and this client never retries one. A
/// <i>timeout</i> is distinguished from a <i>transport</i> failure; the
/// wire <c>error.type</c> is kept, bounded; and the body is read only up
/// to a fixed ceiling, so an unexpectedly large answer fails this request
/// alone.</para>
/// </summary>
internal sealed class CoinbaseCommerceApiClient : ICoinbaseCommerceApi
{
    private const string JsonMediaType = "application/json";
    private const string BearerScheme = "Bearer";
    private const string IdempotencyHeader = "X-Idempotency-Key";

    /// <summary>
    /// The fixed ceiling on a response body. Coinbase Commerce's answers
    /// are small JSON documents; a body past this is not one we asked
    /// for.
    /// </summary>
    public const int MaxResponseBytes = 1 * 1024 * 1024;

    /// <summary>
    /// The ceiling on a single round trip, enforced by the shared
    /// <see cref="PluginHttp"/>.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

    private readonly HttpClient _http;
    private readonly CoinbaseCommerceMode _mode;
    private readonly CoinbaseCommerceTokenSigner _signer;
    private readonly ILogger _logger;
    private readonly PluginHttp _pluginHttp;
    private readonly TimeProvider _time;

    /// <summary>
    /// Builds the client. Nothing here touches the network, so a caller
    /// may construct it without a configured connection.
    /// </summary>
    public CoinbaseCommerceApiClient(
        HttpClient http,
        CoinbaseCommerceMode mode,
        CoinbaseCommerceTokenSigner signer,
        ILogger logger,
        TimeProvider time)
    {
        _http = http;
        _mode = mode;
        _signer = signer;
        _logger = logger;
        // The shared helper gets the same injected clock as this client.
        _pluginHttp = new PluginHttp(time);
        _time = time;
    }

    /// <inheritdoc />
    public async Task<CoinbaseCommerceCheckout> CreateCheckoutAsync(
        PaymentInstruction instruction,
        CoinbaseCommerceCurrency currency,
        string? idempotencyKey,
        CancellationToken ct)
    {
        // The timestamp comes from the injected TimeProvider rather than the system clock.
        var requestBody = CoinbaseCommerceCheckoutRequestWire
            .For(instruction, currency, _time.GetUtcNow());
        var body = JsonSerializer.Serialize(requestBody);
        const string operation = CoinbaseCommerceOperations.CreateCheckout;
        var path = CoinbaseCommerceEndpoints.Checkouts(_mode);

        var text = await SendAsync(
            HttpMethod.Post, path, operation, body, idempotencyKey, ct);
        return Read<CoinbaseCommerceCheckoutWire>(text, operation).ToDomain();
    }

    /// <inheritdoc />
    public async Task<CoinbaseCommerceCheckout?> GetCheckoutAsync(
        string checkoutId, CancellationToken ct)
    {
        const string operation = CoinbaseCommerceOperations.GetCheckout;
        var path = CoinbaseCommerceEndpoints.Checkout(_mode, checkoutId);

        try
        {
            var text = await SendAsync(
                HttpMethod.Get, path, operation, jsonBody: null, idempotencyKey: null, ct);
            // A 404 returns null only when the body says "not_found"; any other 404 surfaces as
            // Refused.
            return Read<CoinbaseCommerceCheckoutWire>(text, operation).ToDomain();
        }
        catch (CoinbaseCommerceApiException e)
            when (e.Kind == CoinbaseCommerceFailureKind.NotFound)
        {
            return null;
        }
    }

    /// <inheritdoc />
    public async Task<CoinbaseCommerceRefund> RefundCheckoutAsync(
        string checkoutId,
        long amountMinor,
        CoinbaseCommerceCurrency currency,
        string idempotencyKey,
        string? reason,
        CancellationToken ct)
    {
        var amount = CoinbaseCommerceAmounts.ToText(amountMinor, currency);
        var body = JsonSerializer.Serialize(
            new CoinbaseCommerceRefundRequestWire(amount, currency.Alpha, reason));
        const string operation = CoinbaseCommerceOperations.RefundCheckout;
        var path = CoinbaseCommerceEndpoints.Refund(_mode, checkoutId);

        var text = await SendAsync(
            HttpMethod.Post, path, operation, body, idempotencyKey, ct);
        // A success body with no refund object is reported as unreadable rather than read as an
        // empty refund.
        var wire = Read<CoinbaseCommerceRefundResultWire>(text, operation).Refund
            ?? throw new CoinbaseCommerceApiException(operation, CoinbaseCommerceFailureKind.Unreadable);
        return wire.ToDomain();
    }

    /// <inheritdoc />
    public async Task<CoinbaseCommerceCheckout?> DeactivateCheckoutAsync(
        string checkoutId, CancellationToken ct)
    {
        const string operation = CoinbaseCommerceOperations.DeactivateCheckout;
        var path = CoinbaseCommerceEndpoints.Deactivate(_mode, checkoutId);

        try
        {
            var text = await SendAsync(
                HttpMethod.Post, path, operation, jsonBody: null, idempotencyKey: null, ct);
            return Read<CoinbaseCommerceCheckoutWire>(text, operation).ToDomain();
        }
        catch (CoinbaseCommerceApiException e)
            when (e.Kind == CoinbaseCommerceFailureKind.Refused)
        {
            // A checkout already deactivated or already paid answers the
            // request with a refusal — "nothing to do", which
            // cancellation reports as not-cancellable rather than as a
            // failure.
            return null;
        }
    }

    /// <inheritdoc />
    public async Task<CoinbaseCommerceKeyCheck> CheckApiKeyAsync(CancellationToken ct)
    {
        var path = CoinbaseCommerceEndpoints.Checkouts(_mode);
        try
        {
            // The body is discarded; only whether the request was answered matters.
            await SendAsync(
                HttpMethod.Get, path, CoinbaseCommerceOperations.CheckApiKey, jsonBody: null, idempotencyKey: null, ct);

            // A listing that answered at all is a credential Coinbase
            // Commerce accepted — whether or not it found any checkout.
            return new CoinbaseCommerceKeyCheck(CoinbaseCommerceKeyCheckOutcome.Accepted);
        }
        catch (CoinbaseCommerceApiException e)
            when (e.Kind == CoinbaseCommerceFailureKind.Refused)
        {
            // The request was answered and the credential refused —
            // the key field failed.
            return new CoinbaseCommerceKeyCheck(CoinbaseCommerceKeyCheckOutcome.Rejected);
        }
        catch (CoinbaseCommerceApiException e)
        {
            // Any other failure is not a verdict on the credential.
            return new CoinbaseCommerceKeyCheck(
                CoinbaseCommerceKeyCheckOutcome.NotAnswered, e.Message);
        }
    }

    /// <summary>
    /// Sends one authenticated request and returns its 2xx body, or
    /// throws a <see cref="CoinbaseCommerceApiException"/> naming what
    /// failed.
    ///
    /// <para>A non-2xx answer is a <em>business</em> failure, reported
    /// with the status and the wire error type; this client never
    /// retries one.</para>
    /// </summary>
    private async Task<string> SendAsync(
        HttpMethod method,
        string path,
        string operation,
        string? jsonBody,
        string? idempotencyKey,
        CancellationToken ct)
    {
        var address = new Uri(CoinbaseCommerceHosts.ApiBaseAddress, path);

        using var request = new HttpRequestMessage(method, address);

        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(JsonMediaType));

        // The token is signed for this method and path, so it is built per request and never set
        // on the shared HttpClient.
        request.Headers.Authorization = new AuthenticationHeaderValue(
            BearerScheme, _signer.Sign(method, CoinbaseCommerceHosts.ApiHost, path));

        // Only create and refund pass a key; reads and deactivation send no idempotency header.
        if (idempotencyKey is not null)
        {
            request.Headers.Add(IdempotencyHeader, idempotencyKey);
        }

        // Requests without a body, such as GET and deactivate, carry no content and no content
        // type.
        if (jsonBody is not null)
        {
            request.Content = new StringContent(jsonBody, Encoding.UTF8, JsonMediaType);
        }

        // No retry here: a Coinbase Commerce REST business answer is
        // final. The round trip and the body read are each bounded by
        // the request timeout.
        HttpStatusCode? responseStatus = null;
        try
        {
            using var response = await _pluginHttp.SendAsync(
                _http, request, RequestTimeout, ct);
            // Captured as soon as a response exists, so a later host-check or size fault still
            // reports the status. It stays null when the fault comes before any response.
            responseStatus = response.StatusCode;
            // The final host is checked before the body is read, so a body from a redirected host
            // is never decoded.
            PluginHttp.EnsureFinalHost(response, address);

            // Failure bodies are read under the same ceiling; past it, the fault is translated to
            // TooLarge.
            var bytes = await _pluginHttp.ReadBoundedAsync(response, MaxResponseBytes, RequestTimeout, ct);
            var text = Encoding.UTF8.GetString(bytes);

            if (response.IsSuccessStatusCode)
            {
                return text;
            }

            // This exception is not a PluginHttpException, so it passes the catch below untouched.
            throw Failure(operation, response.StatusCode, text);
        }
        catch (PluginHttpException fault)
        {
            throw Translate(fault, operation, responseStatus);
        }
    }

    /// <summary>
    /// Translates a framework fault into this plugin's own failure
    /// taxonomy, preserving every category a caller distinguished.
    /// </summary>
    private CoinbaseCommerceApiException Translate(
        PluginHttpException fault,
        string operation,
        HttpStatusCode? responseStatus) => fault.Fault switch
        {
            PluginHttpFault.TooLarge =>
                new CoinbaseCommerceApiException(operation, CoinbaseCommerceFailureKind.TooLarge, responseStatus),
            PluginHttpFault.UnexpectedResponseSource =>
                UnexpectedHost(operation, responseStatus),
            PluginHttpFault.Timeout =>
                Timeout(operation),
            _ =>
                Transport(operation, fault.Fault),
        };

    /// <summary>
    /// Each of these helpers logs once, as a warning, and returns the exception for the caller to
    /// throw.
    /// </summary>
    private CoinbaseCommerceApiException UnexpectedHost(string operation, HttpStatusCode? status)
    {
        _logger.LogWarning(UnexpectedHostTemplate, operation);
        return new CoinbaseCommerceApiException(operation, CoinbaseCommerceFailureKind.RedirectedAway, status);
    }

    /// <summary>
    /// Timeout and Transport carry no status, so their messages never name an HTTP code.
    /// </summary>
    private CoinbaseCommerceApiException Timeout(string operation)
    {
        _logger.LogWarning(TimeoutTemplate, operation);
        return new CoinbaseCommerceApiException(operation, CoinbaseCommerceFailureKind.Timeout);
    }

    private CoinbaseCommerceApiException Transport(string operation, PluginHttpFault fault)
    {
        _logger.LogWarning(TransportTemplate, operation, fault);
        return new CoinbaseCommerceApiException(operation, CoinbaseCommerceFailureKind.Transport);
    }

    // Refusal logging names the operation, logs the HTTP status and the
    // error type (the type only when the wire answer carried one), and
    // is logged as a warning, never as an error.
    private const string RefusalTemplate =
        "Coinbase Commerce {Operation} answered HTTP {Status}";

    /// <summary>
    /// Used only when a bounded error type was read; RefusalTemplate covers the rest.
    /// </summary>
    private const string RefusalWithTypeTemplate =
        "Coinbase Commerce {Operation} answered HTTP {Status} {ErrorType}";

    private const string TimeoutTemplate =
        "Coinbase Commerce {Operation} timed out";

    private const string TransportTemplate =
        "Coinbase Commerce {Operation} could not be reached: {Reason}";

    private const string UnexpectedHostTemplate =
        "Coinbase Commerce {Operation} was answered from a host that was not called";

    /// <summary>
    /// Builds the failure for a non-2xx answer, reading the wire error
    /// type when the body carries one. An unreadable body is not itself
    /// a failure of the client — the status says what went wrong.
    /// </summary>
    private CoinbaseCommerceApiException Failure(
        string operation, HttpStatusCode status, string text)
    {
        // Stays null when the body is empty, is not JSON, or has no type. The status alone then
        // decides the kind.
        string? errorType = null;
        try
        {
            // Bounded here so an unbounded wire type never reaches an
            // error string or a log.
            errorType = CoinbaseCommerceErrorCodes.Bound(
                JsonSerializer.Deserialize<CoinbaseCommerceErrorWire>(text)?.ErrorType);
        }
        catch (JsonException)
        {
            // The status is the authoritative part; the body was not
            // ours to read.
        }

        if (errorType is null)
        {
            // The status is logged as an integer, e.g. 429 rather than "TooManyRequests".
            _logger.LogWarning(RefusalTemplate, operation, (int)status);
        }
        else
        {
            _logger.LogWarning(RefusalWithTypeTemplate, operation, (int)status, errorType);
        }

        // A 404 without "not_found" becomes Refused here, so GetCheckoutAsync throws instead of
        // returning null.
        return new CoinbaseCommerceApiException(operation, FailureKindOf(status, errorType), status, errorType);
    }

    /// <summary>
    /// Names the failure for a non-2xx status, so that a caller can
    /// distinguish "the credential was refused" from "the account is
    /// rate-limited" without reading the wire error type. A 404 is
    /// <em>only</em> "not found" when the body agrees it is — an
    /// undecodable or type-less body reads as a plain refusal, never
    /// as evidence about the resource.
    /// </summary>
    private static CoinbaseCommerceFailureKind FailureKindOf(
        HttpStatusCode status, string? errorType) => (int)status switch
        {
            >= 500 => CoinbaseCommerceFailureKind.ServerError,
            404 when errorType == CoinbaseCommerceErrorCodes.NotFound
                => CoinbaseCommerceFailureKind.NotFound,
            429 => CoinbaseCommerceFailureKind.RateLimited,
            _ => CoinbaseCommerceFailureKind.Refused,
        };

    /// <summary>
    /// Decodes a body this client asked for. A malformed or null answer
    /// is reported as unreadable rather than read as empty.
    /// </summary>
    private static T Read<T>(string text, string operation)
        where T : class
    {
        try
        {
            // A body that is the JSON literal null deserializes to null and is reported as
            // unreadable, not as an empty result.
            return JsonSerializer.Deserialize<T>(text)
                ?? throw new CoinbaseCommerceApiException(operation, CoinbaseCommerceFailureKind.Unreadable);
        }
        catch (JsonException)
        {
            throw new CoinbaseCommerceApiException(operation, CoinbaseCommerceFailureKind.Unreadable);
        }
    }
}
