/*
 * Runs the storefront card-payment flow for orders that use this payment method. It issues
 * merchant session keys to the card form, renders and accepts the pay form, shows the 3-D Secure
 * challenge, takes the issuer's browser return and polls for the final result. The Pay, Challenge
 * and Result actions load the order by guid, send a missing or deleted order home and refuse
 * another customer's order. Gateway work is handed to the payment manager, and the order is
 * re-read after any call that may change its payment status. A submitted payment leads to order
 * details, to Result, to a challenge whose return arrives at ThreeDSNotify, or back to the pay
 * form with a message. Shared state is the per-customer session-key counter in the static cache
 * and the debug flag read at construction.
 */
#region Usings

using MelveVo.Plugin.Payments.OpayoPayment.Domain;
using MelveVo.Plugin.Payments.OpayoPayment.Helpers;
using MelveVo.Plugin.Payments.OpayoPayment.Models;
using MelveVo.Plugin.Payments.OpayoPayment.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Http;
using Nop.Services.Catalog;
using Nop.Services.Directory;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Web.Framework.Controllers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

#endregion

namespace MelveVo.Plugin.Payments.OpayoPayment.Controllers
{
    /// <summary>
    /// The payment controller
    /// </summary>
    [AutoValidateAntiforgeryToken]
    public class OpayoPaymentController : BasePaymentController
    {
        #region Constants

        /// <summary>
        /// Prefix for the localization resource keys and error-log messages used throughout the
        /// controller, e.g. the "OrderDetails" resource becomes this prefix plus "OrderDetails".
        /// </summary>
        private const string PLUGIN_PREFIX = "MelveVo.Plugin.Payments.OpayoPayment.";

        #endregion

        #region Fields

        private readonly IOpayoPaymentManager _opayoPaymentManager;
        private readonly IOpayoTransactionService _transactionService;
        private readonly IPaymentPluginManager _paymentPluginManager;
        private readonly IOrderService _orderService;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly ICurrencyService _currencyService;
        private readonly IPriceFormatter _priceFormatter;
        private readonly IStaticCacheManager _staticCacheManager;
        private readonly ILocalizationService _localizationService;
        private readonly IStoreContext _storeContext;
        private readonly IWorkContext _workContext;
        private readonly IWebHelper _webHelper;
        private readonly ILogger _logger;
        /// <summary>
        /// Asked for the licence status and the licence message before the pay form is shown or a
        /// payment is submitted.
        /// </summary>
        private readonly TestDataPlugin _testDataPlugin;
        /// <summary>
        /// Copied once from the settings passed to the constructor; every debug log call in the
        /// controller is gated on it.
        /// </summary>
        private readonly bool _showDebugInfo;
        /// <summary>
        /// May be null; LogAsync checks it before writing.
        /// </summary>
        private readonly ZENDATRALogger _zendatraLogger;

        #endregion

        #region Constructor

        public OpayoPaymentController(IOpayoPaymentManager opayoPaymentManager,
                                      IOpayoTransactionService transactionService,
                                      IPaymentPluginManager paymentPluginManager,
                                      IOrderService orderService,
                                      IShoppingCartService shoppingCartService,
                                      ICurrencyService currencyService,
                                      IPriceFormatter priceFormatter,
                                      IStaticCacheManager staticCacheManager,
                                      ILocalizationService localizationService,
                                      IStoreContext storeContext,
                                      IWorkContext workContext,
                                      IWebHelper webHelper,
                                      ILogger logger,
                                      OpayoPaymentSettings opayoPaymentSettings,
                                      TestDataPlugin vsn,
                                      ZENDATRALogger zendatraLogger)
        {
            _opayoPaymentManager = opayoPaymentManager;
            _transactionService = transactionService;
            _paymentPluginManager = paymentPluginManager;
            _orderService = orderService;
            _shoppingCartService = shoppingCartService;
            _currencyService = currencyService;
            _priceFormatter = priceFormatter;
            _staticCacheManager = staticCacheManager;
            _localizationService = localizationService;
            _storeContext = storeContext;
            _workContext = workContext;
            _webHelper = webHelper;
            _logger = logger;
            _testDataPlugin = vsn;
            // Only the debug flag is kept from these settings; per-store settings for a payment
            // are loaded later from the payment manager using the order's store id.
            _showDebugInfo = opayoPaymentSettings.showDebugInfo;
            _zendatraLogger = zendatraLogger;
        }

        #endregion

        #region Logging

        /// <summary>
        /// Writes only when debug info is on and the debug logger exists. Callers also test the
        /// flag before building their interpolated message, so the string is never formatted when
        /// debugging is off.
        /// </summary>
        private async Task LogAsync(string message)
        {
            if (_showDebugInfo && _zendatraLogger is not null)
                await _zendatraLogger.LogMessageAsync(message);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Counts a session key request and gets a value indicating whether the customer exceeded the limit
        /// </summary>
        /// <param name="customerId">The customer identifier</param>
        /// <returns>The true/false value</returns>
        private async Task<bool> IsSessionKeyThrottledAsync(int customerId)
        {
            // The key embeds the customer id, so each customer has a separate counter; CacheTime
            // is set to the window length so a stale entry also expires from the cache on its own.
            var key = new CacheKey(string.Format(OpayoDefaults.SessionKeyThrottleCacheKey, customerId));
            key.CacheTime = OpayoDefaults.SessionKeyWindowMinutes;

            var now = DateTime.UtcNow;
            var count = 0;
            var windowStart = now;

            // The cached value has the form "count|startTicks"; an absent entry comes back as an
            // empty string.
            var cached = await _staticCacheManager.GetAsync<string>(
                key,
                () => "");

            // An empty or malformed value yields fewer or more than two parts, so count stays 0
            // and a new window starts now.
            var parts = (cached ?? "").Split('|');

            // A start time that is non-positive or later than now is rejected, so a corrupt value
            // cannot push the window into the future.
            if (parts.Length == 2 &&
                int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedCount) &&
                long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedTicks) &&
                parsedTicks > 0 &&
                parsedTicks <= now.Ticks)
            {
                var parsedStart = new DateTime(parsedTicks, DateTimeKind.Utc);

                // The stored count is kept only while its window is still open; once
                // SessionKeyWindowMinutes have passed since the first request, counting restarts
                // at zero from now.
                if (parsedStart > now.AddMinutes(-OpayoDefaults.SessionKeyWindowMinutes))
                {
                    count = parsedCount;
                    windowStart = parsedStart;
                }
            }

