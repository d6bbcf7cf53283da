using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain;

/// <summary>
/// The shape a Coinbase Commerce identifier takes.
/// Internal, like every class in this assembly the platform never sees.
/// </summary>
internal static class CoinbaseCommerceIdentifiers
{
    // A valid identifier is 24 characters of lowercase hexadecimal. A value outside that shape is not one Coinbase
    // Commerce issued: rejecting it up front stops a path segment or a body field being aimed at the wrong resource.
    private const int IdLength = 24;

    /// <summary>
    /// Whether <paramref name="id"/> is the shape Coinbase Commerce issues: 24 characters of lowercase hexadecimal.
    /// </summary>
    public static bool IsWellFormed([NotNullWhen(true)] string? id) =>
        id is { Length: IdLength } && id.All(c => char.IsAsciiDigit(c) || (c is >= 'a' and <= 'f'));
}
