/*
 * Serves the plugin's admin configuration page, plus admin actions for orders, the log file and
 * the trial. The GET Configure action loads the active store scope's settings and the global
 * (store 0) settings into a ConfigurationModel. When a store is selected, it also marks which
 * values that store overrides, and GetHintsAsync then adds dropdown lists, licence data and
 * warnings. The save action trims and validates the posted values, writes global and per-store
 * settings, clears the settings caches and re-renders through GET Configure. TestConnection checks
 * credentials taken from the unsaved form, and RefreshOrder asks the payment manager to update one
 * order before returning to its edit page.
 */
using MelveVo.Plugin.Payments.OpayoPayment.Domain;
using MelveVo.Plugin.Payments.OpayoPayment.Helpers;
using MelveVo.Plugin.Payments.OpayoPayment.Models;
using MelveVo.Plugin.Payments.OpayoPayment.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.OpayoPayment.Controllers;

public class OpayoPaymentSettingsController : BaseAdminController
{
    #region Constructor
    
    /// <summary>
    /// Prepended to every key read through GetResourceAsync, so a key such as
    /// "NotificationSandboxWarning" is looked up under this prefix.
    /// </summary>
    private const string LOCALE_PREFIX = "Admin.MelveVo.Plugin.Payments.OpayoPayment.";

    private readonly IOpayoPaymentManager _opayoPaymentManager;
    private readonly IOrderService _orderService;
    private readonly ISettingService _settingService;
    private readonly IStaticCacheManager _staticCacheManager;
    private readonly ICurrencyService _currencyService;
    private readonly ILocalizationService _localizationService;
    private readonly INotificationService _notificationService;
    private readonly IStoreContext _storeContext;
    private readonly IWorkContext _workContext;
    private readonly ILogger _logger;
    private readonly CurrencySettings _currencySettings;
    /// <summary>
    /// Captured once in the constructor from the injected settings, so a debug flag saved later by
    /// this instance is not reflected here; the save action therefore also checks the posted flag.
    /// </summary>
    private readonly bool _debugMode;
    private readonly TestDataPlugin _testDataPlugin;
    private readonly ZENDATRALogger _zendatraLogger;
    
    public OpayoPaymentSettingsController(
        IOpayoPaymentManager opayoPaymentManager,
        IOrderService orderService,
        ISettingService settingService,
        IStaticCacheManager staticCacheManager,
        ICurrencyService currencyService,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IStoreContext storeContext,
        IWorkContext workContext,
        ILogger logger,
        CurrencySettings currencySettings,
        OpayoPaymentSettings opayoPaymentSettings,
        TestDataPlugin testDataPlugin,
        ZENDATRALogger zendatraLogger)
    {
        _opayoPaymentManager = opayoPaymentManager;
        _orderService = orderService;
        _settingService = settingService;
        _staticCacheManager = staticCacheManager;
        _currencyService = currencyService;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _storeContext = storeContext;
        _workContext = workContext;
        _logger = logger;
        _currencySettings = currencySettings;
        // Only the bool is kept; the settings object itself is not stored in a field.
        _debugMode = opayoPaymentSettings.showDebugInfo;
        _testDataPlugin = testDataPlugin;
        _zendatraLogger = zendatraLogger;
    }
    
    #endregion
    
    #region Private methods

    /// <summary>
    /// Does nothing unless debug mode was on when the controller was built.
    /// </summary>
    private async Task LogDebugAsync(string message)
    {
        if (_debugMode)
            await _zendatraLogger.LogMessageAsync(message);
    }
    
    /// <summary>
    /// Reads a localized resource of the plugin by its key.
    /// </summary>
    private async Task<string> GetResourceAsync(string key)
    {
        // The full key is LOCALE_PREFIX followed by the given key.
        return await _localizationService.GetResourceAsync(LOCALE_PREFIX + key);
    }

