using System.Security.Cryptography;
using System.Text;

namespace MelveVo.Plugin.Payments.OpayoPayment.Helpers;

/// <summary>
/// Builds Opayo VendorTxCode values and sanitises the identifiers this plugin supplies to the
/// documented character set.
/// </summary>
public static class OpayoReference
{
    /// <summary>
    /// Builds a random 32-character lowercase hex token
    /// </summary>
    public static string BuildToken()
    {
        return Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    }

    /// <summary>
    /// Generates random characters from the safe alphabet
    /// </summary>
    public static string Random(int length)
    {
        var alphabet = OpayoDefaults.ReferenceAlphabet;
        var result = new char[Math.Max(0, length)];

        for (var i = 0; i < result.Length; i++)
            result[i] = alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)];

        return new string(result);
    }

    private static bool IsSafe(char c)
    {
        return c is >= 'A' and <= 'Z'
            or >= 'a' and <= 'z'
            or >= '0' and <= '9'
            or '-' or '_' or '.';
    }

    /// <summary>
    /// Reduces a value to the documented character set. Unsafe characters are replaced rather
    /// than dropped so two values that differed in a still-distinguishing way stay distinct.
    /// </summary>
    public static string Sanitize(string value, int maxLength)
    {
        if (string.IsNullOrEmpty(value))
            return "";

        var chars = value.Trim().Select(c => IsSafe(c) ? c : '-').ToArray();
        var sanitised = new string(chars);

        return sanitised.Length <= maxLength ? sanitised : sanitised[..maxLength];
    }

    /// <summary>
    /// Validates a configured prefix
    /// </summary>
    public static bool IsValidPrefix(string prefix)
    {
        return string.IsNullOrEmpty(prefix) || (prefix.Length <= OpayoDefaults.PrefixMaxLength && prefix.All(IsSafe));
    }

    private static string SanitisePrefix(string prefix)
    {
        return Sanitize(prefix, OpayoDefaults.PrefixMaxLength);
    }

    private static string Clamp(string reference)
    {
        if (reference.Length <= OpayoDefaults.VendorTxCodeMaxLength)
            return reference;

        //keep the tail: the random suffix carries the reference's uniqueness
        return reference[^OpayoDefaults.VendorTxCodeMaxLength..];
    }

    /// <summary>
    /// Builds the reference for a very first attempt, before any order number exists
    /// </summary>
    public static string ForCheckout(string prefix)
    {
        return Clamp(SanitisePrefix(prefix) + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Random(6));
    }

    /// <summary>
    /// Builds the reference for an order's paying attempt
    /// </summary>
    public static string ForOrder(string prefix, string orderNumber)
    {
        return Clamp(SanitisePrefix(prefix) + Sanitize(orderNumber, OpayoDefaults.OrderNumberMaxLength) + "-" + Random(4));
    }

    /// <summary>
    /// Builds the reference for a refund; always distinct from the transaction's own reference
    /// </summary>
    public static string ForRefund(string prefix, string orderNumber)
    {
        return Clamp(SanitisePrefix(prefix) + Sanitize(orderNumber, OpayoDefaults.OrderNumberMaxLength) + "-R" + Random(4));
    }

    /// <summary>
    /// Encodes a token as URL-safe base64 with the padding removed
    /// </summary>
    public static string SessionData(string token)
    {
        var bytes = Encoding.UTF8.GetBytes(token ?? "");
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// True if the value has the shape of a hyphenated 36-character identifier (8-4-4-4-12
    /// ASCII letters and digits)
    /// </summary>
    public static bool IsIdentifier(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        value = value.Trim();
        if (value.Length != 36)
            return false;

        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            if (i is 8 or 13 or 18 or 23)
            {
                if (c != '-')
                    return false;

                continue;
            }

            if (c is not ((>= '0' and <= '9') or (>= 'A' and <= 'Z') or (>= 'a' and <= 'z')))
                return false;
        }

        return true;
    }
}
