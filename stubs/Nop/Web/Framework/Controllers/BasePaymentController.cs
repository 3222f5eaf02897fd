// Stand-in of nopCommerce's Nop.Web.Framework.Controllers payment controller base, written from the plugin's calls.
using Microsoft.AspNetCore.Mvc;

namespace Nop.Web.Framework.Controllers;

/// <summary>
/// Base controller of payment plugins
/// </summary>
public abstract class BasePaymentController : Controller
{
}
