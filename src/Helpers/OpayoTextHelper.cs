using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Payments.OpayoPayment.Domain;

namespace MelveVo.Plugin.Payments.OpayoPayment.Helpers;

/// <summary>
/// Limit cutting, input sanitising and masking helpers for the Opayo provider.
/// </summary>
public static class OpayoTextHelper
{
    public const string ErrorPrefix = "MelveVo.Plugin.Payments.OpayoPayment.Error.";

    public const string ErrorGeneral = ErrorPrefix + "General";
    public const string ErrorDeclined = ErrorPrefix + "Declined";
    public const string ErrorRejected = ErrorPrefix + "Rejected";
    public const string ErrorThreeDSFailed = ErrorPrefix + "ThreeDSFailed";
    public const string ErrorDuplicate = ErrorPrefix + "Duplicate";
    public const string ErrorCardExpired = ErrorPrefix + "CardExpired";
    public const string ErrorNoAnswer = ErrorPrefix + "NoAnswer";
    public const string ErrorBillingAddress = ErrorPrefix + "BillingAddress";

    public const string FieldMissing = ErrorBillingAddress + ".Missing";
    public const string FieldAddress1 = ErrorBillingAddress + ".Address1";
    public const string FieldCity = ErrorBillingAddress + ".City";
    public const string FieldPostalCode = ErrorBillingAddress + ".PostalCode";
    public const string FieldCountry = ErrorBillingAddress + ".Country";
    public const string FieldState = ErrorBillingAddress + ".State";

    private static readonly Regex Whitespace = new(@"\s+", RegexOptions.Compiled);

    /// <summary>
    /// Cuts a string to the maximum length.
    /// </summary>
    public static string Cut(string value, int maxLength)
    {
        if (value is null || value.Length <= maxLength)
            return value;

        return value[..maxLength];
    }

    /// <summary>
    /// Removes control characters and extra spaces and cuts to the maximum length.
    /// </summary>
    public static string Clean(string value, int maxLength)
    {
        if (string.IsNullOrEmpty(value))
            return null;

        var cleaned = new string(value.Select(c => char.IsControl(c) ? ' ' : c).ToArray());
        cleaned = Whitespace.Replace(cleaned, " ").Trim();

        cleaned = Cut(cleaned, maxLength)?.Trim();

        return string.IsNullOrEmpty(cleaned) ? null : cleaned;
    }

    /// <summary>
    /// Normalises a phone number to an optional leading `+` followed by digits only
    /// (a leading `00` becomes `+`) and cuts it to the maximum phone length.
    /// </summary>
    public static string Phone(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var trimmed = value.Trim();
        var hasPlus = trimmed.StartsWith('+');
        var digits = new string(trimmed.Where(char.IsAsciiDigit).ToArray());

        if (!hasPlus && digits.StartsWith("00"))
        {
            hasPlus = true;
            digits = digits[2..];
        }

        if (digits.Length == 0)
            return null;

        return Cut((hasPlus ? "+" : "") + digits, OpayoDefaults.PhoneMaxLength);
    }

    /// <summary>
    /// Normalises a postal code and cuts it to the maximum postal code length.
    /// </summary>
    public static string PostalCode(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var cleaned = new string(value.Where(c => char.IsLetterOrDigit(c) || c == ' ' || c == '-').ToArray());
        cleaned = Whitespace.Replace(cleaned, " ").Trim();

        cleaned = Cut(cleaned, OpayoDefaults.PostalCodeMaxLength)?.Trim();

        return string.IsNullOrEmpty(cleaned) ? null : cleaned;
    }

    /// <summary>
    /// Shows the first few characters of a card number (for a stored identifier only).
    /// </summary>
    public static string Mask(string value)
    {
        if (string.IsNullOrEmpty(value))
            return "";

        return (value.Length <= 3 ? value : value[..3]) + "...";
    }

