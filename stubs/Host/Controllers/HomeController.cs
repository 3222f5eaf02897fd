// The host example standing in for nopCommerce: its public pages (home, checkout, order details) and the few
// admin tools that call the plugin (install / uninstall, system warnings, scheduled tasks, log).
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Services.Events;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Areas.Admin.Models.Common;

namespace Host.Controllers;

public class CheckoutMethod
{
    public IPaymentMethod Method { get; set; }
    public decimal Fee { get; set; }
    public string Description { get; set; }
}

[AutoValidateAntiforgeryToken]
public class HomeController : Controller
{
    private readonly IWorkContext _workContext;
    private readonly IStoreContext _storeContext;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly IOrderTotalCalculationService _orderTotalCalculationService;
    private readonly IPaymentPluginManager _paymentPluginManager;
    private readonly IOrderService _orderService;
    private readonly IEventPublisher _eventPublisher;
    private readonly IPluginService _pluginService;

    public HomeController(IWorkContext workContext, IStoreContext storeContext, IShoppingCartService shoppingCartService,
        IOrderTotalCalculationService orderTotalCalculationService, IPaymentPluginManager paymentPluginManager,
        IOrderService orderService, IEventPublisher eventPublisher, IPluginService pluginService)
    {
        _workContext = workContext;
        _storeContext = storeContext;
        _shoppingCartService = shoppingCartService;
        _orderTotalCalculationService = orderTotalCalculationService;
        _paymentPluginManager = paymentPluginManager;
        _orderService = orderService;
        _eventPublisher = eventPublisher;
        _pluginService = pluginService;
    }

    private async Task<IList<ShoppingCartItem>> GetCartAsync()
    {
        return await _shoppingCartService.GetShoppingCartAsync(await _workContext.GetCurrentCustomerAsync(),
            ShoppingCartType.ShoppingCart, (await _storeContext.GetCurrentStoreAsync()).Id);
    }

    public async Task<IActionResult> Index()
    {
        var plugins = await _pluginService.GetPluginDescriptorsAsync<IPlugin>(LoadPluginsMode.All);
        ViewBag.ConfigurationUrls = plugins.Where(p => p.Installed).ToDictionary(p => p.FriendlyName, p => p.Instance<IPlugin>(HttpContext.RequestServices).GetConfigurationPageUrl());
        ViewBag.Orders = await HttpContext.RequestServices.GetRequiredService<IRepository<Order>>().GetAllAsync(q => q.OrderByDescending(o => o.Id));
        return View(plugins);
    }

    public async Task<IActionResult> Checkout()
    {
        var cart = await GetCartAsync();
        var methods = new List<CheckoutMethod>();
        foreach (var method in await _paymentPluginManager.LoadActivePluginsAsync())
            if (!await method.HidePaymentMethodAsync(cart))
                methods.Add(new CheckoutMethod { Method = method, Fee = await method.GetAdditionalHandlingFeeAsync(cart), Description = await method.GetPaymentMethodDescriptionAsync() });

        ViewBag.SubTotal = await _orderTotalCalculationService.GetShoppingCartSubTotalAsync(cart);
        ViewBag.Currency = await _workContext.GetWorkingCurrencyAsync();
        ViewBag.Currencies = await HttpContext.RequestServices.GetRequiredService<Nop.Services.Directory.ICurrencyService>().GetAllCurrenciesAsync();
        return View(methods);
    }

    [HttpPost]
    public async Task<IActionResult> SetCurrency(int currencyId)
    {
        var customer = await _workContext.GetCurrentCustomerAsync();
        customer.CurrencyId = currencyId;
        await HttpContext.RequestServices.GetRequiredService<IRepository<Customer>>().UpdateAsync(customer);
        return RedirectToAction(nameof(Checkout));
    }

