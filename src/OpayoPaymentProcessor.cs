/*
 * Connects the Opayo card flow to nopCommerce's payment-method and widget plugin contracts. At
 * checkout, GetPaymentInfoAsync copies the posted card identifier, merchant session key and
 * browser data into the request's custom values. ProcessPaymentAsync removes them again and hands
 * them to the payment manager, and PostProcessPaymentAsync sends orders that are still pending to
 * a challenge page or a pay page. Capture, refund, void and re-post checks are passed straight to
 * the manager, while form validation first checks the licence status. Install, uninstall and
 * update keep the settings, the active payment and widget lists, and a scheduled task in step.
 */
using MelveVo.Plugin.Payments.OpayoPayment.Components;
using MelveVo.Plugin.Payments.OpayoPayment.Domain;
using MelveVo.Plugin.Payments.OpayoPayment.Helpers;
using MelveVo.Plugin.Payments.OpayoPayment.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Primitives;
using Nop.Core;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Infrastructure;
using Nop.Services;
using Nop.Services.Cms;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Payments.OpayoPayment;

public class OpayoPaymentProcessor : BasePlugin, IPaymentMethod, IWidgetPlugin
{
    #region Private Fields

    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IOpayoPaymentManager _opayoPaymentManager;
    private readonly ICustomerService _customerService;
    private readonly ILocalizationService _localizationService;
    private readonly INopUrlHelper _nopUrlHelper;
    private readonly IOrderTotalCalculationService _orderTotalCalculationService;
    private readonly IScheduleTaskService _scheduleTaskService;
    private readonly ISettingService _settingService;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly IWebHelper _webHelper;
    private readonly IWorkContext _workContext;
    private readonly ILogger _logger;
    private readonly OpayoPaymentSettings _opayoPaymentSettings;
    /// <summary>
    /// Supplies the licence status and licence message used by GetFormFailureNoteAsync.
    /// </summary>
    private readonly TestDataPlugin testDataPlugin;
    private readonly bool _showDebugInfo;
    private readonly ZENDATRALogger _zendatraLogger;
    #endregion

