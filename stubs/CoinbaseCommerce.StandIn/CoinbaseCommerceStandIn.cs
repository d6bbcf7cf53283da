// Stands in for the Coinbase Commerce API (https://business.coinbase.com), which these machines cannot reach. Put under
// the HttpClient the gateway is handed, it keeps one store of checkouts for the live paths (/api/v1/checkouts...) and
// one for the sandbox's (/sandbox/api/v1/checkouts...), checks each request's ES256 bearer token against the keys it
// has issued, and plays the payer's side through Pay, which yields the webhook Coinbase would send.
using System.Buffers.Text;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CoinbaseCommerce.StandIn;

/// <summary>The stand-in, given the keys it has issued (key name to public key PEM) and its own webhook secret.</summary>
public sealed class CoinbaseCommerceStandIn(
    IReadOnlyDictionary<string, string> issuedKeys, string webhookSecret, TimeProvider time) : HttpMessageHandler
{
    private const string ApiHost = "business.coinbase.com";
    private const string CheckoutsPath = "/api/v1/checkouts";
    private const string SandboxPrefix = "/sandbox";

    private readonly Dictionary<string, Store> _stores = new() { [""] = new(), [SandboxPrefix] = new() };
    private readonly Lock _gate = new();

    /// <summary>
    /// The payer pays an ACTIVE checkout of either mode in full: it becomes COMPLETED, and the signed webhook comes
    /// back as its body and its X-Webhook-Signature header.
    /// </summary>
    public (string Body, string Signature) Pay(string checkoutId)
    {
        lock (_gate)
        {
            var checkout = _stores.Values.Select(s => Find(s, checkoutId)).FirstOrDefault(c => c is not null)
                ?? throw new InvalidOperationException($"No checkout {checkoutId} is known.");
            if (checkout.Status != "ACTIVE")
            {
                throw new InvalidOperationException($"Checkout {checkoutId} is {checkout.Status}, so it cannot be paid.");
            }

            checkout.Status = "COMPLETED";
            var body = new JsonObject { ["id"] = checkout.Id, ["type"] = "checkout.completed", ["status"] = "COMPLETED" }
                .ToJsonString();
            var t = time.GetUtcNow().ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
            var mac = HMACSHA256.HashData(Encoding.UTF8.GetBytes(webhookSecret), Encoding.UTF8.GetBytes($"{t}.{body}"));
            return (body, $"t={t},v0={Convert.ToHexStringLower(mac)}");
        }
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
        (HttpStatusCode status, string answer) result;
        lock (_gate)
        {
            result = Answer(request, body);
        }

        return new HttpResponseMessage(result.status)
        {
            RequestMessage = request,
            Content = new StringContent(result.answer, Encoding.UTF8, "application/json"),
        };
    }

    private (HttpStatusCode, string) Answer(HttpRequestMessage request, string body)
    {
        var uri = request.RequestUri!;
        if (!Authorized(request, uri.AbsolutePath))
        {
            return Error(HttpStatusCode.Unauthorized, "unauthorized");
        }

        var mode = uri.AbsolutePath.StartsWith(SandboxPrefix + "/", StringComparison.Ordinal) ? SandboxPrefix : "";
        var path = uri.AbsolutePath[mode.Length..];
        if (uri.Host != ApiHost || !path.StartsWith(CheckoutsPath, StringComparison.Ordinal))
        {
            return Error(HttpStatusCode.NotFound, "not_found");
        }

        var store = _stores[mode];
        var post = request.Method == HttpMethod.Post;
        // A repeated idempotency key answers what it answered before, and only for the same body.
        var key = request.Headers.TryGetValues("X-Idempotency-Key", out var keys) ? uri.AbsolutePath + " " + keys.First() : null;
        if (key is not null && store.Replays.TryGetValue(key, out var replay))
        {
            return replay.Body == body ? replay.Answer : Error(HttpStatusCode.UnprocessableEntity, "idempotency_error");
        }

        var answer = (path[CheckoutsPath.Length..].Split('/', StringSplitOptions.RemoveEmptyEntries), post) switch
        {
            ([], false) => (HttpStatusCode.OK, new JsonObject
            {
                ["checkouts"] = new JsonArray(store.Checkouts.Values.Select(c => (JsonNode)Json(Find(store, c.Id)!)).ToArray()),
            }.ToJsonString()),
            ([], true) => Create(store, body),
            ([var id], false) => Find(store, id) is { } c ? Ok(c) : Error(HttpStatusCode.NotFound, "not_found"),
            ([var id, "deactivate"], true) => Deactivate(Find(store, id)),
            ([var id, "refund"], true) => Refund(Find(store, id), body),
            _ => Error(HttpStatusCode.NotFound, "not_found"),
        };
        if (key is not null && answer.Item1 == HttpStatusCode.OK)
        {
            store.Replays[key] = (body, answer);
        }

        return answer;
    }

    // The token must be signed by an issued key, hold the stand-in's clock and name this very request.
    private bool Authorized(HttpRequestMessage request, string path)
    {
        if (request.Headers.Authorization is not { Scheme: "Bearer", Parameter: { } token }
            || token.Split('.') is not [var header, var claims, var signature])
        {
            return false;
        }

        try
        {
            var head = JsonNode.Parse(Base64Url.DecodeFromChars(header))!;
            var claim = JsonNode.Parse(Base64Url.DecodeFromChars(claims))!;
            if ((string?)head["alg"] != "ES256" || !issuedKeys.TryGetValue((string?)head["kid"] ?? "", out var pem))
            {
                return false;
            }

            using var key = ECDsa.Create();
            key.ImportFromPem(pem);
            var now = time.GetUtcNow().ToUnixTimeSeconds();
            return key.VerifyData(Encoding.ASCII.GetBytes($"{header}.{claims}"), Base64Url.DecodeFromChars(signature),
                    HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)
                && (long)claim["nbf"]! <= now && now < (long)claim["exp"]!
                && (string?)claim["uri"] == $"{request.Method} {ApiHost}{path}";
        }
        catch (Exception e) when (e is FormatException or JsonException or InvalidOperationException
            or NullReferenceException or CryptographicException)
        {
            return false;
        }
    }

    private (HttpStatusCode, string) Create(Store store, string body)
    {
        var request = Parse(body);
        if (request is null || !TryAmount(request["amount"], out var amount) || (string?)request["currency"] is not { Length: 3 } currency)
        {
            return Error(HttpStatusCode.BadRequest, "invalid_request");
        }

        var id = RandomNumberGenerator.GetHexString(24, lowercase: true);
        var checkout = new Checkout(id, (string)request["amount"]!, amount, currency,
            (string?)request["expiresAt"] is { } due ? DateTimeOffset.Parse(due, CultureInfo.InvariantCulture) : null);
        store.Checkouts[id] = checkout;
        return Ok(checkout);
    }

    private static (HttpStatusCode, string) Deactivate(Checkout? checkout)
    {
        if (checkout is null)
        {
            return Error(HttpStatusCode.NotFound, "not_found");
        }

        if (checkout.Status != "ACTIVE")
        {
            return Error(HttpStatusCode.BadRequest, "invalid_request");
        }

        checkout.Status = "DEACTIVATED";
        return Ok(checkout);
    }

    // Only a paid checkout, in its own currency, for no more than what remains.
    private static (HttpStatusCode, string) Refund(Checkout? checkout, string body)
    {
        if (checkout is null)
        {
            return Error(HttpStatusCode.NotFound, "not_found");
        }

        var request = Parse(body);
        var remaining = checkout.Amount - checkout.Refunds.Where(r => (string?)r["status"] != "FAILED")
            .Sum(r => decimal.Parse((string)r["fiatAmount"]!, CultureInfo.InvariantCulture));
        if (checkout.Status is not ("COMPLETED" or "PARTIALLY_REFUNDED") || request is null
            || !TryAmount(request["amount"], out var amount) || amount > remaining
            || (string?)request["currency"] != checkout.Currency)
        {
            return Error(HttpStatusCode.BadRequest, "invalid_request");
        }

        var refund = new JsonObject
        {
            ["id"] = RandomNumberGenerator.GetHexString(24, lowercase: true),
            ["status"] = "PENDING",
            ["reason"] = (string?)request["reason"],
            ["fiatAmount"] = (string)request["amount"]!,
            ["fiatCurrency"] = checkout.Currency,
        };
        checkout.Refunds.Add(refund);
        checkout.Status = amount == remaining ? "REFUNDED" : "PARTIALLY_REFUNDED";
        return (HttpStatusCode.OK, new JsonObject { ["refund"] = refund.DeepClone() }.ToJsonString());
    }

    // A checkout of this store, read EXPIRED once it is ACTIVE past its expiresAt.
    private Checkout? Find(Store store, string id)
    {
        if (!store.Checkouts.TryGetValue(id, out var checkout))
        {
            return null;
        }

        if (checkout.Status == "ACTIVE" && checkout.ExpiresAt <= time.GetUtcNow())
        {
            checkout.Status = "EXPIRED";
        }

        return checkout;
    }

    private static JsonObject? Parse(string body)
    {
        try
        {
            return JsonNode.Parse(body) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static bool TryAmount(JsonNode? node, out decimal amount)
    {
        amount = 0;
        return node is JsonValue value && value.TryGetValue<string>(out var text)
            && decimal.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out amount)
            && amount > 0;
    }

    private static JsonObject Json(Checkout c) => new()
    {
        ["id"] = c.Id,
        ["url"] = $"https://payments.coinbase.com/checkout/{c.Id}",
        ["status"] = c.Status,
        ["fiatAmount"] = c.FiatAmount,
        ["fiatCurrency"] = c.Currency,
        ["expiresAt"] = c.ExpiresAt?.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
        ["refunds"] = new JsonArray(c.Refunds.Select(r => r.DeepClone()).ToArray()),
    };

    private static (HttpStatusCode, string) Ok(Checkout checkout) => (HttpStatusCode.OK, Json(checkout).ToJsonString());

    private static (HttpStatusCode, string) Error(HttpStatusCode status, string errorType) =>
        (status, new JsonObject { ["errorType"] = errorType }.ToJsonString());

    private sealed record Checkout(string Id, string FiatAmount, decimal Amount, string Currency, DateTimeOffset? ExpiresAt)
    {
        public string Status { get; set; } = "ACTIVE";

        public List<JsonObject> Refunds { get; } = [];
    }

    private sealed class Store
    {
        public Dictionary<string, Checkout> Checkouts { get; } = [];

        public Dictionary<string, (string Body, (HttpStatusCode, string) Answer)> Replays { get; } = [];
    }
}