    private static readonly Regex CardNumber = new(@"(""cardNumber""\s*:\s*"")([^""]*)(""?)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex ValueField = new(@"(""(?:cardholderName|cardIdentifier)""\s*:\s*"")([^""]*)(""?)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Masks the card number and the tokens in a message body before it is logged.
    /// </summary>
    public static string MaskForLog(string body)
    {
        if (string.IsNullOrEmpty(body))
            return body;

        var masked = CardNumber.Replace(body, m =>
            m.Groups[1].Value + MaskValue(m.Groups[2].Value, 8) + m.Groups[3].Value);

        masked = ValueField.Replace(masked, m =>
            m.Groups[1].Value + MaskValue(m.Groups[2].Value, 4) + m.Groups[3].Value);

        return masked;
    }

    private static string MaskValue(string value, int reveal)
    {
        return value.Length <= reveal ? value : value[..reveal] + "...";
    }

    /// <summary>
    /// Shortens a stored body to the log body length so it does not get too big in the table.
    /// </summary>
    public static string ShortenBody(string body)
    {
        if (string.IsNullOrEmpty(body))
            return body;

        return body.Length <= OpayoDefaults.LogBodyMaxLength ? body : body[..OpayoDefaults.LogBodyMaxLength] + "...";
    }

    private static string FieldKey(string property)
    {
        var key = (property ?? "").Trim();

        var dotIndex = key.IndexOf('.');
        if (dotIndex >= 0)
            key = key[(dotIndex + 1)..];

        return key.ToLowerInvariant() switch
        {
            "address1" => FieldAddress1,
            "city" => FieldCity,
            "postalcode" => FieldPostalCode,
            "country" => FieldCountry,
            "state" => FieldState,
            _ => FieldMissing
        };
    }

    /// <summary>
    /// Maps a gateway error response onto a failure message.
    /// </summary>
    public static ErrorText MapError(int httpStatus, string code, string property, string statusCode, string statusDetail)
    {
        code = (code ?? "").Trim();
        statusCode = (statusCode ?? "").Trim();
        property = (property ?? "").Trim();

        if ((code == "2001" || code == "2003" || code == "3009" || code == "4012") &&
            property.StartsWith("billingAddress", StringComparison.OrdinalIgnoreCase))
        {
            return new ErrorText { ResourceKey = ErrorBillingAddress, FieldResourceKey = FieldKey(property) };
        }

        if (statusCode == "3083" || statusCode == "3118" ||
            (statusDetail ?? "").Contains("postcode", StringComparison.OrdinalIgnoreCase))
        {
            return new ErrorText { ResourceKey = ErrorBillingAddress, FieldResourceKey = FieldPostalCode };
        }

        if (code == "2007" || code == "4024" || code == "2010" || statusCode == "2007")
            return new ErrorText { ResourceKey = ErrorThreeDSFailed };

        if (statusCode == "2002" || statusCode == "2015")
            return new ErrorText { ResourceKey = ErrorDeclined };

        if (httpStatus == 401 || code == "1000" || code == "4001")
            return new ErrorText { ResourceKey = ErrorGeneral, CredentialsRejected = true };

        return new ErrorText { ResourceKey = ErrorGeneral };
    }

    /// <summary>
    /// A minor-unit amount with the currency code, e.g. "12.99 GBP".
    /// </summary>
    public static string Amount(long amountMinor, int exponent, string currencyCode)
    {
        return OpayoCurrencyHelper.FormatMinor(amountMinor, exponent) + " " + currencyCode;
    }

    /// <summary>
    /// The card type and last four digits, e.g. "Visa 4929".
    /// </summary>
    public static string Card(OpayoTransaction row)
    {
        if (row is null || string.IsNullOrEmpty(row.LastFourDigits))
            return row?.CardType ?? "";

        return (string.IsNullOrEmpty(row.CardType) ? "card" : row.CardType) + " " + row.LastFourDigits;
    }

    /// <summary>
    /// The status then the detail, for the note under a transaction.
    /// </summary>
    public static string StatusText(OpayoTransaction row)
    {
        return string.Join(" - ", new[] { row?.OpayoStatus, row?.StatusCode, row?.StatusDetail }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
    }

    /// <summary>
    /// The note added to the nopCommerce order when a transaction is approved.
    /// </summary>
    public static string TransactionNote(string title, OpayoTransaction row)
    {
        var parts = new List<string> { "VendorTxCode " + row.VendorTxCode };

        if (!string.IsNullOrEmpty(row.TransactionId))
            parts.Add("transactionId " + row.TransactionId);

        parts.Add("type " + row.TransactionType);
        parts.Add("amount " + Amount(row.AmountMinor, row.Exponent, row.CurrencyCode));

        var card = Card(row);
        if (!string.IsNullOrEmpty(card))
            parts.Add("card " + card);

        if (!string.IsNullOrEmpty(row.BankAuthorisationCode))
            parts.Add("auth code " + row.BankAuthorisationCode);

        if (!string.IsNullOrEmpty(row.ThreeDSecureStatus))
            parts.Add("3DS " + row.ThreeDSecureStatus);

        if (!string.IsNullOrEmpty(row.AvsCvcStatus))
            parts.Add("AVS/CVC " + row.AvsCvcStatus);

        var status = StatusText(row);
        if (!string.IsNullOrEmpty(status))
            parts.Add("status " + status);

        parts.Add(row.IsTest ? "TEST TRANSACTION" : "LIVE transaction");

        return title + ": " + string.Join(", ", parts) + ".";
    }

    /// <summary>
    /// The note added to the nopCommerce order when a payment does not complete.
    /// </summary>
    public static string FailedNote(OpayoTransaction row)
    {
        return $"Payment was not completed: {StatusText(row)}. VendorTxCode {row.VendorTxCode}" +
               $" ({(row.IsTest ? "TEST" : "LIVE")}).";
    }

    /// <summary>
    /// A failure message resource key with an optional billing address field key.
    /// </summary>
    public sealed class ErrorText
    {
        public string ResourceKey { get; set; }

        public string FieldResourceKey { get; set; }

        public bool CredentialsRejected { get; set; }
    }
}
