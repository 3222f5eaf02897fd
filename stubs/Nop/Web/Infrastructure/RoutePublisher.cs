// Stand-in of nopCommerce's route publishing, written for the host from the plugin's route provider.
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.Web.Infrastructure;

public static class RoutePublisher
{
    /// <summary>
    /// Calls RegisterRoutes of every route provider in the loaded assemblies, highest priority first
    /// </summary>
    public static IEndpointRouteBuilder MapNopRoutes(this IEndpointRouteBuilder endpointRouteBuilder)
    {
        var providers = AppDomain.CurrentDomain.GetAssemblies()
            .Where(assembly => !assembly.IsDynamic)
            .SelectMany(assembly => assembly.GetExportedTypes())
            .Where(type => typeof(IRouteProvider).IsAssignableFrom(type) && type.IsClass && !type.IsAbstract)
            .Select(type => (IRouteProvider)Activator.CreateInstance(type))
            .OrderByDescending(provider => provider.Priority);

        foreach (var provider in providers)
            provider.RegisterRoutes(endpointRouteBuilder);

        return endpointRouteBuilder;
    }
}
