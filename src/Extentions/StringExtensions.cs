using Microsoft.AspNetCore.Html;

namespace MelveVo.Plugin.Payments.OpayoPayment.Extentions;

/// <summary>
/// Extension methods for string text
/// </summary>
public static class StringExtensions
{
    /// <summary>
    /// Converts text to HTML content, replacing line breaks with br tags
    /// </summary>
    public static IHtmlContent ConvertToHtmlString(this string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return HtmlString.Empty;
        }
        else
        {
            text = text.Replace("\r\n", "<br />");
            return new HtmlString(text);
        }
    }

    /// <summary>
    /// Replace js illegal characters
    /// </summary>
    public static string FixIllegalJavaScriptChars(this string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return text;

        text = text.Replace("/", "");

        return text;
    }
}
