using System;
using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain;

/// <summary>
/// The two modes and their setting codes. Internal, like every class in this assembly the platform never sees.
/// </summary>
internal static class CoinbaseCommerceModes
{
    // The two modes and the setting that names them. The names are codes, not translated text, and a setting that
    // names neither is refused rather than defaulted.
    public const string SandboxName = "sandbox";
    public const string LiveName = "live";

    /// <summary>
    /// TryParse walks this array, so a mode missing from it can never be parsed.
    /// </summary>
    private static readonly CoinbaseCommerceMode[] Defined = [CoinbaseCommerceMode.Sandbox, CoinbaseCommerceMode.Live];

    /// <summary>
    /// Only the two declared modes have a name. A value cast from any other number throws rather
    /// than being given one.
    /// </summary>
    public static string Name(CoinbaseCommerceMode mode) => mode switch
    {
        CoinbaseCommerceMode.Sandbox => SandboxName,
        CoinbaseCommerceMode.Live => LiveName,
        _ => throw Undefined(mode),
    };

    /// <summary>True and the mode when the name is one of the two declared for the setting.</summary>
    public static bool TryParse(string name, out CoinbaseCommerceMode mode)
    {
        foreach (var candidate in Defined)
        {
            // The match runs against Name, so the accepted spellings are exactly the ones Name
            // writes. The comparison is ordinal, so "Live" is refused.
            if (string.Equals(name, Name(candidate), StringComparison.Ordinal))
            {
                mode = candidate;
                return true;
            }
        }

        // On false the mode is the enum default and means nothing.
        mode = default;
        return false;
    }

    /// <summary>The other of the two modes.</summary>
    public static CoinbaseCommerceMode Other(CoinbaseCommerceMode mode) => mode switch
    {
        CoinbaseCommerceMode.Sandbox => CoinbaseCommerceMode.Live,
        CoinbaseCommerceMode.Live => CoinbaseCommerceMode.Sandbox,
        _ => throw Undefined(mode),
    };

    /// <summary>
    /// This returns the exception rather than throwing it, so both switches can use it as a throw
    /// expression.
    /// </summary>
    public static ArgumentOutOfRangeException Undefined(CoinbaseCommerceMode mode) =>
        new(nameof(mode), mode, "Unknown Coinbase Commerce mode.");
}
