// Stand-in of nopCommerce's Nop.Web.Areas.Admin.Models.Orders order model, written from the plugin's calls.
using Nop.Web.Framework.Models;

namespace Nop.Web.Areas.Admin.Models.Orders;

/// <summary>
/// The admin order page model (the additional data of its widget zones)
/// </summary>
public record OrderModel : BaseNopModel
{
    public int Id { get; set; }
}
