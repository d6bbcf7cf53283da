using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain;

/// <summary>
/// Proves a Coinbase Commerce webhook carries a signature the account's shared secret makes and the forger does not
/// hold. Internal, like every class in this assembly the platform never sees.
///
/// The signature is HMAC-SHA256 in a header of "t=&lt;unix-seconds&gt;,v0=&lt;hex-digest&gt;", over the signed
/// string "&lt;t&gt;." followed by the exact bytes of the body.
///
/// Two consequences shape this class. The timestamp is part of the signed string, so a captured body cannot be
/// replayed under a later moment without recomputing the digest, and one whose timestamp lies more than 300 seconds
/// from the moment of receipt is rejected. And the body must be the raw bytes: a digest taken over any other
/// rendering of it cannot match, because whitespace alone changes the MAC.
/// </summary>
internal static class CoinbaseCommerceWebhookSignature
{
    /// <summary>The header Coinbase Commerce carries the signature in.</summary>
    public const string HeaderName = "X-Webhook-Signature";

    // The two fields of the header.
    private const string TimestampField = "t";
    private const string DigestField = "v0";

    // Five minutes, the replay window.
    private const long ToleranceSeconds = 300;

    // A SHA-256 digest is 32 octets, so its hexadecimal form has a fixed number of characters.
    private const int DigestHexLength = 64;

    /// <summary>
    /// True when the header's digest is what this account's secret makes of the signed string rebuilt from
    /// <paramref name="header"/> and <paramref name="body"/>, and the timestamp lies within the replay window. A
    /// header that is absent, lacks either field, repeats one, or has a timestamp outside the window is not
    /// authentic, so the caller refuses it without touching the body.
    /// </summary>
    public static bool IsAuthentic(string secret, string? header, ReadOnlySpan<byte> body, DateTimeOffset now)
    {
        // A blank secret throws rather than returning false, because every body would then be
        // checked against no key.
        ArgumentException.ThrowIfNullOrWhiteSpace(secret);

        // The header is parsed before the body is read at all.
        if (!TryReadFields(header, out var timestamp, out var digest))
        {
            return false;
        }

        // The window is checked against what the sender wrote into the header, before any digest is computed.
        if (!long.TryParse(timestamp, NumberStyles.None, CultureInfo.InvariantCulture, out var signedAt)
            || Math.Abs(now.ToUnixTimeSeconds() - signedAt) > ToleranceSeconds)
        {
            return false;
        }

        // Both cases of hexadecimal pass; Convert.FromHexString accepts either.
        if (digest.Length != DigestHexLength || !digest.All(Uri.IsHexDigit))
        {
            return false;
        }

        var expected = Convert.FromHexString(digest);

        // The signed string is the timestamp, the separator, and the body exactly as it was transmitted, in that order.
        var prefix = Encoding.UTF8.GetBytes(timestamp + ".");
        var signed = new byte[prefix.Length + body.Length];
        prefix.CopyTo(signed, 0);
        body.CopyTo(signed.AsSpan(prefix.Length));

        // HMAC-SHA256 yields 32 octets, the same length as expected, which FixedTimeEquals needs
        // to compare them.
        var computed = HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), signed);

        // A fixed-time comparison, so the time taken to refuse one does not reveal how much of the digest was right.
        return CryptographicOperations.FixedTimeEquals(computed, expected);
    }

    // The header is "t=<unix-seconds>,v0=<hex-digest>". Either field may be absent or repeated, and a part may carry
    // no "=", so each is read on its own rather than by position.
    private static bool TryReadFields(string? header, out string timestamp, out string digest)
    {
        // On any refusal both out values are empty, not null.
        timestamp = string.Empty;
        digest = string.Empty;

        if (string.IsNullOrWhiteSpace(header))
        {
            return false;
        }

        string? foundTimestamp = null;
        string? foundDigest = null;

        foreach (var part in header.Split(','))
        {
            var separator = part.IndexOf('=');

            // A part with no "=" gives -1 and one starting with "=" gives 0. Both are skipped, as
            // are unknown field names.
            if (separator <= 0)
            {
                continue;
            }

            // Names and values are trimmed, so spaces after commas are tolerated. The names are
            // still compared case-sensitively, so "T" is not "t".
            var name = part[..separator].Trim();
            var value = part[(separator + 1)..].Trim();

            if (name == TimestampField)
            {
                // A header carrying the field twice proves nothing about which one the sender wrote, so neither counts.
                if (foundTimestamp is not null)
                {
                    return false;
                }

                foundTimestamp = value;
            }
            else if (name == DigestField)
            {
                // The same holds for a digest carried twice.
                if (foundDigest is not null)
                {
                    return false;
                }

                foundDigest = value;
            }
        }

        // Both fields must be present exactly once for the header to count.
        if (foundTimestamp is null || foundDigest is null)
        {
            return false;
        }

        timestamp = foundTimestamp;
        digest = foundDigest;
        return true;
    }
}
