using MelveVo.Plugin.Payments.OpayoPayment.Services;
using Nop.Core.Domain.Orders;
using Nop.Services.Events;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Payments.OpayoPayment.Infrastructure;

/// <summary>
/// Links the Opayo payment to the placed order once the order exists
/// </summary>
public class OrderPlacedEventConsumer : IConsumer<OrderPlacedEvent>
{
    private readonly IOpayoPaymentManager _opayoPaymentManager;
    private readonly ILogger _logger;

    /// <summary>
    /// Ctor
    /// </summary>
    public OrderPlacedEventConsumer(IOpayoPaymentManager opayoPaymentManager, ILogger logger)
    {
        _opayoPaymentManager = opayoPaymentManager;
        _logger = logger;
    }

    /// <summary>
    /// Handles the event
    /// </summary>
    /// <param name="eventMessage">Event</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public async Task HandleEventAsync(OrderPlacedEvent eventMessage)
    {
        var order = eventMessage?.Order;

        if (order is null || !string.Equals(order.PaymentMethodSystemName, PluginLog.SystemName, StringComparison.OrdinalIgnoreCase))
            return;

        try
        {
            await _opayoPaymentManager.LinkOrderAsync(order);
        }
        catch (Exception ex)
        {
            //never break the checkout over the link, leave a record for the merchant instead
            try
            {
                await _logger.ErrorAsync($"Opayo: linking order {order.Id} failed: {ex.Message}", ex);
            }
            catch
            {
                //nothing left to report to
            }
        }
    }
}
