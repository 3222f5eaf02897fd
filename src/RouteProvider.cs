/*
 * Registers the plugin's five controller routes, all on the OpayoPayment controller.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;
using Nop.Web.Infrastructure;

namespace MelveVo.Plugin.Payments.OpayoPayment;

public class RouteProvider : BaseRouteProvider, IRouteProvider
{
    public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
    {
        // The base class supplies the language segment, and the slash joins it to each URL that is
        // given the prefix.
        var lang = GetLanguageRoutePattern();
        lang += "/";

        // The session key and 3-D Secure notify routes get no language prefix, so they match only
        // their plain URL, while Pay, Challenge and Result match with the prefix.
        endpointRouteBuilder.MapControllerRoute(OpayoDefaults.SessionKeyRoute, OpayoDefaults.SessionKeyUrl, new { controller = "OpayoPayment", action = "SessionKey" });
        endpointRouteBuilder.MapControllerRoute(OpayoDefaults.PayRoute, lang + OpayoDefaults.PayUrl, new { controller = "OpayoPayment", action = "Pay" });
        endpointRouteBuilder.MapControllerRoute(OpayoDefaults.ChallengeRoute, lang + OpayoDefaults.ChallengeUrl, new { controller = "OpayoPayment", action = "Challenge" });
        endpointRouteBuilder.MapControllerRoute(OpayoDefaults.ThreeDSNotifyRoute, OpayoDefaults.ThreeDSNotifyUrl, new { controller = "OpayoPayment", action = "ThreeDSNotify" });
        endpointRouteBuilder.MapControllerRoute(OpayoDefaults.ResultRoute, lang + OpayoDefaults.ResultUrl, new { controller = "OpayoPayment", action = "Result" });        
    }
    /// <summary>
    /// Route providers are ordered by this value, so -100 places this one after providers with
    /// higher values.
    /// </summary>
    public int Priority => -100;
}
