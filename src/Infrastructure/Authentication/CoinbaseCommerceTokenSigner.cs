/*
 * Builds and signs short-lived request tokens in the JWT compact form: a JSON header and a JSON
 * claims set, each base64url-encoded, joined with a dot, then followed by an ES256 signature over
 * those two parts. Each call to Sign loads the key from the PEM anew and disposes of it
 * afterwards, so the signer keeps only the text. LoadKey is shared with CanSignWith, so a secret
 * that passes the check at settings time loads the same way when a request is signed.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain;
using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Infrastructure.Dtos;

namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Infrastructure.Authentication;

/// <summary>
/// Signs Coinbase Commerce request tokens with the ECDSA key Coinbase
/// issues the API key as a PEM.
/// </summary>
internal sealed class CoinbaseCommerceTokenSigner(
    string keyName,
    string privateKeyPem,
    TimeProvider time)
{
    private const string Algorithm = "ES256";
    private const string Issuer = "cdp";
    private const string TokenType = "JWT";
    private const int RequiredKeyBits = 256;
    private const int NonceLength = 32;
    /// <summary>
    /// Expiry is not-before plus this, so a token made at 1000 expires at 1120.
    /// </summary>
    private const int LifetimeSeconds = 120;

    /// <summary>
    /// Whether the secret is a usable PEM, checked once when the settings are read.
    /// </summary>
    public static bool CanSignWith(string privateKeyPem)
    {
        try
        {
            // Only whether loading throws matters here, so the key is released at once.
            LoadKey(privateKeyPem).Dispose();
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>Sign one request: the method, host and path are the claims.</summary>
    public string Sign(HttpMethod method, string host, string path)
    {
        var now = time.GetUtcNow().ToUnixTimeSeconds();
        var headers = Encode(JsonSerializer.Serialize(new CoinbaseCommerceTokenHeaderWire(
            Algorithm, keyName, RandomNumberGenerator.GetHexString(NonceLength, lowercase: true), TokenType)));
        var claims = Encode(JsonSerializer.Serialize(
            new CoinbaseCommerceTokenClaimsWire(keyName, Issuer, now, now + LifetimeSeconds, $"{method} {host}{path}")));
        var signingInput = $"{headers}.{claims}";
        using var key = LoadKey(privateKeyPem);
        // The IEEE P1363 format gives the raw r and s concatenated (64 bytes for a 256-bit key),
        // which ES256 expects instead of DER.
        var signature = key.SignData(
            System.Text.Encoding.ASCII.GetBytes(signingInput),
            HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return $"{signingInput}.{Encode(signature)}";
    }

    /// <summary>
    /// Failed imports and wrong key sizes both become one InvalidOperationException, the only type
    /// CanSignWith catches, and the key is disposed before throwing.
    /// </summary>
    private static ECDsa LoadKey(string privateKeyPem)
    {
        var key = ECDsa.Create();
        try
        {
            key.ImportFromPem(privateKeyPem);
        }
        catch (Exception exception) when (exception is ArgumentException or CryptographicException)
        {
            key.Dispose();
            throw Unusable();
        }

        if (key.KeySize != RequiredKeyBits)
        {
            key.Dispose();
            throw Unusable();
        }

        return key;
    }

    private static InvalidOperationException Unusable() => new(
        "The API key secret is not a PEM of an ECDSA private key on P-256.");

    private static string Encode(string text) => Encode(System.Text.Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Base64url without padding: '+' becomes '-', '/' becomes '_', and trailing '=' is dropped.
    /// </summary>
    private static string Encode(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
