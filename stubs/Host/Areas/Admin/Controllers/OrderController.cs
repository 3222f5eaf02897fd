// The host example standing in for nopCommerce: the admin order pages (list, edit with the order details widget
// zone, capture / void / refund / partial refund through the order processing service).
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Cms;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Infrastructure;

namespace Host.Areas.Admin.Controllers;

/// <summary>
/// Unlike nopCommerce's admin order controller, no action in this stub checks the permission to
/// manage orders or limits a vendor to its own orders.
/// </summary>
public class OrderController : BaseAdminController
{
    private readonly IOrderService _orderService;
    private readonly IOrderProcessingService _orderProcessingService;
    private readonly INotificationService _notificationService;

    public OrderController(IOrderService orderService, IOrderProcessingService orderProcessingService, INotificationService notificationService)
    {
        _orderService = orderService;
        _orderProcessingService = orderProcessingService;
        _notificationService = notificationService;
    }

    public async Task<IActionResult> List()
    {
        return View(await HttpContext.RequestServices.GetRequiredService<IRepository<Order>>().GetAllAsync(q => q.OrderByDescending(o => o.Id)));
    }

    public async Task<IActionResult> Edit(int id)
    {
        var order = await _orderService.GetOrderByIdAsync(id);
        if (order == null)
            return RedirectToAction(nameof(List));

        ViewBag.Notes = await _orderService.GetOrderNotesByOrderIdAsync(order.Id);
        ViewBag.Widgets = await HttpContext.RequestServices.GetRequiredService<IWidgetPluginManager>()
            .LoadActivePluginsAsync(widgetZone: AdminWidgetZones.OrderDetailsBlock);
        ViewBag.CanCapture = await _orderProcessingService.CanCaptureAsync(order);
        ViewBag.CanVoid = await _orderProcessingService.CanVoidAsync(order);
        ViewBag.CanRefund = await _orderProcessingService.CanRefundAsync(order);
        ViewBag.CanPartiallyRefund = await _orderProcessingService.CanPartiallyRefundAsync(order, 0.01M);
        return View(order);
    }

    /// <summary>
    /// Runs one payment action on the order and shows its errors
    /// </summary>
    private async Task<IActionResult> ProcessAsync(int id, Func<Order, Task<IList<string>>> action)
    {
        var order = await _orderService.GetOrderByIdAsync(id);
        if (order == null)
            return RedirectToAction(nameof(List));

        try
        {
            foreach (var error in await action(order))
                _notificationService.ErrorNotification(error);
        }
        catch (Exception exception)
        {
            _notificationService.ErrorNotification(exception.Message);
        }

        return RedirectToAction(nameof(Edit), new { id });
    }

    [HttpPost]
    public Task<IActionResult> Capture(int id) => ProcessAsync(id, _orderProcessingService.CaptureAsync);

    [HttpPost]
    public Task<IActionResult> Void(int id) => ProcessAsync(id, _orderProcessingService.VoidAsync);

    [HttpPost]
    public Task<IActionResult> Refund(int id) => ProcessAsync(id, _orderProcessingService.RefundAsync);

    [HttpPost]
    public Task<IActionResult> PartiallyRefund(int id, decimal amountToRefund) =>
        ProcessAsync(id, order => _orderProcessingService.PartiallyRefundAsync(order, amountToRefund));
}
