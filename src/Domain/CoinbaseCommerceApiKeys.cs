namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain;

/// <summary>
/// The plugin's key conventions: an API key is a printable ASCII name and
/// a PEM that keeps escaped line breaks until the secret is read.
/// </summary>
internal static class CoinbaseCommerceApiKeys
{
    /// <summary>The longest an API key name may be.</summary>
    private const int MaxNameLength = 256;

    /// <summary>The two characters a configured PEM writes each line break as.</summary>
    private const string EscapedLineBreak = "\\n";

    /// <summary>Whether the name is non-empty, not too long and visible ASCII only.</summary>
    public static bool IsWellFormedName(string name) =>
        name.Length is > 0 and <= MaxNameLength && name.All(c => c is > ' ' and < (char)0x7F);

    /// <summary>The secret a signer reads, with its escaped line breaks expanded.</summary>
    public static string NormalizeSecret(string secret) =>
        secret.Replace(EscapedLineBreak, "\n", StringComparison.Ordinal).Trim();
}
