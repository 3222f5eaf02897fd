// Stand-in of nopCommerce's Nop.Web.Framework.Models base model, written from the plugin's calls.
namespace Nop.Web.Framework.Models;

/// <summary>
/// Base of the plugin's view models
/// </summary>
public record BaseNopModel;
