// Stand-in of nopCommerce's Nop.Web.Areas.Admin.Controllers admin controller base, written from the plugin's calls.
using Microsoft.AspNetCore.Mvc;
using Nop.Web.Framework;

namespace Nop.Web.Areas.Admin.Controllers;

/// <summary>
/// Base of admin area controllers
/// </summary>
[Area(AreaNames.ADMIN)]
[AutoValidateAntiforgeryToken]
public abstract class BaseAdminController : Controller
{
}