    public OpayoPaymentProcessor(
        IHttpContextAccessor httpContextAccessor,
        IOpayoPaymentManager opayoPaymentManager,
        ICustomerService customerService,
        ILocalizationService localizationService,
        INopUrlHelper nopUrlHelper,
        IOrderTotalCalculationService orderTotalCalculationService,
        IScheduleTaskService scheduleTaskService,
        ISettingService settingService,
        IShoppingCartService shoppingCartService,
        IWebHelper webHelper,
        IWorkContext workContext,
        ILogger logger,
        OpayoPaymentSettings opayoPaymentSettings,
        TestDataPlugin vsn,
        ZENDATRALogger zendatraLogger)
    {
        _httpContextAccessor = httpContextAccessor;
        _opayoPaymentManager = opayoPaymentManager;
        _customerService = customerService;
        _localizationService = localizationService;
        _nopUrlHelper = nopUrlHelper;
        _orderTotalCalculationService = orderTotalCalculationService;
        _scheduleTaskService = scheduleTaskService;
        _settingService = settingService;
        _shoppingCartService = shoppingCartService;
        _webHelper = webHelper;
        _workContext = workContext;
        _logger = logger;
        _opayoPaymentSettings = opayoPaymentSettings;
        testDataPlugin = vsn;
        // The debug flag is copied once, when the processor is constructed, so this instance does
        // not see later changes to the setting.
        _showDebugInfo = opayoPaymentSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    /// <summary>
    /// Writes only when the debug flag is on and a logger was injected. Callers also test the flag
    /// first, so the interpolated message is not even built when debugging is off.
    /// </summary>
    private async Task DebugAsync(string message)
    {
        if (_showDebugInfo && _zendatraLogger != null)
            await _zendatraLogger.LogMessageAsync(message);
    }

    #region Card form extraction helpers

    /// <summary>
    /// Returns null for a missing form, a missing key or a blank value, and otherwise the trimmed
    /// text, so "  abc " gives "abc" and "   " gives null. A key posted twice comes back
    /// comma-joined by StringValues.ToString.
    /// </summary>
    private static string Posted(IFormCollection form, string key)
    {
        StringValues value;
        if (form == null || !form.TryGetValue(key, out value))
            return null;
        var text = value.ToString();
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }

    /// <summary>
    /// The single identifier check shared by form validation, payment-info extraction and payment
    /// processing.
    /// </summary>
    private static bool IsId(string value)
    {
        return OpayoReference.IsIdentifier(value);
    }

    /// <summary>
    /// Removes the entry as it is read, so the value is not carried on in the request's custom
    /// values. The key is removed even when its value is null, and the result is trimmed.
    /// </summary>
    private static string PopCustomValue(CustomValues values, string key)
    {
        if (values == null || !values.TryGetValue(key, out var item))
            return null;
        values.Remove(key);
        return item?.Value?.Trim();
    }

    #endregion

    #region IPaymentMethod

    public async Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest)
    {
        var result = new ProcessPaymentResult();
        var customValues = processPaymentRequest.CustomValues;
        // All three values are popped before any check, so even a rejected request leaves none of
        // them behind in the custom values.
        var cardIdentifier = PopCustomValue(customValues, OpayoDefaults.CardIdentifierKey);
        var merchantSessionKey = PopCustomValue(customValues, OpayoDefaults.MerchantSessionKeyKey);
        var browserData = PopCustomValue(customValues, OpayoDefaults.BrowserDataKey);

        // Invalid tokens do not raise an error. The payment is left Pending, and
        // PostProcessPaymentAsync then finds no fresh challenge and redirects to the pay route.
        if (!IsId(cardIdentifier) || !IsId(merchantSessionKey))
        {
            if (_showDebugInfo)
                await DebugAsync($"Opayo checkout charge for order {processPaymentRequest.OrderGuid}: no card identifier was supplied.");
            result.NewPaymentStatus = PaymentStatus.Pending;
            return result;
        }

        var card = new OpayoCardData
        {
            CardIdentifier = cardIdentifier,
            MerchantSessionKey = merchantSessionKey,
            BrowserDataJson = browserData,
        };

        var outcome = await _opayoPaymentManager.PayAtCheckoutAsync(processPaymentRequest, card);
        var row = outcome.Row;

        switch (outcome.Kind)
        {
            case OpayoOutcomeKind.Success:
                // Joins the three parts with " / ", e.g. "Ok / 0000 / text". Trim strips only the
                // outer whitespace, so the separators stay even when a part is empty.
                var fullStatus = $"{row.OpayoStatus} / {row.StatusCode} / {row.StatusDetail}".Trim();
                result.AuthorizationTransactionId = row.TransactionId;
                result.AuthorizationTransactionCode = row.BankAuthorisationCode;
                result.AuthorizationTransactionResult = fullStatus;
                // A Paid row means the funds were taken at once, so the capture fields are filled
                // too. Any other success is only Authorized and is left for CaptureAsync.
                if (row.Status == OpayoTransactionStatus.Paid)
                {
                    result.CaptureTransactionId = row.TransactionId;
                    result.CaptureTransactionResult = fullStatus;
                    result.NewPaymentStatus = PaymentStatus.Paid;
                }
                else
                {
                    result.NewPaymentStatus = PaymentStatus.Authorized;
                }

                var cardText = await _opayoPaymentManager.GetCardTextAsync(row);
                if (!string.IsNullOrWhiteSpace(cardText) && customValues != null)
                {
                    // The label is the localized resource text. Removing it before adding keeps a
                    // single card description, shown to the customer, under that label.
                    var label = await _localizationService.GetResourceAsync(OpayoDefaults.ResourceCardDescription);
                    customValues.Remove(label);
                    customValues.Add(new CustomValue(label, cardText, displayToCustomer: true));
                }

                break;

            case OpayoOutcomeKind.Challenge:
                // A 3DS challenge is required: leave the payment pending while the customer completes it.
                // PostProcessPayment sends them on to the challenge.
                result.NewPaymentStatus = PaymentStatus.Pending;
                result.AuthorizationTransactionId = row.TransactionId;
                result.AuthorizationTransactionResult = "Awaiting 3DS challenge";
                break;

            // Every other outcome kind lands here, and AddError makes the result unsuccessful with
            // the manager's customer-facing message.
            default:
                result.AddError(outcome.CustomerMessage);
                break;
        }

        if (_showDebugInfo)
            await DebugAsync($"Opayo checkout charge for order {processPaymentRequest.OrderGuid}: {row?.VendorTxCode} -> {outcome.Kind} / {outcome.CustomerMessage}");

        return result;
    }