    /// <summary>
    /// Builds the plugin-relative view path, so "Configure" becomes PluginLog.Folder +
    /// "/Views/Configure.cshtml".
    /// </summary>
    private string GetViewPath(string viewName)
    {
        return PluginLog.Folder + "/Views/" + viewName + ".cshtml";
    }

    /// <summary>
    /// A null or empty message from the licence check produces no notification; any other text is
    /// shown as an error.
    /// </summary>
    private async Task LogLicenceMessage()
    {
        string message = await _testDataPlugin.GetMessageAboutLicenceAsync();

        if (!string.IsNullOrEmpty(message))
            ErrorNotification(message);
    }

    /// <summary>
    /// The encode flag is passed through unchanged and defaults to true, so message text is
    /// HTML-encoded unless a caller opts out.
    /// </summary>
    private void ErrorNotification(string message, bool encode = true)
    {
        _notificationService.ErrorNotification(message, encode);
    }

    private void WarningNotification(string message, bool encode = true)
    {
        _notificationService.WarningNotification(message, encode);
    }

    private void SuccessNotification(string message, bool encode = true)
    {
        _notificationService.SuccessNotification(message, encode);
    }

    /// <summary>
    /// Sends the browser to the GET Configure action in the admin area; the log-file and trial
    /// actions use it to return to the settings page.
    /// </summary>
    private IActionResult RedirectToConfigure()
    {
        return RedirectToAction("Configure", "OpayoPaymentSettings",
            new { area = "admin" });
    }