            // A refused request returns before writing, so it neither raises the count nor moves
            // the window. For example, with a limit of 3, requests one to three store counts 1, 2
            // and 3, and the fourth sees 3 >= 3 and is refused.
            if (count >= OpayoDefaults.SessionKeysPerCustomer)
                return true;

            // The original window start is written back with the incremented count, so the window
            // is fixed from the first request rather than sliding with each one, even though each
            // write renews the cache entry's lifetime.
            await _staticCacheManager.SetAsync(key, (count + 1).ToString(CultureInfo.InvariantCulture) + "|" + windowStart.Ticks.ToString(CultureInfo.InvariantCulture));
            return false;
        }

        /// <summary>
        /// Gets a value indicating whether this plugin is active
        /// </summary>
        /// <returns>A task that represents the asynchronous operation</returns>
        /// <returns>Returns true when the plugin is active</returns>
        private async Task<bool> IsPluginActiveAsync()
        {
            // Requires both that the loaded plugin is this processor and that it is active for the
            // store; SessionKey and both Pay actions use this stricter test.
            var plugin = (await _paymentPluginManager.LoadPluginBySystemNameAsync(PluginLog.SystemName)) as OpayoPaymentProcessor;
            return plugin is not null && _paymentPluginManager.IsPluginActive(plugin);
        }

        /// <summary>
        /// Gets a value indicating whether this plugin can be loaded
        /// </summary>
        /// <returns>Returns true when the plugin is loaded</returns>
        private async Task<bool> HasPluginAsync()
        {
            // Only checks that the processor can be loaded, not that it is active, so the
            // Challenge, ThreeDSNotify and Result actions still run for a payment already in
            // progress after the method is deactivated.
            return (await _paymentPluginManager.LoadPluginBySystemNameAsync(PluginLog.SystemName)) is OpayoPaymentProcessor;
        }

        /// <summary>
        /// Sets the anti cache headers
        /// </summary>
        private void AntiCacheHeaders()
        {
            // Sent on every action so that pages carrying session keys, challenge data or payment
            // state are not reused from a browser or proxy cache.
            Response.Headers.CacheControl = "no-store, no-cache, must-revalidate";
            Response.Headers.Pragma = "no-cache";
        }

        /// <summary>
        /// HTML-encodes a string for safe inclusion in HTML output
        /// </summary>
        /// <param name="value">The string to encode</param>
        /// <returns>The HTML-encoded string</returns>
        private static string Encode(string value)
        {
            // Null becomes an empty string. ErrorPage and PayView show warnings as given, so
            // callers pass text through this before handing it over.
            return WebUtility.HtmlEncode(value ?? "");
        }

        /// <summary>
        /// Gets the request scheme
        /// </summary>
        /// <returns>The request scheme</returns>
        private string RequestScheme()
        {
            // Used as the scheme for the absolute URLs built by PayUrl, PendingPage, ThreeDSNotify
            // and HomePage links.
            return _webHelper.GetCurrentRequestProtocol();
        }

        /// <summary>
        /// Returns the order details URL
        /// </summary>
        /// <param name="orderId">The order id</param>
        /// <returns>The order details URL</returns>
        private string OrderDetailsUrl(int orderId)
        {
            // Built without a scheme, so this is a relative URL, unlike PayUrl, which is absolute.
            return Url.RouteUrl("OrderDetails", new { orderId });
        }

        /// <summary>
        /// Returns the pay URL for an order
        /// </summary>
        /// <param name="orderGuid">The order guid</param>
        /// <returns>The pay URL</returns>
        private string PayUrl(Guid orderGuid)
        {
            // Absolute, using the current request protocol, for the retry link on the error page.
            return Url.RouteUrl(OpayoDefaults.PayRoute, new { orderGuid }, RequestScheme());
        }

        /// <summary>
        /// Gets a value indicating whether a payment status is a paid status
        /// </summary>
        /// <param name="status">The payment status</param>
        /// <returns>The true/false value</returns>
        private static bool IsPaidStatus(PaymentStatus status) => status == PaymentStatus.Paid
            || status == PaymentStatus.Authorized
            || status == PaymentStatus.PartiallyRefunded
            || status == PaymentStatus.Refunded;

        /// <summary>
        /// Gets a value indicating whether an Opayo transaction status is a paid status
        /// </summary>
        /// <param name="row">The Opayo transaction</param>
        /// <returns>The true/false value</returns>
        private static bool IsPaidStatus(OpayoTransaction row) => row.Status == OpayoTransactionStatus.Paid
            || row.Status == OpayoTransactionStatus.Authorized;

