using MelveVo.Plugin.Payments.OpayoPayment.Domain;
using MelveVo.Plugin.Payments.OpayoPayment.Models;
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Localization;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.OpayoPayment.Helpers;

/// <summary>
/// Builds the configuration of the Drop-In payment form for both shopper facing modes
/// </summary>
public static class OpayoDropInHelper
{
    /// <summary>
    /// <c>checkout</c>: the shopper pays on the shop's own checkout page
    /// </summary>
    public const string ModeCheckout = "checkout";

    /// <summary>
    /// <c>paypage</c>: the shopper pays on a separate payment page
    /// </summary>
    public const string ModePayPage = "paypage";

    private const string PluginPrefix = "MelveVo.Plugin.Payments.OpayoPayment.";

    /// <summary>
    /// Derives the REST host (scheme and authority) from the configured base URL. Empty when
    /// the base URL is unusable.
    /// </summary>
    public static string GetRestHost(string baseUrl)
    {
        if (string.IsNullOrWhiteSpace(baseUrl) ||
            !Uri.TryCreate(baseUrl.Trim(), UriKind.Absolute, out var uri))
        {
            return "";
        }

        return uri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
    }

    /// <summary>
    /// Builds the model the view reads: the configuration the page script needs.
    /// </summary>
    /// <param name="localizationService">Localisation service, for the messages the page script shows</param>
    /// <param name="url">URL helper, for the plugin's own routes</param>
    /// <param name="settings">Plugin settings</param>
    /// <param name="credentials">Resolved credentials, for the REST host</param>
    /// <param name="mode">The shopper facing mode</param>
    /// <param name="checkoutController">The shop's checkout controller name, where applicable</param>
    /// <param name="orderGuid">The placed order's GUID, where applicable</param>
    public static async Task<DropInModel> BuildAsync(
        ILocalizationService localizationService,
        IUrlHelper url,
        OpayoPaymentSettings settings,
        OpayoCredentials credentials,
        string mode,
        string checkoutController,
        Guid? orderGuid)
    {
        async Task<string> Resource(string key) =>
            await localizationService.GetResourceAsync(PluginDefaults.ResourcePrefix + key);

        var scriptUrl = string.IsNullOrWhiteSpace(settings.DropInScriptUrl)
            ? OpayoDefaults.DropInScriptUrl
            : settings.DropInScriptUrl.Trim();

        //everything the page script needs, in one serialised block
        var config = new
        {
            systemName = PluginLog.SystemName,
            mode,
            checkoutController = checkoutController ?? "",
            sessionKeyUrl = url.RouteUrl(OpayoDefaults.SessionKeyRoute),
            orderGuid = orderGuid?.ToString() ?? "",
            scriptUrl,
            scriptIntegrity = (settings.DropInScriptIntegrity ?? "").Trim(),
            restBaseUrl = credentials.BaseUrl,
            restHost = GetRestHost(credentials.BaseUrl),
            watchdogMs = OpayoDefaults.TokeniseWatchdogMs,
            messages = new
            {
                loading = await Resource("Loading"),
                fallback = await Resource("Fallback"),
                reload = await Resource("Reload"),
                sessionKey = await Resource("SessionKey"),
                cardInvalid = await Resource("CardInvalid"),
                processing = await Resource("Processing"),
                terms = await Resource("Terms"),
                fillRequiredFields = await Resource("FillRequiredFields"),
                general = await Resource("General")
            }
        };

        return new DropInModel
        {
            ConfigJson = JsonConvert.SerializeObject(config, new JsonSerializerSettings
            {
                //so </script> cannot break out of the inline block
                StringEscapeHandling = StringEscapeHandling.EscapeHtml
            }),
            PluginScriptUrl = url.Content(OpayoDefaults.ScriptPath) + "?v=100"
        };
    }
}