    /// <summary>
    /// Returns the trimmed URL (optionally without trailing slashes), or null when
    /// it is missing or not an absolute HTTPS URL.
    /// </summary>
    private static string GetHttpsUrl(string url, bool trimTrailingSlash)
    {
        // Null becomes an empty string, which Uri.TryCreate rejects, so null or blank input always
        // yields null.
        string value = (url ?? "").Trim();

        // TrimEnd removes every trailing slash, not just one, so a value ending in "//" loses
        // both.
        if (trimTrailingSlash)
            value = value.TrimEnd('/');

        // Relative URLs and any scheme other than https, including plain http, are rejected with
        // null. The returned string is the trimmed text, not the normalized Uri.
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri uri) ||
            uri.Scheme != Uri.UriSchemeHttps)
            return null;

        return value;
    }
    
    /// <summary>
    /// Builds one select item per value of TEnum, in the order Enum.GetValues returns them. Each
    /// item's Value is the integer value and its Text comes from the resource
    /// "{resourceGroup}.{member name}" under the plugin prefix. Only the item whose integer equals
    /// selected is marked Selected; if no value matches, none is selected.
    /// </summary>
    private async Task<IList<SelectListItem>> GetEnumTypeCollectionAsync<TEnum>(
        string resourceGroup,
        int selected) where TEnum : struct, Enum
    {
        List<SelectListItem> items = new List<SelectListItem>();

        foreach (TEnum type in Enum.GetValues<TEnum>())
        {
            // The integer form is used both as the posted option value and for the selection
            // comparison, matching the int Id properties on the model.
            int itemId = Convert.ToInt32(type);

            items.Add(new SelectListItem
            {
                Value = itemId.ToString(),
                Text = await GetResourceAsync($"{resourceGroup}.{type}"),
                Selected = itemId == selected
            });
        }

        return items;
    }

    /// <summary>
    /// Fills the parts of the model that are not stored settings: dropdown lists, licence
    /// information and warnings. It must run after the model's Id properties are set, because the
    /// dropdown selection is derived from them. The warnings are computed from the stored settings
    /// passed in, not from the posted form values.
    /// </summary>
    private async Task GetHintsAsync(ConfigurationModel model, OpayoPaymentSettings settings, int storeScope)
    {
        // The view uses this scope to decide whether per-store override checkboxes apply.
        model.ActiveStoreScopeConfiguration = storeScope;

        model.TransactionTypeValues =
            await GetEnumTypeCollectionAsync<OpayoTransactionType>(
                "Enums.OpayoTransactionType",
                model.TransactionTypeId);
        
        model.Apply3DSecureValues =
            await GetEnumTypeCollectionAsync<OpayoApply3DSecure>(
                "Enums.OpayoApply3DSecure",
                model.Apply3DSecureId);
        
        model.ApplyAvsCvcCheckValues =
            await GetEnumTypeCollectionAsync<OpayoApplyAvsCvcCheck>(
                "Enums.OpayoApplyAvsCvcCheck",
                model.ApplyAvsCvcCheckId);
        
        // Information and license status
        model.LicenseStatus = await _testDataPlugin.GetLicenseStatusAsync();
        model.StoreUrl = await _testDataPlugin.GetStoreUrlAsync();
        model.TrialPeriodEnd = _testDataPlugin.GetTrialPeriodEnd();
        
        // Clearing first makes the list reflect only this call's checks, also when the model came
        // from a posted form.
        model.Warnings.Clear();
        
        if (settings.UseSandbox)
            model.Warnings.Add(
                await GetResourceAsync("NotificationSandboxWarning"));
        
        // The production credentials are checked even when sandbox mode is on, so the warning
        // still appears while testing.
        if (!_opayoPaymentManager.GetCredentials(settings, isTest: false).IsComplete)
            model.Warnings.Add(
                await GetResourceAsync("NotificationProductionCredentialsWarning"));
        
        // Payment settings are loaded for the same store scope as the plugin settings, so the
        // activation and reposting warnings match the store being edited.
        PaymentSettings paymentSettings =
            await _settingService.LoadSettingAsync<PaymentSettings>(storeScope);
        
        // The system-name comparison ignores case.
        if (!paymentSettings.ActivePaymentMethodSystemNames.Contains(PluginLog.SystemName,
            StringComparer.OrdinalIgnoreCase))
            model.Warnings.Add(
                await GetResourceAsync("NotificationInactivePluginWarning"));
        
        if (!paymentSettings.AllowRePostingPayments)
            model.Warnings.Add(
                await GetResourceAsync("NotificationReorderingWarning"));
        
        if (paymentSettings.SkipPaymentInfoStepForRedirectionPaymentMethods)
            model.Warnings.Add(
                await GetResourceAsync("NotificationSkipPaymentInfoStepWarning"));

        // If the primary currency id does not resolve to a currency, the currency warning is
        // skipped rather than failing.
        Currency primaryCurrency =
            await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);

        // The resource text is a format string that receives the currency code as its first
        // argument.
        if (primaryCurrency != null &&
            !OpayoCurrencyHelper.IsAccepted(primaryCurrency.CurrencyCode, settings.AcceptedCurrencies))
            model.Warnings.Add(
                string.Format(await GetResourceAsync("NotificationPrimaryCurrencyWarning"), primaryCurrency.CurrencyCode));
    }
    #endregion
    
    #region Methods
    
    /// <summary>
    /// Configure administration panel
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
    public async Task<IActionResult> Configure()
    {
        // Runs before any resource is read in this request, so the lookups below see the result of
        // the update.
        await InstallLocaleResources.UpdateAsync();

        // A scope of 0 means all stores; any other value is the id of the store being edited.
        int storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        OpayoPaymentSettings settings = await _settingService.LoadSettingAsync<OpayoPaymentSettings>(storeScope);
        // The debug flag and serial number are read from store 0 because the save action writes
        // them only there, whatever scope is active.
        OpayoPaymentSettings globalSettings = await _settingService.LoadSettingAsync<OpayoPaymentSettings>(0);

        ConfigurationModel model = new()
        {
            UseSandbox = settings.UseSandbox,
            
            TestVendorName = settings.TestVendorName,
            TestIntegrationKey = settings.TestIntegrationKey,
            TestIntegrationPassword = settings.TestIntegrationPassword,
            TestBaseUrl = settings.TestBaseUrl,
            
            VendorName = settings.VendorName,
            IntegrationKey = settings.IntegrationKey,
            IntegrationPassword = settings.IntegrationPassword,
            LiveBaseUrl = settings.LiveBaseUrl,

            DropInScriptUrl = settings.DropInScriptUrl,
            DropInScriptIntegrity = settings.DropInScriptIntegrity,

            TransactionTypeId = (int)settings.TransactionType,

            Apply3DSecureId = (int)settings.Apply3DSecure,

            ApplyAvsCvcCheckId = (int)settings.ApplyAvsCvcCheck,

            VendorTxCodePrefix = settings.VendorTxCodePrefix,

            PayInCustomerCurrency = settings.PayInCustomerCurrency,
            AcceptedCurrencies = settings.AcceptedCurrencies,

            AdditionalFee = settings.AdditionalFee,
            AdditionalFeePercentage = settings.AdditionalFeePercentage,

            showDebugInfo = globalSettings.showDebugInfo,
            SerialNumber = globalSettings.SerialNumber
        };

        // Override flags are set only for a specific store; in the all-stores scope they keep
        // their default of false.
        if (storeScope > 0)
        {
            // SettingExistsAsync reports whether a store-specific value exists for the property,
            // which the view shows as the override checkbox state.
            model.UseSandbox_OverrideForStore = await _settingService.SettingExistsAsync(
                settings,
                x => x.UseSandbox,
                storeScope);

            model.TestVendorName_OverrideForStore = await _settingService.SettingExistsAsync(
                settings,
                x => x.TestVendorName,
                storeScope);
            model.TestIntegrationKey_OverrideForStore = await _settingService.SettingExistsAsync(
                settings,
                x => x.TestIntegrationKey,
                storeScope);
            model.TestIntegrationPassword_OverrideForStore = await _settingService.SettingExistsAsync(
                settings,
                x => x.TestIntegrationPassword,
                storeScope);
            model.TestBaseUrl_OverrideForStore = await _settingService.SettingExistsAsync(
                settings,
                x => x.TestBaseUrl,
                storeScope);

            model.VendorName_OverrideForStore = await _settingService.SettingExistsAsync(
                settings,
                x => x.VendorName,
                storeScope);
            model.IntegrationKey_OverrideForStore = await _settingService.SettingExistsAsync(
                settings,
                x => x.IntegrationKey,
                storeScope);
            model.IntegrationPassword_OverrideForStore = await _settingService.SettingExistsAsync(
                settings,
                x => x.IntegrationPassword,
                storeScope);
            model.LiveBaseUrl_OverrideForStore = await _settingService.SettingExistsAsync(
                settings,
                x => x.LiveBaseUrl,
                storeScope);

            model.DropInScriptUrl_OverrideForStore = await _settingService.SettingExistsAsync(
                settings,
                x => x.DropInScriptUrl,
                storeScope);
            model.DropInScriptIntegrity_OverrideForStore = await _settingService.SettingExistsAsync(
                settings,
                x => x.DropInScriptIntegrity,
                storeScope);

            model.TransactionTypeId_OverrideForStore = await _settingService.SettingExistsAsync(
                settings,
                x => x.TransactionType,
                storeScope);

            model.Apply3DSecureId_OverrideForStore = await _settingService.SettingExistsAsync(
                settings,
                x => x.Apply3DSecure,
                storeScope);
            
            model.ApplyAvsCvcCheckId_OverrideForStore = await _settingService.SettingExistsAsync(
                settings,
                x => x.ApplyAvsCvcCheck,
                storeScope);

            model.VendorTxCodePrefix_OverrideForStore = await _settingService.SettingExistsAsync(
                settings,
                x => x.VendorTxCodePrefix,
                storeScope);

            model.PayInCustomerCurrency_OverrideForStore = await _settingService.SettingExistsAsync(
                settings,
                x => x.PayInCustomerCurrency,
                storeScope);

            model.AcceptedCurrencies_OverrideForStore = await _settingService.SettingExistsAsync(
                settings,
                x => x.AcceptedCurrencies,
                storeScope);

            model.AdditionalFee_OverrideForStore = await _settingService.SettingExistsAsync(
                settings,
                x => x.AdditionalFee,
                storeScope);

            model.AdditionalFeePercentage_OverrideForStore = await _settingService.SettingExistsAsync(
                settings,
                x => x.AdditionalFeePercentage,
                storeScope);
        }

        // Errors collected by _testDataPlugin are shown one notification per message before the
        // page renders.
        if (_testDataPlugin.HasErrors())
        {
            foreach (string errorMessage in _testDataPlugin.GetErrors())
                ErrorNotification(errorMessage);
        }

        await LogLicenceMessage();

        // Called last, after the Id fields are set, because the dropdown selection depends on
        // them.
        await GetHintsAsync(model, settings, storeScope);

        return View(GetViewPath("Configure"), model);
    }

    /// <summary>
    /// Save action in Configuration panel
    /// </summary>
    [HttpPost]
    [FormValueRequired("save")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
    public async Task<IActionResult> Configure(ConfigurationModel model)
    {
        // An invalid model re-renders from the stored settings rather than from the posted values.
        if (!ModelState.IsValid)
            return await Configure();

        int storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        // The loaded settings act as the base, so any field rejected below keeps its stored value.
        OpayoPaymentSettings settings = await _settingService.LoadSettingAsync<OpayoPaymentSettings>(storeScope);
        OpayoPaymentSettings globalSettings = await _settingService.LoadSettingAsync<OpayoPaymentSettings>(0);

        settings.UseSandbox = model.UseSandbox;
        // Null becomes empty, and the trimmed name is cut to OpayoDefaults.VendorNameMaxLength.
        settings.TestVendorName = OpayoTextHelper.Cut((model.TestVendorName ?? "").Trim(),
            OpayoDefaults.VendorNameMaxLength);
        // Keys and passwords are only trimmed; null is stored as an empty string.
        settings.TestIntegrationKey = (model.TestIntegrationKey ?? "").Trim();
        settings.TestIntegrationPassword = (model.TestIntegrationPassword ?? "").Trim();
        settings.VendorName = OpayoTextHelper.Cut((model.VendorName ?? "").Trim(),
            OpayoDefaults.VendorNameMaxLength);
        settings.IntegrationKey = (model.IntegrationKey ?? "").Trim();
        settings.IntegrationPassword = (model.IntegrationPassword ?? "").Trim();

        // An invalid URL leaves the stored value in place and shows a warning; the rest of the
        // save still goes ahead.
        string testUrl = GetHttpsUrl(model.TestBaseUrl, trimTrailingSlash: true);
        if (testUrl != null)
            settings.TestBaseUrl = testUrl;
        else
            WarningNotification(
                string.Format(await GetResourceAsync("InvalidUrlNotification"), await GetResourceAsync("OpayoTestBaseUrlName")));
        
        string liveUrl = GetHttpsUrl(model.LiveBaseUrl, trimTrailingSlash: true);
        if (liveUrl != null)
            settings.LiveBaseUrl = liveUrl;
        else
            WarningNotification(string.Format(
                await GetResourceAsync("InvalidUrlNotification"), await GetResourceAsync("OpayoLiveBaseUrlName")));

        // The drop-in script URL keeps its trailing slashes.
        string dropInScriptUrl = GetHttpsUrl(model.DropInScriptUrl, trimTrailingSlash: false);
        if (dropInScriptUrl != null)
            settings.DropInScriptUrl = dropInScriptUrl;
        else
            WarningNotification(string.Format(
                await GetResourceAsync("InvalidUrlNotification"), await GetResourceAsync("OpayoDropInScriptUrlName")));

        settings.DropInScriptIntegrity = (model.DropInScriptIntegrity ?? "").Trim();

        // An id that is not a defined member falls back to default, the enum value 0, instead of
        // storing an undefined value.
        settings.TransactionType = Enum.IsDefined(typeof(OpayoTransactionType),
                model.TransactionTypeId) ? (OpayoTransactionType)model.TransactionTypeId
            : default;

        settings.Apply3DSecure = Enum.IsDefined(typeof(OpayoApply3DSecure),
                model.Apply3DSecureId) ? (OpayoApply3DSecure)model.Apply3DSecureId
            : default;

        settings.ApplyAvsCvcCheck = Enum.IsDefined(typeof(OpayoApplyAvsCvcCheck),
                model.ApplyAvsCvcCheckId) ? (OpayoApplyAvsCvcCheck)model.ApplyAvsCvcCheckId
            : default;

        // A prefix that OpayoReference.IsValidPrefix rejects keeps the stored prefix and shows a
        // warning.
        string prefix = (model.VendorTxCodePrefix ?? "").Trim();

        if (OpayoReference.IsValidPrefix(prefix))
            settings.VendorTxCodePrefix = prefix;
        else
            WarningNotification(await GetResourceAsync("InvalidVendorTxCodePrefixNotification"));

        settings.PayInCustomerCurrency = model.PayInCustomerCurrency;
        // The accepted-currency list is stored in the form produced by
        // OpayoCurrencyHelper.NormalizeCodes.
        settings.AcceptedCurrencies =
            OpayoCurrencyHelper.NormalizeCodes(model.AcceptedCurrencies);

        settings.AdditionalFee = model.AdditionalFee;

        settings.AdditionalFeePercentage = model.AdditionalFeePercentage;

        // These two properties go only to the global settings object, so they apply to all stores.
        globalSettings.showDebugInfo = model.showDebugInfo;

        // A null or empty serial number is stored as an empty string; anything else is trimmed.
        globalSettings.SerialNumber = string.IsNullOrEmpty(model.SerialNumber) ? "" : model.SerialNumber.Trim();

        // Saved with store 0 and without clearing the cache; the cache is cleared once after all
        // saves.
        await _settingService.SaveSettingAsync(globalSettings, x => x.showDebugInfo, 0, false);
        await _settingService.SaveSettingAsync(globalSettings, x => x.SerialNumber, 0, false);

        // For a specific store, SaveSettingOverridablePerStoreAsync stores the value when its
        // override flag is set and removes the store-specific value when it is not. In the
        // all-stores scope it always stores the value.
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.UseSandbox,
            model.UseSandbox_OverrideForStore, storeScope, false);

        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.TestVendorName,
            model.TestVendorName_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.TestIntegrationKey,
            model.TestIntegrationKey_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.TestIntegrationPassword,
            model.TestIntegrationPassword_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.TestBaseUrl,
            model.TestBaseUrl_OverrideForStore, storeScope, false);

        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.VendorName,
            model.VendorName_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.IntegrationKey,
            model.IntegrationKey_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.IntegrationPassword,
            model.IntegrationPassword_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.LiveBaseUrl,
            model.LiveBaseUrl_OverrideForStore, storeScope, false);

        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.DropInScriptUrl,
            model.DropInScriptUrl_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.DropInScriptIntegrity,
            model.DropInScriptIntegrity_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.TransactionType,
            model.TransactionTypeId_OverrideForStore, storeScope, false);

        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.Apply3DSecure,
            model.Apply3DSecureId_OverrideForStore, storeScope, false);

        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ApplyAvsCvcCheck,
            model.ApplyAvsCvcCheckId_OverrideForStore, storeScope, false);

        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.VendorTxCodePrefix,
            model.VendorTxCodePrefix_OverrideForStore, storeScope, false);

        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.PayInCustomerCurrency,
            model.PayInCustomerCurrency_OverrideForStore, storeScope, false);

        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.AcceptedCurrencies,
            model.AcceptedCurrencies_OverrideForStore, storeScope, false);

        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.AdditionalFee,
            model.AdditionalFee_OverrideForStore, storeScope, false);

        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.AdditionalFeePercentage,
            model.AdditionalFeePercentage_OverrideForStore, storeScope, false);

        // Required because every save above passed false for clearing the cache; the static
        // all-settings dictionary is removed as well.
        await _settingService.ClearCacheAsync();
        await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);

        // Called after the settings are saved, so the refresh sees the new serial number and
        // settings.
        await _testDataPlugin.RefreshRegisterAsync();

        // Logs when debug was on at construction or has just been switched on. The integration
        // keys are masked, and the passwords and script integrity value are not written.
        if (_debugMode || model.showDebugInfo)
            await _zendatraLogger.LogMessageAsync(
                $"Log settings (store {storeScope}):\r\n" +
                $"UseSandbox: {settings.UseSandbox}\r\n" +
                $"TestVendorName: {settings.TestVendorName}\r\n" +
                $"TestIntegrationKey: {OpayoTextHelper.Mask(settings.TestIntegrationKey)}\r\n" +
                $"TestBaseUrl: {settings.TestBaseUrl}\r\n" +
                $"VendorName: {settings.VendorName}\r\n" +
                $"IntegrationKey: {OpayoTextHelper.Mask(settings.IntegrationKey)}\r\n" +
                $"LiveBaseUrl: {settings.LiveBaseUrl}\r\n" +
                $"DropInScriptUrl: {settings.DropInScriptUrl}\r\n" +
                $"TransactionType: {settings.TransactionType}\r\n" +
                $"Apply3DSecure: {settings.Apply3DSecure}\r\n" +
                $"ApplyAvsCvcCheck: {settings.ApplyAvsCvcCheck}\r\n" +
                $"VendorTxCodePrefix: {settings.VendorTxCodePrefix}\r\n" +
                $"PayInCustomerCurrency: {settings.PayInCustomerCurrency}\r\n" +
                $"AcceptedCurrencies: {settings.AcceptedCurrencies}");

        // Uses the platform's shared "saved" resource, not one under the plugin prefix.
        SuccessNotification(await _localizationService.GetResourceAsync("Admin.Plugins.Saved"));

        // Re-renders through GET Configure, so the page shows the values as stored, including
        // fields that were rejected and left unchanged.
        return await Configure();
    }

    /// <summary>
    /// Test connection action in Configuration panel, using the supplied (unsaved)
    /// credentials.
    /// </summary>
    [HttpPost]
    [ActionName("Configure")]
    [FormValueRequired("test")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
    public async Task<IActionResult> TestConnection(ConfigurationModel model)
    {
        // The stored settings are loaded only for GetHintsAsync; the connection test itself uses
        // the form values.
        int storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        OpayoPaymentSettings settings = await _settingService.LoadSettingAsync<OpayoPaymentSettings>(storeScope);

        // The form's sandbox choice picks the test or live fields, taken as posted and not saved.
        // An invalid URL becomes a null BaseUrl and is passed on as null, and null names or keys
        // stay null.
        OpayoCredentials credentials = model.UseSandbox
            ? new OpayoCredentials
            {
                BaseUrl = GetHttpsUrl(model.TestBaseUrl, trimTrailingSlash: true),
                VendorName = model.TestVendorName?.Trim(),
                IntegrationKey = model.TestIntegrationKey?.Trim(),
                IntegrationPassword = model.TestIntegrationPassword?.Trim(),
                IsTest = true
            }
            : new OpayoCredentials
            {
                BaseUrl = GetHttpsUrl(model.LiveBaseUrl, trimTrailingSlash: true),
                VendorName = model.VendorName?.Trim(),
                IntegrationKey = model.IntegrationKey?.Trim(),
                IntegrationPassword = model.IntegrationPassword?.Trim(),
                IsTest = false
            };

        // Any exception from the test is logged with the exception and reported to the admin, so
        // the page still renders.
        try
        {
            (bool success, string message) = await _opayoPaymentManager.TestConnectionAsync(credentials);

            if (success)
                SuccessNotification(message);
            else
                ErrorNotification(message);

            // The inner LogDebugAsync checks the same flag again.
            if (_debugMode)
                await LogDebugAsync(
                    $"TestConnection - mode: {credentials.Mode}, vendor: {credentials.VendorName}, url: {credentials.BaseUrl}\r\nresult: {message}");
        }
        catch (Exception exc)
        {
            await _logger.ErrorAsync("Opayo - Test connection error: " + exc.Message, exc);
            // The resource format receives the credentials' mode first and the exception message
            // second.
            ErrorNotification(string.Format(await GetResourceAsync("TestConnectionErrorNotification"),
                credentials.Mode, exc.Message));
        }

        // The posted model is returned to the view, so unsaved input stays on the page while the
        // dropdowns and warnings are rebuilt.
        await GetHintsAsync(model, settings, storeScope);

        return View(GetViewPath("Configure"), model);
    }

    /// <summary>
    /// Refresh order information from Opayo.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Orders.ORDERS_CREATE_EDIT_DELETE)]
    public async Task<IActionResult> RefreshOrder(int id)
    {
        // A user linked to a vendor is sent back to the order edit page without a refresh being
        // attempted.
        if (await _workContext.GetCurrentVendorAsync() != null)
            return RedirectToAction("Edit", "Order", new { area = "admin", id });
        
        var order = await _orderService.GetOrderByIdAsync(id);
        
        // Missing or soft-deleted orders go to the order list, because there is no edit page to
        // return to.
        if (order == null || order.Deleted)
            return RedirectToAction("List", "Order", new { area = "admin" });

        try
        {
            (bool success, IList<string> messages) =
                await _opayoPaymentManager.RefreshOrderAsync(order);

            // All returned messages become one notification, separated by CRLF; an empty list
            // gives an empty text.
            string text = string.Join("\r\n", messages);

            if (success)
                SuccessNotification(text);
            else
                ErrorNotification(text);
        }
        catch (Exception exc)
        {
            // Failures are logged with the order id and shown with the exception message, and the
            // action still returns to the order's edit page.
            await _logger.ErrorAsync($"Opayo - Refresh order #{id} error: {exc.Message}", exc);
            ErrorNotification(string.Format(await GetResourceAsync("RefreshAction.ErrorNotification"), exc.Message));
        }

        // Reached after success, failure or exception, always returning to the same order.
        return RedirectToAction("Edit", "Order", new { area = "admin", id });
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
    public IActionResult ClearLogFile()
    {
        // Clears the log file, then returns to the settings page.
        _zendatraLogger.ClearLogFile();

        return RedirectToConfigure();
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
    public async Task<IActionResult> GetLogFile()
    {
        // A null result means there is no file to send, and the admin is taken back to the
        // settings page instead.
        byte[] data = await _zendatraLogger.ReadAllBytesAsync();

        // The download name is the file name of the log path, served as plain text.
        if (data != null)
            return File(data, "text/plain", Path.GetFileName(_zendatraLogger.GetLogFilePath()));

        return RedirectToConfigure();
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
    public async Task<IActionResult> ExtendTrial()
    {
        // On failure the debug text is logged only in debug mode, and any collected errors are
        // shown as notifications. When the renewal returns false without collected errors, no
        // notification is shown.
        if (!await _testDataPlugin.RenewTrialPeriodAsync())
        {
            await LogDebugAsync(_testDataPlugin.GetDebug());

            if (_testDataPlugin.HasErrors())
            {
                foreach (string errorMessage in _testDataPlugin.GetErrors())
                    ErrorNotification(errorMessage);
            }
        }
        else
            SuccessNotification("SuccessMessage");

        // Every outcome returns to the settings page, where GET Configure shows the updated
        // licence and trial information.
        return RedirectToConfigure();
    }

    #endregion
}