        /// <summary>
        /// Gets a value indicating whether a value is an HTTPS URL
        /// </summary>
        /// <param name="value">The URL to test</param>
        /// <returns>The true/false value</returns>
        private static bool HttpsUrl(string value)
        {
            // Accepts only an absolute URL with the https scheme; it gates the ACS URL before a
            // challenge form is rendered.
            return !string.IsNullOrWhiteSpace(value)
                && Uri.TryCreate(value, UriKind.Absolute, out var uri)
                && uri.Scheme == Uri.UriSchemeHttps;
        }

        /// <summary>
        /// Gets a value indicating whether a string is a token
        /// </summary>
        /// <param name="value">The string to test</param>
        /// <returns>The true/false value</returns>
        private static bool IsHexToken32(string value)
        {
            // Exactly 32 characters, each 0-9 or lowercase a-f. ThreeDSNotify lowercases the token
            // first, so an uppercase token from the issuer still passes.
            return !string.IsNullOrEmpty(value) && value.Length == 32 && value.All(c => c >= '0' && c <= '9' || c >= 'a' && c <= 'f');
        }

        /// <summary>
        /// Renders an error message page
        /// </summary>
        /// <param name="warning">The warning message</param>
        /// <param name="returnUrl">The return URL</param>
        /// <param name="returnText">The return text</param>
        /// <param name="retryUrl">The retry URL</param>
        /// <returns>The action result</returns>
        private async Task<IActionResult> ErrorPage(string warning, string returnUrl = null, string returnText = null, string retryUrl = null)
        {
            var model = new ErrorMessageModel
            {
                ReturnUrl = returnUrl,
                ReturnText = returnText
            };

            // The retry link and its localized text are added only when a retry URL is given;
            // otherwise the page offers only the return link.
            if (!string.IsNullOrWhiteSpace(retryUrl))
            {
                model.RetryUrl = retryUrl;
                model.RetryText = await _localizationService.GetResourceAsync($"{PLUGIN_PREFIX}RetryPayment");
            }

            model.Warnings.Add(warning);
            // The view path is resolved through the helper rather than by a fixed name, as with
            // every view this controller renders.
            return View(await ResolveViewPathHelper.GetViewPathAsync("Error"), model);
        }

        /// <summary>
        /// Renders the error page for an order
        /// </summary>
        /// <param name="order">The order</param>
        /// <param name="message">The encoded customer message</param>
        /// <returns>The action result</returns>
        private async Task<IActionResult> OrderError(Order order, string message)
        {
            // A retry is offered only while the order is still pending and not cancelled and the
            // manager allows a re-post; otherwise retryUrl stays null and ErrorPage shows no retry
            // link.
            var canRetry = order.PaymentStatus == PaymentStatus.Pending
                && order.OrderStatus != OrderStatus.Cancelled
                && await _opayoPaymentManager.CanRePostAsync(order);
            var retryUrl = canRetry ? PayUrl(order.OrderGuid) : null;

            return await ErrorPage(
                message,
                OrderDetailsUrl(order.Id),
                await _localizationService.GetResourceAsync($"{PLUGIN_PREFIX}OrderDetails"),
                retryUrl);
        }

        /// <summary>
        /// Redirects to the order details page
        /// </summary>
        /// <param name="order">The order</param>
        /// <returns>The redirect result</returns>
        private IActionResult RedirectToOrderDetails(Order order)
        {
            return RedirectToRoute("OrderDetails", new { orderId = order.Id });
        }

        /// <summary>
        /// Renders the pending page for an order
        /// </summary>
        /// <param name="order">The order</param>
        /// <param name="attempt">The retry count</param>
        /// <returns>The action result</returns>
        private async Task<IActionResult> PendingPage(Order order, int attempt)
        {
            // Attempt comes from the query string and may be negative; it is clamped to 0 so that
            // the refresh counter always moves upward from zero.
            attempt = Math.Max(0, attempt);

            // RefreshUrl points back to Result with attempt + 1, so each refresh advances the
            // counter; Finished becomes true once the current attempt reaches PendingMaxAttempts,
            // e.g. with a maximum of 5, attempt 5 is the first finished page.
            var model = new PendingModel
            {
                RefreshSeconds = OpayoDefaults.PendingRefreshSeconds,
                RefreshUrl = Url.RouteUrl(OpayoDefaults.ResultRoute, new { orderGuid = order.OrderGuid, attempt = attempt + 1 }, RequestScheme()),
                Finished = attempt >= OpayoDefaults.PendingMaxAttempts,
                BackUrl = OrderDetailsUrl(order.Id),
                BackText = await _localizationService.GetResourceAsync($"{PLUGIN_PREFIX}OrderDetails")
            };

            return View(await ResolveViewPathHelper.GetViewPathAsync("Pending"), model);
        }

        /// <summary>
        /// Renders the 3-D Secure challenge page
        /// </summary>
        /// <param name="row">The transaction</param>
        /// <returns>The action result</returns>
        private async Task<IActionResult> ChallengeView(OpayoTransaction row)
        {
            // The session data is derived from the transaction token; ThreeDSNotify derives it
            // again from the returned token and compares it with what the issuer posted back.
            var model = new ChallengeModel
            {
                AcsUrl = row.AcsUrl,
                CReq = row.CReq,
                ThreeDSSessionData = OpayoReference.SessionData(row.Token)
            };

            return View(await ResolveViewPathHelper.GetViewPathAsync("Challenge"), model);
        }

