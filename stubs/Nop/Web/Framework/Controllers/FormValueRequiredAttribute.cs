// Stand-in of nopCommerce's Nop.Web.Framework.Controllers form value selector, written from the plugin's calls.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Routing;

namespace Nop.Web.Framework.Controllers;

/// <summary>
/// Chooses the action only when the posted form has a key equal to one of the given names (the pressed submit button)
/// </summary>
public class FormValueRequiredAttribute : ActionMethodSelectorAttribute
{
    private readonly string[] _submitButtonNames;

    public FormValueRequiredAttribute(params string[] submitButtonNames)
    {
        _submitButtonNames = submitButtonNames;
    }

    public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
    {
        var request = routeContext.HttpContext.Request;
        if (!HttpMethods.IsPost(request.Method) || !request.HasFormContentType)
            return false;

        return _submitButtonNames.Any(name => request.Form.Keys.Any(key => key.Equals(name, StringComparison.InvariantCultureIgnoreCase)));
    }
}
