using System.Globalization;

namespace MelveVo.Plugin.Payments.OpayoPayment.Helpers;

/// <summary>
/// Translates between nopCommerce money (decimal on a currency's own divisibility) and
/// Opayo money (integer minor units), in one place for both directions.
/// </summary>
public static class OpayoCurrencyHelper
{
    /// <summary>
    /// Currencies with no minor units
    /// </summary>
    private static readonly HashSet<string> ZeroDecimal = new(StringComparer.OrdinalIgnoreCase)
    {
        "BIF", "CLP", "DJF", "GNF", "JPY", "KMF", "KRW", "MGA", "PYG", "RWF", "UGX", "VND", "VUV", "XAF", "XOF", "XPF"
    };

    /// <summary>
    /// Currencies with three decimal places
    /// </summary>
    private static readonly HashSet<string> ThreeDecimal = new(StringComparer.OrdinalIgnoreCase)
    {
        "BHD", "IQD", "JOD", "KWD", "LYD", "OMR", "TND"
    };

    /// <summary>
    /// Normalises a currency code for comparison
    /// </summary>
    /// <param name="currencyCode">The code</param>
    /// <returns>The trimmed, uppercased code</returns>
    public static string Normalize(string currencyCode)
    {
        return (currencyCode ?? "").Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Gets the number of decimal places a currency uses
    /// </summary>
    /// <param name="currencyCode">The ISO 4217 code</param>
    /// <returns>0, 2 or 3</returns>
    public static int GetExponent(string currencyCode)
    {
        var code = Normalize(currencyCode);
        if (ZeroDecimal.Contains(code))
            return 0;

        return ThreeDecimal.Contains(code) ? 3 : 2;
    }

    private static decimal Scale(int exponent)
    {
        return exponent switch
        {
            0 => 1m,
            1 => 10m,
            3 => 1000m,
            _ => 100m
        };
    }

    /// <summary>
    /// Converts an amount to minor units, rounding half away from zero
    /// </summary>
    /// <param name="amount">The amount</param>
    /// <param name="exponent">The minor unit exponent</param>
    /// <returns>The amount in minor units</returns>
    public static long ToMinor(decimal amount, int exponent)
    {
        return (long)Math.Round(amount * Scale(exponent), 0, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Converts an amount in minor units back to major units
    /// </summary>
    /// <param name="amountMinor">The amount in minor units</param>
    /// <param name="exponent">The minor unit exponent</param>
    /// <returns>The amount in major units</returns>
    public static decimal FromMinor(long amountMinor, int exponent)
    {
        return amountMinor / Scale(exponent);
    }

    /// <summary>
    /// Formats an amount in minor units to a currency's full decimal places, for display
    /// </summary>
    /// <param name="amountMinor">The amount in minor units</param>
    /// <param name="exponent">The minor unit exponent</param>
    /// <returns>The formatted amount</returns>
    public static string FormatMinor(long amountMinor, int exponent)
    {
        var format = exponent <= 0 ? "0" : "0." + new string('0', exponent);
        return FromMinor(amountMinor, exponent).ToString(format, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Parses a comma separated list of currency codes
    /// </summary>
    /// <param name="value">The raw list</param>
    /// <returns>The distinct, valid, normalised codes</returns>
    public static IList<string> ParseCodes(string value)
    {
        return (value ?? "").Split([',', ';', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(Normalize)
            .Where(c => c.Length == 3 && c.All(ch => ch is >= 'A' and <= 'Z'))
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Normalises a comma separated list of currency codes
    /// </summary>
    /// <param name="value">The raw list</param>
    /// <returns>The normalised list</returns>
    public static string NormalizeCodes(string value)
    {
        return string.Join(",", ParseCodes(value));
    }

    /// <summary>
    /// Checks whether a currency is in the configured accepted list
    /// </summary>
    /// <param name="currencyCode">The order currency</param>
    /// <param name="acceptedCurrencies">The configured accepted list</param>
    /// <returns>True if accepted</returns>
    public static bool IsAccepted(string currencyCode, string acceptedCurrencies)
    {
        var code = Normalize(currencyCode);
        if (code.Length != 3)
            return false;

        var accepted = ParseCodes(acceptedCurrencies);
        return accepted.Contains(code);
    }
}