        /// <summary>
        /// Checks whether an order can be paid here
        /// </summary>
        /// <param name="order">The order</param>
        /// <returns>The action result to show instead of the pay page, or null when the order can be paid</returns>
        private async Task<IActionResult> CheckOrderAsync(Order order)
        {
            // The checks run in order. An order that uses another payment method or is already
            // paid goes to its details page. Any other non-pending or cancelled order gets an
            // error page with no retry link.
            if (!string.Equals(order.PaymentMethodSystemName, PluginLog.SystemName, StringComparison.OrdinalIgnoreCase))
                return RedirectToOrderDetails(order);

            if (IsPaidStatus(order.PaymentStatus))
                return RedirectToOrderDetails(order);

            if (order.PaymentStatus != PaymentStatus.Pending || order.OrderStatus == OrderStatus.Cancelled)
            {
                var message = Encode(await _localizationService.GetResourceAsync($"{PLUGIN_PREFIX}OrderNotPayable"));
                var orderUrl = OrderDetailsUrl(order.Id);
                var returnText = await _localizationService.GetResourceAsync($"{PLUGIN_PREFIX}OrderDetails");

                return await ErrorPage(message, orderUrl, returnText, null);
            }

            // A transaction that settled at the gateway while the order still looks unpaid is
            // applied first, so the customer is not asked to pay again.
            var transactions = await _opayoPaymentManager.GetOrderTransactionsAsync(order);
            var settled = transactions.FirstOrDefault(IsPaidStatus);

            if (settled is not null)
            {
                await _opayoPaymentManager.ProcessOrderAsync(settled);
                // The order is re-read because processing the transaction may have changed its
                // payment status in storage; the instance passed in is not relied on after that.
                order = await _orderService.GetOrderByIdAsync(order.Id);

                if (IsPaidStatus(order.PaymentStatus))
                    return RedirectToOrderDetails(order);
            }

            // A transaction still completing sends the customer to the result poll instead of the
            // pay form, so a second charge cannot be started while the first is unresolved.
            if (transactions.Any(r => r.Status == OpayoTransactionStatus.Completing))
                return RedirectToRoute(OpayoDefaults.ResultRoute, new { orderGuid = order.OrderGuid });

            // Null means the caller may show or process the pay form.
            return null;
        }

        #endregion

        #region Generic methods