    /// <summary>
    /// Places the order as nopCommerce does: check and read the form, charge, save the order, publish it, post-process
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> Checkout(string paymentMethod)
    {
        var method = await _paymentPluginManager.LoadPluginBySystemNameAsync(paymentMethod);
        var errors = method == null ? new List<string> { "Choose a payment method." } : await method.ValidatePaymentFormAsync(Request.Form);
        if (!errors.Any())
        {
            var cart = await GetCartAsync();
            var customer = await _workContext.GetCurrentCustomerAsync();
            var currency = await _workContext.GetWorkingCurrencyAsync();
            var fee = await method.GetAdditionalHandlingFeeAsync(cart);
            var request = await method.GetPaymentInfoAsync(Request.Form);
            request.OrderGuid = Guid.NewGuid();
            request.StoreId = (await _storeContext.GetCurrentStoreAsync()).Id;
            request.CustomerId = customer.Id;
            request.PaymentMethodSystemName = method.PluginDescriptor.SystemName;
            // The total is only the cart subtotal plus the payment method's fee. nopCommerce's
            // order total also counts shipping, tax, discounts, gift cards and reward points.
            request.OrderTotal = await _orderTotalCalculationService.GetShoppingCartSubTotalAsync(cart) + fee;
            var order = new Order
            {
                OrderGuid = request.OrderGuid, StoreId = request.StoreId, CustomerId = customer.Id, BillingAddressId = customer.BillingAddressId ?? 0,
                OrderStatus = OrderStatus.Pending, PaymentStatus = PaymentStatus.Pending, PaymentMethodSystemName = request.PaymentMethodSystemName,
                CustomerCurrencyCode = currency.CurrencyCode, CurrencyRate = currency.Rate, OrderTotal = request.OrderTotal,
                PaymentMethodAdditionalFeeInclTax = fee, CreatedOnUtc = DateTime.UtcNow
            };

            // The payment method is called even when the total is zero. For a zero total,
            // nopCommerce's payment service marks the payment paid without calling the method.
            var result = await method.ProcessPaymentAsync(request);
            errors = result.Errors;
            if (result.Success)
            {
                order.PaymentStatus = result.NewPaymentStatus;
                if (result.NewPaymentStatus is PaymentStatus.Authorized or PaymentStatus.Paid)
                    order.OrderStatus = OrderStatus.Processing;
                if (result.NewPaymentStatus == PaymentStatus.Paid)
                    order.PaidDateUtc = DateTime.UtcNow;
                order.AuthorizationTransactionId = result.AuthorizationTransactionId;
                order.AuthorizationTransactionCode = result.AuthorizationTransactionCode;
                order.AuthorizationTransactionResult = result.AuthorizationTransactionResult;
                order.CaptureTransactionId = result.CaptureTransactionId;
                order.CaptureTransactionResult = result.CaptureTransactionResult;
                order.CustomValuesXml = request.CustomValues.SerializeToXml();
                await _orderService.InsertOrderAsync(order);
                order.CustomOrderNumber = order.Id.ToString();
                await _orderService.UpdateOrderAsync(order);
                await _orderService.InsertOrderNoteAsync(new OrderNote { OrderId = order.Id, Note = "Order placed", CreatedOnUtc = DateTime.UtcNow });
                await _eventPublisher.PublishAsync(new OrderPlacedEvent(order));

                // Post-processing runs whatever the new payment status is, whereas nopCommerce's
                // payment service skips it for an order that is already paid.
                await method.PostProcessPaymentAsync(new PostProcessPaymentRequest { Order = order });
                var location = Response.Headers.Location.ToString();
                return string.IsNullOrEmpty(location) ? RedirectToRoute("OrderDetails", new { orderId = order.Id }) : Redirect(location);
            }
        }

        TempData["Warnings"] = string.Join("\n", errors);
        return RedirectToAction(nameof(Checkout));
    }

    public async Task<IActionResult> OrderDetails(int orderId)
    {
        // Any order is shown by its id alone, whereas nopCommerce's order details page refuses an
        // order that belongs to another customer.
        var order = await _orderService.GetOrderByIdAsync(orderId);
        if (order == null)
            return NotFound();

        var method = await _paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);
        ViewBag.CanRePost = method != null && await method.CanRePostProcessPaymentAsync(order);
        ViewBag.Notes = (await _orderService.GetOrderNotesByOrderIdAsync(order.Id)).Where(n => n.DisplayToCustomer).ToList();
        var customValues = new CustomValues();
        customValues.FillByXml(order.CustomValuesXml, displayToCustomerOnly: true);
        ViewBag.CustomValues = customValues.Values.ToList();
        return View(order);
    }

    /// <summary>
    /// The customer's "complete payment" button: the payment method's post-processing again
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> RePostPayment(int orderId)
    {
        var order = await _orderService.GetOrderByIdAsync(orderId);
        var method = order == null ? null : await _paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);
        // Here only the payment method decides. nopCommerce also refuses an order of another
        // customer and checks the store's setting that allows payments to be re-posted.
        if (method == null || !await method.CanRePostProcessPaymentAsync(order))
            return RedirectToRoute("OrderDetails", new { orderId });

        await method.PostProcessPaymentAsync(new PostProcessPaymentRequest { Order = order });
        var location = Response.Headers.Location.ToString();
        return string.IsNullOrEmpty(location) ? RedirectToRoute("OrderDetails", new { orderId }) : Redirect(location);
    }

    public async Task<IActionResult> SystemWarnings()
    {
        var warnings = new List<SystemWarningModel>();
        // Only the warnings that event handlers add are shown, whereas nopCommerce's system
        // warnings page adds its own checks before publishing this event.
        await _eventPublisher.PublishAsync(new SystemWarningCreatedEvent(warnings));
        return View(warnings);
    }

    public async Task<IActionResult> Tasks()
    {
        return View(await HttpContext.RequestServices.GetRequiredService<IScheduleTaskService>().GetAllTasksAsync(true));
    }

    [HttpPost]
    public async Task<IActionResult> RunTask(int id)
    {
        var task = (await HttpContext.RequestServices.GetRequiredService<IScheduleTaskService>().GetAllTasksAsync(true)).FirstOrDefault(t => t.Id == id);
        if (task != null)
            await HttpContext.RequestServices.GetRequiredService<IScheduleTaskRunner>().ExecuteAsync(task);
        return RedirectToAction(nameof(Tasks));
    }

    public async Task<IActionResult> Log()
    {
        return View(await HttpContext.RequestServices.GetRequiredService<Nop.Services.Logging.ILogger>().GetAllLogsAsync());
    }

    [HttpPost]
    public async Task<IActionResult> Install(string systemName)
    {
        var descriptor = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(systemName, LoadPluginsMode.NotInstalledOnly);
        if (descriptor != null)
            await HostData.InstallAsync(HttpContext.RequestServices, descriptor);
        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    public async Task<IActionResult> Uninstall(string systemName)
    {
        var descriptor = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(systemName);
        if (descriptor != null)
            await _pluginService.UninstallPluginAsync(descriptor);
        return RedirectToAction(nameof(Index));
    }
}
