/*
 * Works out Opayo charges for checkout requests and placed orders, checks billing addresses, and
 * creates merchant session keys for a store. Settings come from the caller, are loaded by store
 * id, or fall back to the injected settings. Credentials are then picked by the UseSandbox flag.
 * Both charge paths resolve a customer currency and an exchange rate against the primary currency,
 * then pass them to BuildChargeAsync. Session key failures from the API client come back as a
 * localized error in the result tuple instead of being thrown. Debug logging is switched on once,
 * at construction, from the injected settings.
 */
using MelveVo.Plugin.Payments.OpayoPayment.Domain;
using MelveVo.Plugin.Payments.OpayoPayment.Domain.Api;
using MelveVo.Plugin.Payments.OpayoPayment.Helpers;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using System.Security.Cryptography;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Payments.OpayoPayment.Services;

/// <summary>
/// Implements <see cref="IOpayoPaymentManager"/>: settings, charge calculation, billing address checks
/// and merchant session key creation against the Opayo Pay-API.
/// </summary>
public partial class OpayoPaymentManager : IOpayoPaymentManager
{
    #region Constants

    /// <summary>
    /// Prefix for locale resource keys of this plugin
    /// </summary>
    private const string PLUGIN_PREFIX = "MelveVo.Plugin.Payments.OpayoPayment.";

    /// <summary>
    /// Prefix for locale resource keys used in the admin area
    /// </summary>
    private const string ADMIN_PLUGIN_PREFIX = "Admin.MelveVo.Plugin.Payments.OpayoPayment.";

    #endregion

    #region Fields

    private readonly IOpayoApiClient _apiClient;
    private readonly IOpayoTransactionService _transactionService;
    private readonly IAddressService _addressService;
    private readonly ICountryService _countryService;
    private readonly IStateProvinceService _stateProvinceService;
    private readonly ICustomerService _customerService;
    private readonly IOrderService _orderService;
    private readonly ICurrencyService _currencyService;
    private readonly IPriceCalculationService _priceCalculationService;
    private readonly IOrderProcessingService _orderProcessingService;
    private readonly ISettingService _settingService;
    private readonly ILocalizationService _localizationService;
    private readonly IStaticCacheManager _staticCacheManager;
    private readonly IStoreService _storeService;
    private readonly IStoreMappingService _storeMappingService;
    private readonly IWorkContext _workContext;
    private readonly IWebHelper _webHelper;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ILogger _logger;
    private readonly CurrencySettings _currencySettings;
    private readonly ShoppingCartSettings _shoppingCartSettings;
    /// <summary>
    /// Used whenever IsConfigured or GetCredentials receive null settings.
    /// </summary>
    private readonly OpayoPaymentSettings _settings;
    private readonly bool _showDebug;
    private readonly ZENDATRALogger _zendatraLogger;

    /// <summary>Polling cap in milliseconds.</summary>
    private const int CHALLENGE_POLL_MAX_MS = 30_000;

    #endregion

    #region Ctor

