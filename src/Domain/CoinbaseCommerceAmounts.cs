using System.Globalization;

namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain;

/// <summary>
/// Converts between Hostpanel's integer-minor amounts and the exact decimal "major" strings the
/// Coinbase Commerce API speaks. <c>charge.create</c>'s <c>local_price.amount</c> is a decimal
/// string such as <c>"1.23"</c>, so every amount this plugin sends has to round-trip through
/// text without a floating-point detour, because <c>0.1 + 0.2</c> must not invite a cent-off
/// mismatch between what Hostpanel charged and what Coinbase recorded.
///
/// The rules are deliberately tight:
/// 1. Only the currency's exponent (0 or 2 decimal places) is accepted.
/// 2. No scientific notation, no thousands separators, no leading '+', no whitespace.
/// 3. A bare integer part is accepted, but "1." is not — a trailing point with no fraction is a
///    sign of a caller that meant one thing and typed another.
/// </summary>
internal static class CoinbaseCommerceAmounts
{
    private const char DecimalPoint = '.';
    private const int MaxDecimals = 2;
    /// <summary>
    /// Caps the whole part so the minor total always fits in a long: 999,999,999,999,999 × 100 + 99
    /// is about 10^17, far below long.MaxValue.
    /// </summary>
    private const int MaxWholeDigits = 15;
    private const int MinorPerMajor = 100;

    /// <summary>
    /// Formats <paramref name="amountMinor"/> (a non-negative number of minor units in
    /// <paramref name="currency"/>) as the decimal string Coinbase Commerce expects — for example
    /// <c>1234</c> cents becomes <c>"12.34"</c>, and a zero-exponent <c>500</c> becomes <c>"500"</c>.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">When <paramref name="amountMinor"/> is negative.</exception>
    public static string ToText(long amountMinor, CoinbaseCommerceCurrency currency)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(amountMinor);

        // Zero-exponent minor units are already whole units, so no point is written.
        if (currency.Exponent == 0)
        {
            return amountMinor.ToString(CultureInfo.InvariantCulture);
        }

        var wholePart = amountMinor / MinorPerMajor;
        var fractionPart = amountMinor % MinorPerMajor;

        // D2 keeps the cents' leading zero, so 1205 becomes "12.05", not "12.5".
        return string.Create(CultureInfo.InvariantCulture, $"{wholePart}{DecimalPoint}{fractionPart:D2}");
    }

    /// <summary>
    /// Parses a Coinbase <c>local_price.amount</c> decimal string into minor units in
    /// <paramref name="currency"/>. Returns <c>false</c> for any value that is not exactly
    /// representable at the currency's precision rather than rounding it.
    /// </summary>
    public static bool TryParseMinor(string? text, CoinbaseCommerceCurrency currency, out long amountMinor)
    {
        amountMinor = 0;

        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        var pointIndex = text.IndexOf(DecimalPoint);
        var whole = pointIndex < 0 ? text : text[..pointIndex];
        var fraction = pointIndex < 0 ? string.Empty : text[(pointIndex + 1)..];

        // Rejects ".5", any sign, and "1.". A second point stays in the fraction and fails the
        // digit check.
        if (whole.Length is < 1 or > MaxWholeDigits ||
            !whole.All(char.IsAsciiDigit) ||
            fraction.Length > MaxDecimals ||
            (pointIndex >= 0 && (fraction.Length == 0 || !fraction.All(char.IsAsciiDigit))))
        {
            return false;
        }

        // Right-padding makes "1.5" mean 50 cents rather than 5.
        var fractionMinor = fraction.Length == 0
            ? 0
            : int.Parse(fraction.PadRight(MaxDecimals, '0'), CultureInfo.InvariantCulture);

        var wholeMinor = long.Parse(whole, CultureInfo.InvariantCulture);

        if (currency.Exponent == 0)
        {
            // A zero-exponent currency still accepts "500.00" as 500, since only a nonzero
            // fraction is refused.
            amountMinor = fractionMinor == 0 ? wholeMinor : 0;

            return fractionMinor == 0;
        }

        amountMinor = (wholeMinor * MinorPerMajor) + fractionMinor;

        return true;
    }
}
