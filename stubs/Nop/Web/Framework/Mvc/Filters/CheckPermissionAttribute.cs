// Stand-in of nopCommerce's Nop.Web.Framework.Mvc.Filters permission filter, written from the plugin's calls.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Nop.Services.Security;

namespace Nop.Web.Framework.Mvc.Filters;

/// <summary>
/// Lets the action run only when the current customer has the permission (asks IPermissionService)
/// </summary>
public sealed class CheckPermissionAttribute : TypeFilterAttribute
{
    public CheckPermissionAttribute(string permission) : base(typeof(CheckPermissionFilter))
    {
        Arguments = new object[] { permission };
    }

    private class CheckPermissionFilter : IAsyncAuthorizationFilter
    {
        private readonly string _permission;
        private readonly IPermissionService _permissionService;

        public CheckPermissionFilter(string permission, IPermissionService permissionService)
        {
            _permission = permission;
            _permissionService = permissionService;
        }

        public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            if (!await _permissionService.AuthorizeAsync(_permission))
                context.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
        }
    }
}
