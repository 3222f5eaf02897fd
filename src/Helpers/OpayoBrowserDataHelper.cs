using System.Globalization;
using MelveVo.Plugin.Payments.OpayoPayment.Domain;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Payments.OpayoPayment.Helpers;

/// <summary>
/// Turns the browser's own report into the Opayo 3-D Secure 2 browser field set. Every value is
/// forwarded as the shopper's device reported it, normalised and validated.
/// </summary>
public static class OpayoBrowserDataHelper
{
    /// <summary>
    /// The standard colour depths (bits per pixel); the shopper's depth is rounded down to the
    /// nearest of these
    /// </summary>
    private static readonly int[] ColourDepths = [1, 4, 8, 15, 16, 24, 32, 48];

    /// <summary>
    /// Normalises a screen colour depth. A depth between the standard ones is rounded down to
    /// the nearest of them rather than discarded.
    /// </summary>
    /// <param name="value">The reported depth</param>
    /// <returns>A supported depth, or blank when it is absent or unusable</returns>
    public static string ColorDepth(string value)
    {
        if (!int.TryParse((value ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var depth) || depth < 1)
            return "";

        return ColourDepths.Where(d => d <= depth).Max().ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Normalises a reported screen dimension; whole pixels only
    /// </summary>
    /// <param name="value">The reported dimension</param>
    /// <param name="defaultValue">The fallback for an absent or unusable value, per the field rules</param>
    /// <returns>The dimension in pixels, or the fallback</returns>
    public static string ScreenSize(string value, string defaultValue)
    {
        var text = (value ?? "").Trim();
        if (text.Length < 1 || text.Length > 6 || !text.All(char.IsAsciiDigit))
            return defaultValue;

        var size = int.Parse(text, CultureInfo.InvariantCulture);
        return size > 0 ? size.ToString(CultureInfo.InvariantCulture) : defaultValue;
    }

    /// <summary>
    /// Normalises a timezone offset. Browsers report minutes from UTC in the convention Opayo
    /// takes (UTC+1 is -60), so the value is forwarded as reported.
    /// </summary>
    /// <param name="value">The reported offset in minutes</param>
    /// <returns>The offset in minutes, or blank when unusable</returns>
    public static string TimeZone(string value)
    {
        if (!int.TryParse((value ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var minutes) ||
            minutes is < -840 or > 840)
        {
            return "";
        }

        return minutes.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Normalises an IETF language tag
    /// </summary>
    /// <param name="value">The reported tag</param>
    /// <returns>The tag, or <c>null</c> when it is absent or not a valid tag</returns>
    public static string Language(string value)
    {
        var tag = (value ?? "").Trim();
        if (tag.Length > 8)
            tag = tag[..8];

        tag = tag.TrimEnd('-');
        if (tag.Length == 0 || !tag.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'))
            return null;

        return tag;
    }

    /// <summary>
    /// Takes the first tag of an HTTP Accept-Language header
    /// </summary>
    /// <param name="header">The raw header</param>
    /// <returns>The first acceptable tag, or <c>null</c></returns>
    public static string FirstAcceptLanguage(string header)
    {
        if (string.IsNullOrWhiteSpace(header))
            return null;

        return Language(header.Split(',')[0].Split(';')[0]);
    }

    private static string Field(JObject data, string name)
    {
        var token = data?[name];
        if (token is null || token.Type == JTokenType.Null)
            return null;

        return token.Type == JTokenType.Float
            ? ((double)token).ToString("0.#", CultureInfo.InvariantCulture)
            : token.ToString();
    }

    /// <summary>
    /// Parses the browser report into the normalised, validated Opayo browser data
    /// </summary>
    /// <param name="json">The JSON the hidden field received</param>
    /// <param name="acceptLanguage">The request's Accept-Language header, the fallback language source</param>
    /// <returns>The normalised browser data</returns>
    public static OpayoBrowserData Parse(string json, string acceptLanguage)
    {
        JObject data = null;
        try
        {
            if (!string.IsNullOrWhiteSpace(json) && json.Length <= OpayoDefaults.BrowserDataMaxLength)
                data = JObject.Parse(json);
        }
        catch
        {
            data = null;
        }

        var javaEnabled = false;
        var javaToken = data?["javaEnabled"];
        if (javaToken != null && javaToken.Type == JTokenType.Boolean)
            javaEnabled = (bool)javaToken;

        return new OpayoBrowserData
        {
            JavaEnabled = javaEnabled,
            ColorDepth = ColorDepth(Field(data, "screenColorDepth")),
            ScreenHeight = ScreenSize(Field(data, "screenHeight"), OpayoDefaults.DefaultScreenHeight),
            ScreenWidth = ScreenSize(Field(data, "screenWidth"), OpayoDefaults.DefaultScreenWidth),
            TimeZone = TimeZone(Field(data, "timezoneOffset")),
            Language = Language(Field(data, "language")) ?? FirstAcceptLanguage(acceptLanguage) ?? OpayoDefaults.DefaultLanguage
        };
    }
}
