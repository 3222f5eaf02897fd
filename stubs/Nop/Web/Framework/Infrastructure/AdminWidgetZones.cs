// Stand-in of nopCommerce's Nop.Web.Framework.Infrastructure admin widget zones, written from the plugin's calls.
namespace Nop.Web.Framework.Infrastructure;

public static class AdminWidgetZones
{
    /// <summary>
    /// Zone in the admin order details page (additional data: the OrderModel)
    /// </summary>
    public const string OrderDetailsBlock = "admin_order_details_block";
}