    /// <summary>
    /// Runs only for orders still Pending; Paid or Authorized orders return without a redirect.
    /// </summary>
    public async Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest)
    {
        var order = postProcessPaymentRequest?.Order;
        if (order == null || order.PaymentStatus != PaymentStatus.Pending)
            return;

        await _opayoPaymentManager.LinkOrderAsync(order);

        // The order is linked first, and then the first transaction returned for it is taken as
        // the latest.
        var latest = (await _opayoPaymentManager.GetOrderTransactionsAsync(order)).FirstOrDefault();

        // The challenge route is chosen only for a ChallengePending row whose challenge was issued
        // within ChallengeFreshSeconds. For example, with a 600-second window a challenge issued 5
        // minutes ago goes to the challenge page, while one issued 15 minutes ago goes to the pay
        // page.
        var route = latest != null
                    && latest.Status == OpayoTransactionStatus.ChallengePending
                    && latest.ChallengeIssuedOnUtc.HasValue
                    && latest.ChallengeIssuedOnUtc.Value > DateTime.UtcNow.AddSeconds(-OpayoDefaults.ChallengeFreshSeconds)
                    ? OpayoDefaults.ChallengeRoute
                    : OpayoDefaults.PayRoute;

        // Both routes take the order GUID and use the current request's protocol.
        var redirectUrl = _nopUrlHelper.RouteUrl(route, new { orderGuid = order.OrderGuid }, _webHelper.GetCurrentRequestProtocol());

        if (_showDebugInfo)
            await DebugAsync($"Opayo checkout pending for order {order.Id} ({latest?.VendorTxCode}, {latest?.Status}); redirecting to {redirectUrl}");

        _httpContextAccessor.HttpContext.Response.Redirect(redirectUrl);
    }

    /// <summary>
    /// Hides the method when the settings are not configured or the cart is recurring. If that
    /// check throws, the error is logged and the method stays visible.
    /// </summary>
    public async Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart)
    {
        try
        {
            if (!_opayoPaymentManager.IsConfigured(_opayoPaymentSettings))
                return true;

            // A null or empty cart skips the recurring check.
            if (cart != null && cart.Count > 0 && await _shoppingCartService.ShoppingCartIsRecurringAsync(cart))
                return true;

            return false;
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync("Opayo: error while evaluating whether to hide the payment method - " + ex.Message, ex);
            return false;
        }
    }

    public async Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart)
    {
        // The configured fee is applied either as a fixed amount or as a percentage, according to
        // AdditionalFeePercentage.
        return await _orderTotalCalculationService.CalculatePaymentAdditionalFeeAsync(
            cart, _opayoPaymentSettings.AdditionalFee, _opayoPaymentSettings.AdditionalFeePercentage);
    }

    public async Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest)
    {
        // Capture, refund and void all return the manager's result unchanged.
        return await _opayoPaymentManager.CaptureAsync(capturePaymentRequest);
    }

    public async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
    {
        return await _opayoPaymentManager.RefundAsync(refundPaymentRequest);
    }

    public async Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest)
    {
        return await _opayoPaymentManager.VoidAsync(voidPaymentRequest);
    }

    public async Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest)
    {
        // A request with no initial order is a first payment and goes through the normal checkout
        // path. Later cycles of an existing recurring order are rejected with an error.
        if (processPaymentRequest.InitialOrder == null)
            return await ProcessPaymentAsync(processPaymentRequest);

        var result = new ProcessPaymentResult();
        result.AddError("Recurring payments are not supported by Opayo.");
        return result;
    }

    public Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest)
    {
        var result = new CancelRecurringPaymentResult();
        result.AddError("Recurring payments are not supported by Opayo.");
        return Task.FromResult(result);
    }

    public async Task<bool> CanRePostProcessPaymentAsync(Order order)
    {
        // A null order throws instead of being passed to the manager.
        ArgumentNullException.ThrowIfNull(order);
        return await _opayoPaymentManager.CanRePostAsync(order);
    }

    /// <summary>
    /// Checks run in a fixed order: licence, rendered-form marker, tokens, then billing address.
    /// Each of the first three can return early. A form posted without the marker produces no
    /// warnings.
    /// </summary>
    public async Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form)
    {
        var warnings = new List<string>();

        // The licence no longer allows payments: report its message.
        var note = await GetFormFailureNoteAsync();
        if (note != null)
        {
            warnings.Add(note);
            return warnings;
        }

        // Only a form that rendered the card fields is checked.
        if (Posted(form, OpayoDefaults.FormRenderedKey) != OpayoDefaults.MarkerValue)
            return warnings;

        // A missing or malformed identifier gives one localized token warning, and the billing
        // address is then not checked.
        if (!IsId(Posted(form, OpayoDefaults.CardIdentifierKey)) || !IsId(Posted(form, OpayoDefaults.MerchantSessionKeyKey)))
        {
            warnings.Add(await _localizationService.GetResourceAsync(OpayoDefaults.ResourceTokenValidation));
            return warnings;
        }

        // Check the customer's billing address before the charge is attempted.
        var customer = await _workContext.GetCurrentCustomerAsync();
        var billing = await _customerService.GetCustomerBillingAddressAsync(customer);
        // The manager returns null for a complete address; otherwise its warning is added.
        var incomplete = await _opayoPaymentManager.GetBillingAddressWarningAsync(billing);
        if (incomplete != null)
            warnings.Add(incomplete);

        return warnings;
    }

    /// <summary>
    /// Applies the same marker and identifier conditions as validation. If they fail, the request
    /// is returned with no card values, and ProcessPaymentAsync then leaves the payment Pending.
    /// </summary>
    public Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form)
    {
        var paymentInfo = new ProcessPaymentRequest();

        var cardIdentifier = Posted(form, OpayoDefaults.CardIdentifierKey);
        var merchantSessionKey = Posted(form, OpayoDefaults.MerchantSessionKeyKey);
        var rendered = Posted(form, OpayoDefaults.FormRenderedKey);
        if (rendered == OpayoDefaults.MarkerValue && IsId(cardIdentifier) && IsId(merchantSessionKey))
        {
            // Blank browser data becomes an empty string, and longer data is cut to
            // BrowserDataMaxLength. With a limit of 4000, for example, a 5000-character post keeps
            // its first 4000 characters.
            var browser = Posted(form, OpayoDefaults.BrowserDataKey) ?? string.Empty;
            if (browser.Length > OpayoDefaults.BrowserDataMaxLength)
                browser = browser.Substring(0, OpayoDefaults.BrowserDataMaxLength);

            paymentInfo.CustomValues.Add(new CustomValue(OpayoDefaults.CardIdentifierKey, cardIdentifier));
            paymentInfo.CustomValues.Add(new CustomValue(OpayoDefaults.MerchantSessionKeyKey, merchantSessionKey));
            paymentInfo.CustomValues.Add(new CustomValue(OpayoDefaults.BrowserDataKey, browser));
        }

        return Task.FromResult(paymentInfo);
    }

    public override string GetConfigurationPageUrl()
    {
        // The configuration URL is the store location followed by the plugin's configuration
        // route.
        return _webHelper.GetStoreLocation() + OpayoDefaults.ConfigurationRoute;
    }

    public Type GetPublicViewComponent()
    {
        return typeof(OpayoPaymentViewComponent);
    }

    public bool SupportCapture => true;

    public bool SupportPartiallyRefund => true;

    public bool SupportRefund => true;

    public bool SupportVoid => true;

    public RecurringPaymentType RecurringPaymentType => RecurringPaymentType.NotSupported;

    public PaymentMethodType PaymentMethodType => PaymentMethodType.Redirection;

    /// <summary>
    /// False means the payment-info step is shown, so the card form is rendered and posted.
    /// </summary>
    public bool SkipPaymentInfo => false;

    /// <summary>
    /// The licence message when the licence has expired; null when payments are allowed.
    /// </summary>
    private async Task<string> GetFormFailureNoteAsync()
    {
        LicenseStatus status;
        try
        {
            // An error while reading the status is logged and the status is treated as Registered,
            // so payments stay allowed. A failure in logging is also swallowed.
            status = await testDataPlugin.GetLicenseStatusAsync();
        }
        catch (Exception ex)
        {
            try
            {
                await _logger.ErrorAsync(ex.Message, ex);
            }
            catch
            {
            }

            status = LicenseStatus.Registered;
        }

        // Only Expired and TrialExpired block the form.
        if (status == LicenseStatus.Expired || status == LicenseStatus.TrialExpired)
            return await testDataPlugin.GetMessageAboutLicenceAsync();

        return null;
    }

    public async Task<string> GetPaymentMethodDescriptionAsync()
    {
        return await _localizationService.GetResourceAsync(OpayoDefaults.ResourcePaymentMethodDescription);
    }

    #endregion

    #region IWidgetPlugin

    public Task<IList<string>> GetWidgetZonesAsync()
    {
        // The plugin registers a single zone, the admin order details block.
        return Task.FromResult<IList<string>>(new List<string> { AdminWidgetZones.OrderDetailsBlock });
    }

    public Type GetWidgetViewComponent(string widgetZone)
    {
        // The same admin order component is returned for any zone.
        return typeof(OpayoAdminOrderViewComponent);
    }

    /// <summary>
    /// The order panel is drawn in the admin "Order details" zone; the plugin is kept out of the
    /// Widgets list.
    /// </summary>
    public bool HideInWidgetList => true;

    #endregion

    #region Installation

    /// <summary>
    /// Order of work: locale resources, default settings, the active payment list, the widget
    /// registration, the scheduled task, and finally the base install.
    /// </summary>
    public override async Task InstallAsync()
    {
        await InstallLocaleResources.InstallAsync();

        // New installs start in sandbox mode with the sandbox credentials filled in and the live
        // credentials empty.
        await _settingService.SaveSettingAsync(new OpayoPaymentSettings
        {
            UseSandbox = true,
            TestVendorName = OpayoDefaults.SandboxVendorName,
            TestIntegrationKey = OpayoDefaults.SandboxIntegrationKey,
            TestIntegrationPassword = OpayoDefaults.SandboxIntegrationPassword,
            TestBaseUrl = OpayoDefaults.SandboxBaseUrl,
            VendorName = string.Empty,
            IntegrationKey = string.Empty,
            IntegrationPassword = string.Empty,
            LiveBaseUrl = OpayoDefaults.LiveBaseUrl,
            DropInScriptUrl = OpayoDefaults.DropInScriptUrl,
            DropInScriptIntegrity = OpayoDefaults.DropInScriptIntegrity,
            TransactionType = OpayoTransactionType.Payment,
            Apply3DSecure = OpayoApply3DSecure.UseMSPSetting,
            ApplyAvsCvcCheck = OpayoApplyAvsCvcCheck.UseMSPSetting,
            VendorTxCodePrefix = string.Empty,
            PayInCustomerCurrency = true,
            AcceptedCurrencies = OpayoStoreContract.Currency,
            AdditionalFee = 0M,
            AdditionalFeePercentage = false,
            showDebugInfo = false,
            SerialNumber = string.Empty,
        });

        var paymentSettings = EngineContext.Current.Resolve<PaymentSettings>();
        // Added only when absent, so installing again does not duplicate the system name.
        if (!paymentSettings.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
        {
            paymentSettings.ActivePaymentMethodSystemNames.Add(PluginDescriptor.SystemName);
            await _settingService.SaveSettingAsync(paymentSettings);
        }

        await RegisterWidgetAsync();
        await InstallScheduleTaskAsync();
        await base.InstallAsync();
    }

    public override async Task UninstallAsync()
    {
        // Locale resources are removed by the given name prefix.
        await InstallLocaleResources.UnInstallAsync("MelveVo.Plugin.Payments.OpayoPayment.Admin");

        await _settingService.DeleteSettingAsync<OpayoPaymentSettings>();

        var paymentSettings = EngineContext.Current.Resolve<PaymentSettings>();
        if (paymentSettings.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
        {
            paymentSettings.ActivePaymentMethodSystemNames.Remove(PluginDescriptor.SystemName);
            await _settingService.SaveSettingAsync(paymentSettings);
        }

        // Unregisters the widget that RegisterWidgetAsync added.
        var widgetSettings = EngineContext.Current.Resolve<WidgetSettings>();
        if (widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
        {
            widgetSettings.ActiveWidgetSystemNames.Remove(PluginDescriptor.SystemName);
            await _settingService.SaveSettingAsync(widgetSettings);
        }

        // The task is found by its type and deleted only if it exists.
        var task = await _scheduleTaskService.GetTaskByTypeAsync(OpayoDefaults.TaskType);
        if (task != null)
            await _scheduleTaskService.DeleteTaskAsync(task);

        await base.UninstallAsync();
    }

    /// <summary>
    /// Refreshes locale resources and makes sure the task and widget exist. Both helpers skip work
    /// already done, and the stored settings are left unchanged.
    /// </summary>
    public override async Task UpdateAsync(string currentVersion, string targetVersion)
    {
        await InstallLocaleResources.UpdateAsync();
        await InstallScheduleTaskAsync();
        await RegisterWidgetAsync();
    }

    /// <summary>
    /// Registers the order panel as an active widget.
    /// </summary>
    private async Task RegisterWidgetAsync()
    {
        var widgetSettings = EngineContext.Current.Resolve<WidgetSettings>();
        // Saves the widget settings only when the name was actually added.
        if (!widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
        {
            widgetSettings.ActiveWidgetSystemNames.Add(PluginDescriptor.SystemName);
            await _settingService.SaveSettingAsync(widgetSettings);
        }
    }

    #region Helpers

    /// <summary>
    /// Adds the plugin's scheduled task when it does not exist yet.
    /// </summary>
    private async Task InstallScheduleTaskAsync()
    {
        var task = await _scheduleTaskService.GetTaskByTypeAsync(OpayoDefaults.TaskType);
        // The task is looked up by type, so repeated installs or updates add at most one.
        if (task == null)
        {
            await _scheduleTaskService.InsertTaskAsync(new ScheduleTask
            {
                Name = OpayoDefaults.TaskName,
                Seconds = OpayoDefaults.TaskSeconds,
                Type = OpayoDefaults.TaskType,
                Enabled = true,
                StopOnError = false,
            });
        }
    }

    #endregion

    #endregion
}