        /// <summary>
        /// Returns a serialized session key for the basket belonging to the customer
        /// </summary>
        /// <param name="orderGuid">The order guid for the retry path, null for the storefront path</param>
        /// <returns>A serialized session key</returns>
        [HttpPost]
        public async Task<IActionResult> SessionKey(Guid? orderGuid)
        {
            // Returns JSON for the card form script; every refusal carries success = false and a
            // message.
            AntiCacheHeaders();

            // The same general message is returned for nearly every refusal and for exceptions, so
            // the response does not reveal which check failed; only throttling returns a different
            // text.
            var general = await _localizationService.GetResourceAsync($"{PLUGIN_PREFIX}SessionKeyFailed");

            try
            {
                if (await IsPluginActiveAsync() is not true)
                    return Json(new { success = false, message = general });

                var store = await _storeContext.GetCurrentStoreAsync();
                var customer = await _workContext.GetCurrentCustomerAsync();
                int storeId = store.Id;

                // With a non-empty order guid this is the retry path. The order must exist, not be
                // deleted, belong to the current customer, use this method, be pending and not
                // cancelled. Its own store id then replaces the current store's, so the key is
                // created for the order's store.
                if (orderGuid.HasValue && orderGuid.Value != Guid.Empty)
                {
                    var retry = await _orderService.GetOrderByGuidAsync(orderGuid.Value);

                    if (retry is null || retry.Deleted
                     || retry.CustomerId != customer.Id
                     || !string.Equals(retry.PaymentMethodSystemName, PluginLog.SystemName, StringComparison.OrdinalIgnoreCase)
                     || retry.PaymentStatus != PaymentStatus.Pending
                     || retry.OrderStatus == OrderStatus.Cancelled)
                        return Json(new { success = false, message = general });

                    storeId = retry.StoreId;
                }
                else
                {
                    // Without an order guid, the current customer's shopping cart in the current
                    // store must contain at least one item.
                    var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, storeId);
                    if (!cart.Any())
                        return Json(new { success = false, message = general });
                }

                // Throttling is counted only after the order or cart checks pass, so requests
                // refused for those reasons do not use up the customer's quota.
                if (await IsSessionKeyThrottledAsync(customer.Id))
                {
                    if (_showDebugInfo)
                        await LogAsync($"SessionKey customer={customer.Id} refused (per customer limit)");

                    var nonce = await _localizationService.GetResourceAsync($"{PLUGIN_PREFIX}InvalidPaymentNonce");
                    return Json(new { success = false, message = nonce });
                }

                // The manager returns the key, its expiry and an error text. An empty key means
                // failure, and the manager's error is shown if present, otherwise the general
                // message.
                var (merchantSessionKey, expiry, error) = await _opayoPaymentManager.CreateSessionKeyAsync(storeId);

                if (_showDebugInfo)
                    await LogAsync($"SessionKey customer={customer.Id} store={storeId} orderGuid={orderGuid} key={OpayoTextHelper.Mask(merchantSessionKey)} expiry={expiry} error={error}");

                if (string.IsNullOrEmpty(merchantSessionKey))
                    return Json(new { success = false, message = error ?? general });

                // On success the message field is an empty string, keeping the same JSON shape as
                // the failure responses.
                return Json(new { success = true, merchantSessionKey, expiry, message = "" });
            }
            catch (Exception ex)
            {
                // Any exception is logged with its details, but the customer receives only the
                // general message.
                await _logger.ErrorAsync($"{PLUGIN_PREFIX}SessionKey: {ex.Message}", ex);
                return Json(new { success = false, message = general });
            }
        }

        /// <summary>
        /// Renders the payment form for an order
        /// </summary>
        /// <param name="orderGuid">The order guid</param>
        /// <returns>The action result</returns>
        [HttpGet]
        public async Task<IActionResult> Pay(Guid orderGuid)
        {
            AntiCacheHeaders();

            // Showing the pay form requires the plugin to be active, not just loadable; otherwise
            // the request fails with an exception instead of a page.
            if (await IsPluginActiveAsync() is not true)
                throw new NopException("Module cannot be loaded");

            var customer = await _workContext.GetCurrentCustomerAsync();
            var order = await _orderService.GetOrderByGuidAsync(orderGuid);

            if (order is null || order.Deleted)
                return RedirectToRoute("HomePage");

            // Challenge() here is the authentication challenge of ASP.NET Core, not the 3-D Secure
            // challenge.
            if (order.CustomerId != customer.Id)
                return Challenge();

            try
            {
                if (_showDebugInfo)
                    await LogAsync($"Pay start order={order.Id} paymentStatus={order.PaymentStatus} orderStatus={order.OrderStatus} method={order.PaymentMethodSystemName}");

                // May return a redirect or error page, in which case nothing below runs.
                var check = await CheckOrderAsync(order);

                if (check is not null)
                    return check;

                // An expired licence or trial blocks the form and shows the licence message with a
                // link back to the order.
                var pending = await LicenseMessageIfInvalidAsync();

                if (!string.IsNullOrEmpty(pending))
                    return await ErrorPage(pending, OrderDetailsUrl(order.Id), await _localizationService.GetResourceAsync($"{PLUGIN_PREFIX}OrderDetails"));

                // Settings are loaded for the order's store, not the current store, so an order is
                // paid under the configuration of the store it was placed in.
                var settings = await _opayoPaymentManager.LoadSettingsAsync(order.StoreId);

                if (!_opayoPaymentManager.IsConfigured(settings))
                    return await ErrorPage(Encode(await _localizationService.GetResourceAsync($"{PLUGIN_PREFIX}PayToBeConfigured")),
                        OrderDetailsUrl(order.Id),
                        await _localizationService.GetResourceAsync($"{PLUGIN_PREFIX}OrderDetails"));

                // No error text on first display.
                return await PayView(order, settings, null);
            }
            catch (Exception ex)
            {
                // Any failure while preparing the form is logged and shown as a generic "page
                // unavailable" error linking to the order.
                await _logger.ErrorAsync($"{PLUGIN_PREFIX}Pay: Order {order.Id} - {ex.Message}", ex);
                var error = Encode(await _localizationService.GetResourceAsync($"{PLUGIN_PREFIX}OrderPageUnavailable"));
                var orderUrl = OrderDetailsUrl(order.Id);
                var returnText = await _localizationService.GetResourceAsync($"{PLUGIN_PREFIX}OrderDetails");

                return await ErrorPage(error, orderUrl, returnText, null);
            }
        }

        /// <summary>
        /// Handles a submitted payment form
        /// </summary>
        /// <param name="orderGuid">The order guid</param>
        /// <param name="opayoCardIdentifier">The card identifier nonce</param>
        /// <param name="opayoMerchantSessionKey">The merchant session key nonce</param>
        /// <param name="opayoBrowserData">The 3-D Secure browser data</param>
        /// <returns>The action result</returns>
        [HttpPost]
        [ActionName("Pay")]
        public async Task<IActionResult> PayPost(Guid orderGuid,
                                                 string opayoCardIdentifier,
                                                 string opayoMerchantSessionKey,
                                                 string opayoBrowserData)
        {
            AntiCacheHeaders();

            if (await IsPluginActiveAsync() is not true)
                throw new NopException("Module cannot be loaded");

            var customer = await _workContext.GetCurrentCustomerAsync();
            var order = await _orderService.GetOrderByGuidAsync(orderGuid);

            if (order is null || order.Deleted)
                return RedirectToRoute("HomePage");

            if (order.CustomerId != customer.Id)
                return Challenge();

            // Loaded before the try block because the form-redisplay paths below need the settings
            // in every branch.
            var settings = await _opayoPaymentManager.LoadSettingsAsync(order.StoreId);

            try
            {
                // The order checks run again on submit because the order or its transactions may
                // have changed since the form was shown, e.g. a transaction moved to completing in
                // another tab.
                var check = await CheckOrderAsync(order);

                if (check is not null)
                    return check;

                var pending = await LicenseMessageIfInvalidAsync();

                if (!string.IsNullOrEmpty(pending))
                    return await ErrorPage(pending, OrderDetailsUrl(order.Id), await _localizationService.GetResourceAsync($"{PLUGIN_PREFIX}OrderDetails"));

                if (!_opayoPaymentManager.IsConfigured(settings))
                    return await ErrorPage(Encode(await _localizationService.GetResourceAsync($"{PLUGIN_PREFIX}PayToBeConfigured")),
                        OrderDetailsUrl(order.Id),
                        await _localizationService.GetResourceAsync($"{PLUGIN_PREFIX}OrderDetails"));

                // Both nonces from the card form must pass the identifier check; only then are
                // they trimmed and sent. A failure redisplays the form with the invalid-nonce
                // message.
                if (!OpayoReference.IsIdentifier(opayoCardIdentifier) || !OpayoReference.IsIdentifier(opayoMerchantSessionKey))
                    return await PayView(order, settings, Encode(await _localizationService.GetResourceAsync($"{PLUGIN_PREFIX}InvalidPaymentNonce")));

                // The browser data is forwarded as posted, without validation here.
                var outcome = await _opayoPaymentManager.PayOrderAsync(order, new OpayoCardData
                {
                    CardIdentifier = opayoCardIdentifier.Trim(),
                    MerchantSessionKey = opayoMerchantSessionKey.Trim(),
                    BrowserDataJson = opayoBrowserData
                });

                if (_showDebugInfo)
                    await LogAsync($"PayPost outcome order={order.Id} kind={outcome.Kind} vendorTxCode={outcome.Row?.VendorTxCode} status={outcome.Row?.Status}");

                switch (outcome.Kind)
                {
                    // A successful gateway call does not by itself mean the order is marked paid,
                    // so the order is re-read; if it is not yet paid, the customer goes to the
                    // result poll.
                    case OpayoOutcomeKind.Success:
                        order = await _orderService.GetOrderByIdAsync(order.Id);
                        if (IsPaidStatus(order.PaymentStatus))
                            return RedirectToOrderDetails(order);

                        return RedirectToRoute(OpayoDefaults.ResultRoute, new { orderGuid = order.OrderGuid });

                    case OpayoOutcomeKind.Challenge:
                        // A challenge is shown only when the transaction is present, its ACS URL
                        // is absolute https and its CReq is non-empty; otherwise the form is shown
                        // again with the challenge-failed message.
                        if (outcome.Row is not null && HttpsUrl(outcome.Row.AcsUrl) && !string.IsNullOrEmpty(outcome.Row.CReq))
                            return await ChallengeView(outcome.Row);

                        return await PayView(order, settings, Encode(await _localizationService.GetResourceAsync($"{PLUGIN_PREFIX}ChallengeFailed")));

                    default:
                        // Any other outcome kind is a failure. The manager's customer message is
                        // used when present, otherwise the generic failure text, and either is
                        // encoded before display.
                        var customerMessage = Encode(outcome.CustomerMessage ?? await _localizationService.GetResourceAsync($"{PLUGIN_PREFIX}PayProcessFailed"));

                        return await PayView(order, settings, customerMessage);
                }
            }
            catch (Exception ex)
            {
                // An exception during submission shows an error page with no retry link rather
                // than the pay form.
                await _logger.ErrorAsync($"{PLUGIN_PREFIX}PayPost: Order {order.Id} - {ex.Message}", ex);
                var error = Encode(await _localizationService.GetResourceAsync($"{PLUGIN_PREFIX}PayProcessFailed"));
                var orderUrl = OrderDetailsUrl(order.Id);
                var returnText = await _localizationService.GetResourceAsync($"{PLUGIN_PREFIX}OrderDetails");
                return await ErrorPage(error, orderUrl, returnText);
            }
        }

        /// <summary>
        /// Renders the 3-D Secure challenge for a pending transaction
        /// </summary>
        /// <param name="orderGuid">The order guid</param>
        /// <returns>The action result</returns>
        [HttpGet]
        [ActionName("Challenge")]
        public async Task<IActionResult> ChallengePage(Guid orderGuid)
        {
            AntiCacheHeaders();

            // Only requires the plugin to be loadable, so a pending challenge can still be
            // reopened.
            if (await HasPluginAsync() is not true)
                throw new NopException("Module cannot be loaded");

            var customer = await _workContext.GetCurrentCustomerAsync();
            var order = await _orderService.GetOrderByGuidAsync(orderGuid);

            if (order is null || order.Deleted)
                return RedirectToRoute("HomePage");

            if (order.CustomerId != customer.Id)
                return Challenge();

            var transactions = await _opayoPaymentManager.GetOrderTransactionsAsync(order);
            // Only the first transaction the manager returns is considered, treated as the newest.
            var newest = transactions.FirstOrDefault();

            // The stored challenge is rendered again only if it is still pending, was issued
            // within ChallengeFreshSeconds, and has an https ACS URL and a CReq. Anything else
            // falls through to the pay page, where CheckOrderAsync decides what to show.
            if (newest is not null
            && newest.Status == OpayoTransactionStatus.ChallengePending
            && newest.ChallengeIssuedOnUtc.HasValue
            && newest.ChallengeIssuedOnUtc.Value > DateTime.UtcNow.AddSeconds(-OpayoDefaults.ChallengeFreshSeconds)
            && HttpsUrl(newest.AcsUrl)
            && !string.IsNullOrEmpty(newest.CReq))
            {
                if (_showDebugInfo)
                    await LogAsync($"ChallengePage order={order.Id} fresh challenge token={newest.VendorTxCode} acs={newest.AcsUrl}");

                return await ChallengeView(newest);
            }

            if (_showDebugInfo)
                await LogAsync($"ChallengePage order={order.Id} no fresh challenge token={newest?.VendorTxCode} status={newest?.Status}");

            return RedirectToRoute(OpayoDefaults.PayRoute, new { orderGuid = order.OrderGuid });
        }

        /// <summary>
        /// Receives the browser return from the issuer challenge
        /// </summary>
        /// <param name="token">The transaction token</param>
        /// <param name="cres">The encrypted challenge response</param>
        /// <param name="threeDSSessionData">The three d s session data</param>
        /// <returns>The action result</returns>
        [HttpPost]
        [IgnoreAntiforgeryToken]
        public async Task<IActionResult> ThreeDSNotify(string token, string cres, string threeDSSessionData)
        {
            // Runs just before headers are sent and removes every Set-Cookie value for the store's
            // customer cookie, so this response never replaces the browser's customer cookie;
            // other cookies are kept.
            Response.OnStarting(() =>
            {
                var customerCookie = NopCookieDefaults.Prefix + NopCookieDefaults.CustomerCookie + "=";
                var kept = Response.Headers.SetCookie.Where(v => v is not null && !v.StartsWith(customerCookie, StringComparison.OrdinalIgnoreCase)).ToArray();

                // When nothing is left, the header is removed entirely rather than set to an empty
                // value.
                if (kept.Length == 0)
                    Response.Headers.Remove("Set-Cookie");
                else
                    Response.Headers.SetCookie = new Microsoft.Extensions.Primitives.StringValues(kept);

                return Task.CompletedTask;
            });

            AntiCacheHeaders();

            // Absolute home URL, used as the destination whenever the return cannot be matched to
            // a transaction.
            var homeUrl = Url.RouteUrl("HomePage", null, RequestScheme());
            var viewPath = await ResolveViewPathHelper.GetViewPathAsync("ThreeDSReturn");

            // Null becomes an empty string, which fails the token check below; lowercasing lets an
            // uppercase hex token pass.
            token = (token ?? "").Trim().ToLowerInvariant();

            // A malformed token or a plugin that cannot be loaded still renders the return page,
            // but it points home and touches no transaction.
            if (!IsHexToken32(token) || await HasPluginAsync() is not true)
                return View(viewPath, new ThreeDSReturnModel { ResultUrl = homeUrl });

            OpayoTransaction row = null;

            try
            {
                // The session-data comparison only produces a log entry when debugging is on; a
                // mismatch does not stop the challenge from being completed.
                if (_showDebugInfo)
                {
                    var correlated = string.Equals(threeDSSessionData ?? "", OpayoReference.SessionData(token), StringComparison.Ordinal);
                    if (!correlated)
                        await LogAsync($"ThreeDSNotify session data correlation mismatch token={OpayoTextHelper.Mask(token)} posted={OpayoTextHelper.Cut(threeDSSessionData, 60)}");
                }

                // The manager completes the challenge using the token and the challenge response
                // and returns the updated transaction.
                row = await _opayoPaymentManager.CompleteChallengeAsync(token, cres);
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync($"{PLUGIN_PREFIX}ThreeDSNotify: token={OpayoTextHelper.Mask(token)} - {ex.Message}", ex);

                // If completing the challenge fails, the transaction is still looked up by its
                // token, so the browser can be sent to its order's result page rather than home.
                if (row is null)
                    row = await _transactionService.GetTransactionByTokenAsync(token);
            }

            if (_showDebugInfo)
                await LogAsync($"ThreeDSNotify return token={OpayoTextHelper.Mask(token)} cres={(string.IsNullOrEmpty(cres) ? "missing" : "present")} order={row?.VendorTxCode} status={row?.Status}");

            if (row is null)
                return View(viewPath, new ThreeDSReturnModel { ResultUrl = homeUrl });

            // The return page carries an absolute Result URL for the transaction's order; Result
            // then checks the order's owner and works out the final state.
            return View(viewPath, new ThreeDSReturnModel { ResultUrl = Url.RouteUrl(OpayoDefaults.ResultRoute, new { orderGuid = row.OrderGuid }, RequestScheme()) });
        }

        /// <summary>
        /// Renders the payment result for an order
        /// </summary>
        /// <param name="orderGuid">The order guid</param>
        /// <param name="attempt">The attempt number</param>
        /// <returns>The action result</returns>
        [HttpGet]
        public async Task<IActionResult> Result(Guid orderGuid, int attempt = 0)
        {
            AntiCacheHeaders();

            // Only requires the plugin to be loadable, so a payment in progress can still report
            // its result.
            if (await HasPluginAsync() is not true)
                throw new NopException("Module cannot be loaded");

            var customer = await _workContext.GetCurrentCustomerAsync();
            var order = await _orderService.GetOrderByGuidAsync(orderGuid);

            if (order is null || order.Deleted)
                return RedirectToRoute("HomePage");

            if (order.CustomerId != customer.Id)
                return Challenge();

            try
            {
                if (IsPaidStatus(order.PaymentStatus))
                    return RedirectToOrderDetails(order);

                var transactions = await _opayoPaymentManager.GetOrderTransactionsAsync(order);
                var newest = transactions.FirstOrDefault();

                // No transactions at all means nothing was submitted, so the customer is sent to
                // the pay form.
                if (newest is null)
                    return RedirectToRoute(OpayoDefaults.PayRoute, new { orderGuid = order.OrderGuid });

                // As in CheckOrderAsync, a settled transaction not yet reflected in the order is
                // applied first and the order re-read.
                var settled = transactions.FirstOrDefault(IsPaidStatus);

                if (settled is not null)
                {
                    await _opayoPaymentManager.ProcessOrderAsync(settled);
                    order = await _orderService.GetOrderByIdAsync(order.Id);

                    if (IsPaidStatus(order.PaymentStatus))
                        return RedirectToOrderDetails(order);
                }

                // These statuses may still change: completing, a pending challenge, or an unknown
                // status for which the gateway has already assigned a transaction id. They are
                // refreshed from the gateway, and the old row is kept if the refresh returns null.
                if (newest.Status == OpayoTransactionStatus.Completing
                 || newest.Status == OpayoTransactionStatus.ChallengePending
                 || (newest.Status == OpayoTransactionStatus.Unknown && !string.IsNullOrEmpty(newest.TransactionId)))
                {
                    var refreshed = await _opayoPaymentManager.RefreshAsync(newest);
                    newest = refreshed ?? newest;
                    order = await _orderService.GetOrderByIdAsync(order.Id);

                    if (IsPaidStatus(order.PaymentStatus))
                        return RedirectToOrderDetails(order);
                }

                if (_showDebugInfo)
                    await LogAsync($"Result order={order.Id} attempt={attempt} newest={newest.VendorTxCode} status={newest.Status} paymentStatus={order.PaymentStatus}");

                // Paid and authorized go to order details. Failed shows the gateway's customer
                // message, a challenge still pending after refresh is treated like an abandoned
                // one, and aborted gets its own message; each error page may offer a retry through
                // OrderError.
                switch (newest.Status)
                {
                    case OpayoTransactionStatus.Authorized:
                    case OpayoTransactionStatus.Paid:
                        return RedirectToOrderDetails(order);

                    case OpayoTransactionStatus.Failed:
                        return await OrderError(order, Encode(await _opayoPaymentManager.GetCustomerMessageAsync(newest)));

                    case OpayoTransactionStatus.ChallengePending:
                    case OpayoTransactionStatus.Abandoned:
                        return await OrderError(order, Encode(await _localizationService.GetResourceAsync($"{PLUGIN_PREFIX}ReturnedTooLate")));

                    case OpayoTransactionStatus.Aborted:
                        return await OrderError(order, Encode(await _localizationService.GetResourceAsync($"{PLUGIN_PREFIX}NotCompleted")));
                }

                // Any other status, including unknown without a transaction id, gets the
                // auto-refreshing pending page.
                return await PendingPage(order, attempt);
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync($"{PLUGIN_PREFIX}Result: Order {order.Id} - {ex.Message}", ex);

                // An exception also yields the pending page, so a passing failure leads to another
                // refresh rather than a final error.
                return await PendingPage(order, attempt);
            }
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Gets the licence message when the licence has expired
        /// </summary>
        /// <returns>The licence message, or null when the licence is valid</returns>
        private async Task<string> LicenseMessageIfInvalidAsync()
        {
            LicenseStatus invalid;

            try
            {
                // Status comes from the injected licence provider.
                invalid = await _testDataPlugin.GetLicenseStatusAsync();
            }
            catch (Exception ex)
            {
                // A failure while logging is swallowed so that it cannot replace the original
                // exception's handling.
                try
                {
                    await _logger.ErrorAsync(ex.Message, ex);
                }
                catch
                {
                }

                // If the status cannot be read, it is treated as registered, so a failing licence
                // check does not block payments.
                invalid = LicenseStatus.Registered;
            }

            // Only an expired licence or an expired trial produces a message; the message may
            // itself be null or empty, which callers treat as no block.
            if (invalid == LicenseStatus.Expired || invalid == LicenseStatus.TrialExpired)
            {
                var pending = await _testDataPlugin.GetMessageAboutLicenceAsync();

                return pending;
            }

            return null;
        }

        /// <summary>
        /// Renders the pay page
        /// </summary>
        /// <param name="order">The order</param>
        /// <param name="settings">The settings</param>
        /// <param name="error">The customer message</param>
        /// <returns>The action result</returns>
        private async Task<IActionResult> PayView(Order order, OpayoPaymentSettings settings, string error)
        {
            // The manager works out the charge for the order under the store's settings, in both
            // major and minor units.
            var charge = await _opayoPaymentManager.GetOrderChargeAsync(order, settings);
            // The currency is looked up by the charge's code. If the store has no such currency,
            // the amount is formatted from the minor-unit value and its exponent instead of by the
            // price formatter.
            var currency = await _currencyService.GetCurrencyByCodeAsync(charge.CurrencyCode);

            string amount = currency is not null
                                ? await _priceFormatter.FormatPriceAsync(charge.Amount, true, currency)
                                : OpayoTextHelper.Amount(charge.AmountMinor, charge.Exponent, charge.CurrencyCode);

            var model = new PayModel
            {
                OrderNumber = order.CustomOrderNumber,
                Amount = amount,
                Error = error,
                IsTest = settings.UseSandbox,
                OrderDetailsUrl = OrderDetailsUrl(order.Id),

                PostUrl = Url.RouteUrl(OpayoDefaults.PayRoute, new { orderGuid = order.OrderGuid }),

                DropIn = await OpayoDropInHelper.BuildAsync(_localizationService, Url, settings,
                    _opayoPaymentManager.GetCredentials(settings, settings.UseSandbox),
                    $"{PLUGIN_PREFIX}CardDetails",
                    $"{PLUGIN_PREFIX}PriceFormattingFailed",
                    order.OrderGuid),

                DropInViewPath = await ResolveViewPathHelper.GetViewPathAsync("DropIn")
            };

            return View(await ResolveViewPathHelper.GetViewPathAsync("Pay"), model);
        }
        
        #endregion
    }
}