    /// <summary>
    /// The debug flag is read here from the injected settings, so settings loaded later for a
    /// particular store do not change whether debug lines are written.
    /// </summary>
    public OpayoPaymentManager(IOpayoApiClient apiClient,
        IOpayoTransactionService transactionService,
        IAddressService addressService,
        ICountryService countryService,
        IStateProvinceService stateProvinceService,
        ICustomerService customerService,
        IOrderService orderService,
        ICurrencyService currencyService,
        IPriceCalculationService priceCalculationService,
        IOrderProcessingService orderProcessingService,
        ISettingService settingService,
        ILocalizationService localizationService,
        IStaticCacheManager staticCacheManager,
        IStoreService storeService,
        IStoreMappingService storeMappingService,
        IWorkContext workContext,
        IWebHelper webHelper,
        IHttpContextAccessor httpContextAccessor,
        ILogger logger,
        CurrencySettings currencySettings,
        ShoppingCartSettings shoppingCartSettings,
        OpayoPaymentSettings opayoPaymentSettings,
        ZENDATRALogger zendatraLogger)
    {
        _apiClient = apiClient;
        _transactionService = transactionService;
        _addressService = addressService;
        _countryService = countryService;
        _stateProvinceService = stateProvinceService;
        _customerService = customerService;
        _orderService = orderService;
        _currencyService = currencyService;
        _priceCalculationService = priceCalculationService;
        _orderProcessingService = orderProcessingService;
        _settingService = settingService;
        _localizationService = localizationService;
        _staticCacheManager = staticCacheManager;
        _storeService = storeService;
        _storeMappingService = storeMappingService;
        _workContext = workContext;
        _webHelper = webHelper;
        _httpContextAccessor = httpContextAccessor;
        _logger = logger;
        _currencySettings = currencySettings;
        _shoppingCartSettings = shoppingCartSettings;
        _showDebug = opayoPaymentSettings.showDebugInfo;
        _settings = opayoPaymentSettings;
        _zendatraLogger = zendatraLogger;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Used only to build readable amounts for debug log text.
    /// </summary>
    private static string FormatAmount(long amountMinor, int exponent, string currencyCode)
    {
        return OpayoTextHelper.Amount(amountMinor, exponent, currencyCode);
    }

    private static string GetModeLabel(OpayoTransaction transaction)
    {
        return transaction.IsTest ? "" : "";
    }

    /// <summary>
    /// Null when there is no current HTTP context, for example outside a request, which makes
    /// GetRequestHeader return null.
    /// </summary>
    private HttpRequest CurrentRequest => _httpContextAccessor.HttpContext?.Request;

    private string GetRequestHeader(string name)
    {
        var request = CurrentRequest;
        if (request == null)
            return null;

        // A missing header yields empty StringValues, so ToString gives an empty string; several
        // values are joined with commas.
        var value = request.Headers[name].ToString();
        // Blank values become null, so callers only need to check for null.
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    private string BuildNotificationUrl(OpayoTransaction transaction)
    {
        var storeLocation = _webHelper.GetStoreLocation();
        if (!storeLocation.EndsWith('/'))
            storeLocation += "";

        // The full URL, including the token query, is passed through OpayoTextHelper.Cut with
        // OpayoDefaults.NotificationUrlMaxLength as the limit.
        return OpayoTextHelper.Cut(storeLocation + OpayoDefaults.ThreeDSNotifyUrl + "?token=" + transaction.Token, OpayoDefaults.NotificationUrlMaxLength);
    }

    #endregion

    #region Settings

    /// <summary>
    /// Loads the Opayo settings for the given store.
    /// </summary>
    public virtual async Task<OpayoPaymentSettings> LoadSettingsAsync(int storeId)
    {
        return await _settingService.LoadSettingAsync<OpayoPaymentSettings>(storeId);
    }

    /// <summary>
    /// Whether the credentials for the active mode are complete.
    /// </summary>
    public virtual bool IsConfigured(OpayoPaymentSettings settings)
    {
        // The mode comes from UseSandbox, so a store in sandbox mode only needs complete test
        // credentials to count as configured.
        settings ??= _settings;
        // Completeness is judged by OpayoCredentials.IsComplete on the trimmed values built below.
        return GetCredentials(settings, settings.UseSandbox).IsComplete;
    }

    /// <summary>
    /// Resolves the credentials for the requested mode.
    /// </summary>
    public virtual OpayoCredentials GetCredentials(OpayoPaymentSettings settings, bool isTest)
    {
        settings ??= _settings;

        // Only BaseUrl is forced to non-null. It is trimmed and loses trailing slashes, so " base/
        // " becomes "base". Unset vendor, key and password stay null.
        return isTest
            ? new OpayoCredentials
            {
                BaseUrl = (settings.TestBaseUrl ?? string.Empty).Trim().TrimEnd('/'),
                VendorName = settings.TestVendorName?.Trim(),
                IntegrationKey = settings.TestIntegrationKey?.Trim(),
                IntegrationPassword = settings.TestIntegrationPassword?.Trim(),
                IsTest = true
            }
            : new OpayoCredentials
            {
                BaseUrl = (settings.LiveBaseUrl ?? string.Empty).Trim().TrimEnd('/'),
                VendorName = settings.VendorName?.Trim(),
                IntegrationKey = settings.IntegrationKey?.Trim(),
                IntegrationPassword = settings.IntegrationPassword?.Trim(),
                IsTest = false
            };
    }

    /// <summary>
    /// Opayo's MyOpayo back-office — Sandbox for test, Live otherwise.
    /// </summary>
    public virtual string GetMyOpayoUrl(bool isTest)
    {
        return isTest ? OpayoDefaults.MyOpayoSandboxUrl : OpayoDefaults.MyOpayoLiveUrl;
    }

    #endregion

    #region Charges

    /// <summary>
    /// Calculates the charge for a checkout payment request.
    /// </summary>
    public virtual async Task<OpayoCharge> GetCheckoutChargeAsync(ProcessPaymentRequest processPaymentRequest, OpayoPaymentSettings settings)
    {
        ArgumentNullException.ThrowIfNull(processPaymentRequest);

        // When no settings are supplied, those of the request's store are loaded.
        settings ??= await LoadSettingsAsync(processPaymentRequest.StoreId);

        var customer = await _customerService.GetCustomerByIdAsync(processPaymentRequest.CustomerId);
        var primary = await GetDefaultCurrencyAsync();

        // With no customer the lookup uses id 0. Whatever it returns must be non-null, published
        // and mapped to the current store before it is used.
        var chosenCurrency = await _currencyService.GetCurrencyByIdAsync(customer?.CurrencyId ?? 0);
        var authorized = chosenCurrency != null && chosenCurrency.Published;
        if (authorized)
            authorized = await _storeMappingService.AuthorizeAsync(chosenCurrency);

        // Otherwise the work context's working currency is used.
        var customerCurrency = authorized ? chosenCurrency : await _workContext.GetWorkingCurrencyAsync();

        // The rate is relative to the primary currency. A customer rate of 1.2 against a primary
        // rate of 1.0 gives 1.2; 1.0 against 0.5 gives 2.0. A missing currency or a zero primary
        // rate gives 1, which avoids dividing by zero.
        var rate = customerCurrency != null && primary != null && primary.Rate != decimal.Zero
            ? customerCurrency.Rate / primary.Rate
            : decimal.One;

        // BuildChargeAsync gets the raw order total plus both currencies and the rate; the
        // resulting charge carries AmountMinor, Exponent and CurrencyCode.
        var charge = await BuildChargeAsync(processPaymentRequest.OrderTotal, settings, customerCurrency, rate, primary);

        // The values are joined with no separators between them.
        if (_showDebug)
            await InsertLogAsync($"{processPaymentRequest.OrderGuid}{processPaymentRequest.OrderTotal}{customerCurrency?.CurrencyCode}{rate}{settings.PayInCustomerCurrency}{FormatAmount(charge.AmountMinor, charge.Exponent, charge.CurrencyCode)}");

        return charge;
    }

    /// <summary>
    /// Calculates the charge for an existing order.
    /// </summary>
    public virtual async Task<OpayoCharge> GetOrderChargeAsync(Order order, OpayoPaymentSettings settings)
    {
        ArgumentNullException.ThrowIfNull(order);

        settings ??= await LoadSettingsAsync(order.StoreId);

        var primary = await GetDefaultCurrencyAsync();
        // A blank currency code gives a null customer currency. The rate is the one stored on the
        // order, so later rate changes do not alter this charge.
        var customerCurrency = string.IsNullOrWhiteSpace(order.CustomerCurrencyCode)
            ? null
            : await _currencyService.GetCurrencyByCodeAsync(order.CustomerCurrencyCode);

        var charge = await BuildChargeAsync(order.OrderTotal, settings, customerCurrency, order.CurrencyRate, primary);

        if (_showDebug)
            await InsertLogAsync($"{order.Id}{order.OrderTotal}{order.CustomerCurrencyCode}{order.CurrencyRate}{settings.PayInCustomerCurrency}{FormatAmount(charge.AmountMinor, charge.Exponent, charge.CurrencyCode)}");

        return charge;
    }

    #endregion

    #region Addresses

    /// <summary>
    /// Returns a warning listing the missing billing address fields, or null when the address is usable.
    /// </summary>
    public virtual async Task<string> GetBillingAddressWarningAsync(Address address)
    {
        // The format string has a placeholder that both the null-address message and the field
        // list fill.
        var format = await GetLocalizedAsync("");

        // A null address is reported as a single missing item rather than field by field.
        if (address == null)
            return string.Format(format, await GetLocalizedAsync(""));

        var fields = new List<string>();

        if (string.IsNullOrWhiteSpace(address.Address1))
            fields.Add(await GetLocalizedAsync(""));

        if (string.IsNullOrWhiteSpace(address.City))
            fields.Add(await GetLocalizedAsync(""));

        // The country code is trimmed and upper-cased before comparison; an address without a
        // resolvable country reports the country field.
        var countryCode = (await _countryService.GetCountryByAddressAsync(address))?.TwoLetterIsoCode?.Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(countryCode))
        {
            fields.Add(await GetLocalizedAsync(""));
        }
        else if (countryCode == "")
        {
            // A missing state or abbreviation gives null and is treated as invalid.
            var state = (await _stateProvinceService.GetStateProvinceByAddressAsync(address))?.Abbreviation?.Trim();
            // The abbreviation must be exactly two ASCII letters: "AB" passes, while "A1" or "ABC"
            // adds the state field.
            if (state == null || state.Length != 2 || !state.All(char.IsAsciiLetter))
                fields.Add(await GetLocalizedAsync(""));
        }

        // Null means nothing is missing; otherwise all missing field names go into one message.
        return fields.Any() ? string.Format(format, string.Join("", fields)) : null;
    }

    #endregion

    #region Session key

    /// <summary>
    /// Creates a merchant session key for the store: (key, expiry, error).
    /// </summary>
    public virtual async Task<(string, string, string)> CreateSessionKeyAsync(int storeId)
    {
        var settings = await LoadSettingsAsync(storeId);

        // An unconfigured store gets the error without any API call.
        if (!IsConfigured(settings))
            return (null, null, await GetLocalizedAsync(""));

        // The same mode as the IsConfigured check, so the credentials used here are the ones found
        // complete.
        var credentials = GetCredentials(settings, settings.UseSandbox);

        try
        {
            var response = await _apiClient.CreateMerchantSessionKeyAsync(credentials);
            // On success the error slot is null and the caller gets the key with its expiry.
            return (response.MerchantSessionKey, response.Expiry, null);
        }
        catch (OpayoApiException exc)
        {
            // Only OpayoApiException is caught here; any other exception reaches the caller.
            if (_showDebug)
                await InsertLogAsync($"{storeId}{credentials.Mode}{exc.ToShortText()}");

            // Transport failures are logged as warnings even with debug off; other API errors are
            // only logged in debug mode.
            if (exc.IsTransport)
                await _logger.WarningAsync($"{credentials.Mode}{exc.ToShortText()}");

            // The caller gets a generic localized message, never the exception text.
            return (null, null, await GetLocalizedAsync(""));
        }
    }

    #endregion
}
