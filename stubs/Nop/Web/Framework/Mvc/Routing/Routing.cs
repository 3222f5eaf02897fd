// Stand-in of nopCommerce's Nop.Web.Framework.Mvc.Routing (route providers, URL helper), written from the plugin's calls.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Nop.Web.Framework.Mvc.Routing;

/// <summary>
/// Registers routes; the host calls every route provider (see Nop.Web.Infrastructure.RoutePublisher)
/// </summary>
public interface IRouteProvider
{
    void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);

    /// <summary>
    /// Providers with a higher priority register their routes first
    /// </summary>
    int Priority { get; }
}

public abstract class BaseRouteProvider
{
    /// <summary>
    /// Gets the language part of route patterns: the host has no SEO friendly language URLs, so it is empty
    /// </summary>
    protected string GetLanguageRoutePattern()
    {
        return "";
    }
}

public interface INopUrlHelper
{
    /// <summary>
    /// Generates a URL of a named route; absolute when a protocol is given
    /// </summary>
    string RouteUrl(string routeName, object values = null, string protocol = null);
}

public class NopUrlHelper : INopUrlHelper
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly LinkGenerator _linkGenerator;

    public NopUrlHelper(IHttpContextAccessor httpContextAccessor, LinkGenerator linkGenerator)
    {
        _httpContextAccessor = httpContextAccessor;
        _linkGenerator = linkGenerator;
    }

    public string RouteUrl(string routeName, object values = null, string protocol = null)
    {
        var httpContext = _httpContextAccessor.HttpContext;
        if (httpContext == null)
            return _linkGenerator.GetPathByRouteValues(routeName, values);

        return string.IsNullOrEmpty(protocol)
            ? _linkGenerator.GetPathByRouteValues(httpContext, routeName, values)
            : _linkGenerator.GetUriByRouteValues(httpContext, routeName, values, protocol);
    }
}
