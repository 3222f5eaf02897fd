// Stand-in of nopCommerce's Nop.Web.Framework.Components view component base, written from the plugin's calls.
using Microsoft.AspNetCore.Mvc;

namespace Nop.Web.Framework.Components;

/// <summary>
/// Base of the plugin's view components
/// </summary>
public abstract class NopViewComponent : ViewComponent
{
}
