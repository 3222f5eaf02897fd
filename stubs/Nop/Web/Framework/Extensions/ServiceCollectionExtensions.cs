// Stand-in of nopCommerce's Nop.Web.Framework start-up registrations (the web part), written for the host from the plugin's calls.
using Microsoft.Extensions.DependencyInjection;
using Nop.Web.Framework.Mvc.Routing;
using Nop.Web.Framework.Themes;

namespace Nop.Web.Framework.Extensions;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the web services that the plugin asks for: INopUrlHelper, IThemeContext
    /// </summary>
    public static IServiceCollection AddNopWebStandIn(this IServiceCollection services)
    {
        services.AddHttpContextAccessor();
        services.AddScoped<INopUrlHelper, NopUrlHelper>();
        services.AddScoped<IThemeContext, ThemeContext>();
        return services;
    }
}
