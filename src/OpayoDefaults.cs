/*
 * Holds the plugin's fixed values as static get-only properties: gateway hosts and API paths,
 * field length limits, fallback browser data, session and checkout timings, session and cache key
 * names, route names with their URLs, scheduled-task settings and resource key names. The class
 * has no state and no methods, and each property returns the same value on every read. TaskName is
 * the only one not written as a literal, since it reads PluginLog.SystemName. Because these are
 * properties rather than const fields, none of them can be used where C# needs a compile-time
 * constant, such as attribute arguments or switch case labels.
 */
namespace MelveVo.Plugin.Payments.OpayoPayment;

/// <summary>
/// Defaults for possible config values.
/// </summary>
public static class OpayoDefaults
{
    #region URLs

    public static string SandboxBaseUrl => "https://sandbox.opayo.eu.elavon.com";
    public static string LiveBaseUrl => "https://live.opayo.eu.elavon.com";
    public static string DropInScriptUrl => "https://pi-test.sagepay.com/api/v1/js/sagepay.js";
    public static string DropInScriptIntegrity =>
        "sha512-6gSYQolWrf31VD7YzfDMR+byKeemwwlUDeR5b9I8z0xOMIAexMHl7HiNjwYi8MLqibX9OgTbgPtNHikUt8HPVQ==";
    public static string MyOpayoSandboxUrl => "https://sandbox.opayo.eu.elavon.com/";
    public static string MyOpayoLiveUrl => "https://live.opayo.eu.elavon.com/";

    public static string MerchantSessionKeysPath => "/api/v1/merchant-session-keys";
    public static string TransactionsPath => "/api/v1/transactions";
    /// <summary>
    /// The {0} placeholder is filled by composite formatting, as in string.Format(TransactionPath,
    /// id), and InstructionsPath works the same way.
    /// </summary>
    public static string TransactionPath => "/api/v1/transactions/{0}";
    public static string ThreeDSChallengePath => "/api/v1/3ds-complete-challenge";
    public static string InstructionsPath => "/api/v1/transactions/{0}/instructions";

    public static string UserAgent => "MelveVo-OpayoNop/1.0";

    public static string ConfigurationRoute => "Admin/OpayoPaymentSettings/Configure";
    public static string PluginShortName => "Opayo";

    #endregion

    #region Sandbox credentials

    public static string SandboxVendorName => "examplevendor";
    public static string SandboxIntegrationKey => "YOUR_SANDBOX_INTEGRATION_KEY";
    public static string SandboxIntegrationPassword => "YOUR_SANDBOX_INTEGRATION_PASSWORD";

    public static string SandboxECVendorName => "exampleecvendor";
    public static string SandboxECIntegrationKey => "YOUR_SANDBOX_EC_INTEGRATION_KEY";
    public static string SandboxECIntegrationPassword => "YOUR_SANDBOX_EC_INTEGRATION_PASSWORD";

    #endregion

    #region Timeouts and sizing

    public static int TransactionTimeoutSeconds => 60;

    public static int DefaultTimeoutSeconds => 30;
    public static int VendorTxCodeMaxLength => 40;
    public static int PrefixMaxLength => 12;

    public static int DescriptionMaxLength => 100;

    public static int NameMaxLength => 20;
    public static int AddressMaxLength => 50;
    public static int CityMaxLength => 40;
    public static int PostalCodeMaxLength => 10;
    public static int EmailMaxLength => 80;
    public static int PhoneMaxLength => 19;
    public static int NotificationUrlMaxLength => 256;
    public static int VendorNameMaxLength => 15;
    public static int OrderNumberMaxLength => 20;
    public static int LogBodyMaxLength => 4000;
    public static int BrowserDataMaxLength => 1000;

    /// <summary>
    /// The 32 characters are the lowercase letters without l and o, plus the digits 2 to 9. The set
    /// leaves out l, o, 0 and 1, and with 32 symbols each character can encode exactly 5 bits.
    /// </summary>
    public static string ReferenceAlphabet => "abcdefghijkmnpqrstuvwxyz23456789";

    #endregion

    #region Transaction request

    public static string EcommerceEntryMethod => "Ecommerce";
    public static string TransactionTypeGoodsAndServices => "GoodsAndServicePurchase";
    public static string ChallengeWindowSize => "Large";
    public static string DefaultBrowserIpAddress => "127.0.0.1";
    public static string DefaultBrowserAcceptHeader => "text/html, application/json";
    public static string DefaultBrowserUserAgent => "Mozilla/5.0";
    public static string DefaultLanguage => "en-GB";
    /// <summary>
    /// Screen sizes are strings such as "768", so they must be parsed before any arithmetic.
    /// </summary>
    public static string DefaultScreenHeight => "768";
    public static string DefaultScreenWidth => "1024";

    #endregion

    #region Session lifetimes

    /// <summary>
    /// Units differ in this region: this value is in seconds, while ChallengeAbandonMinutes is in
    /// minutes, so 30 minutes is 1800 seconds.
    /// </summary>
    public static int ChallengeFreshSeconds => 25;

    public static int ChallengeAbandonMinutes => 30;

    public static int SessionKeysPerCustomer => 30;
    public static int SessionKeyWindowMinutes => 10;

    #endregion

    #region Checkout back end

    /// <summary>
    /// This value is in milliseconds, so 8000 is 8 seconds. If each pending attempt waits one
    /// refresh interval, 6 attempts at 10 seconds span 60 seconds.
    /// </summary>
    public static int TokeniseWatchdogMs => 8000;
    public static int OrphanPaymentMinutes => 15;
    public static int PendingRefreshSeconds => 10;
    public static int PendingMaxAttempts => 6;

    #endregion

    #region Session keys

    public static string FormRenderedKey => "formRendered";
    public static string CardIdentifierKey => "cardIdentifier";
    public static string MerchantSessionKeyKey => "merchantSessionKey";
    public static string BrowserDataKey => "browserData";
    public static string MarkerValue => "1";

    #endregion

    #region Routes

    /// <summary>
    /// Each endpoint has a route name and a URL without a leading slash. ThreeDSNotifyPath is the
    /// only value that repeats its URL with a leading slash.
    /// </summary>
    public static string SessionKeyRoute => "MelveVoOpayo.SessionKey";
    public static string SessionKeyUrl => "Plugins/MelveVoOpayo/SessionKey";

    public static string PayRoute => "MelveVoOpayo.Pay";
    public static string PayUrl => "Plugins/MelveVoOpayo/Pay";

    public static string ChallengeRoute => "MelveVoOpayo.Challenge";
    public static string ChallengeUrl => "Plugins/MelveVoOpayo/Challenge";

    public static string ThreeDSNotifyRoute => "MelveVoOpayo.ThreeDSNotify";
    public static string ThreeDSNotifyUrl => "Plugins/MelveVoOpayo/ThreeDSNotify";
    public static string ThreeDSNotifyPath => "/Plugins/MelveVoOpayo/ThreeDSNotify";

    public static string ResultRoute => "MelveVoOpayo.Result";
    public static string ResultUrl => "Plugins/MelveVoOpayo/Result";

    /// <summary>
    /// Reusing PluginLog.SystemName makes the task name the same as the system name that the task's
    /// installed check looks up.
    /// </summary>
    public static string TaskName => PluginLog.SystemName;
    /// <summary>
    /// Spells out the namespace-qualified name of OpayoCheckPaymentsTask as a literal, so it does
    /// not change if that class or namespace is renamed.
    /// </summary>
    public static string TaskType => "MelveVo.Plugin.Payments.OpayoPayment.OpayoCheckPaymentsTask";
    /// <summary>
    /// 300 seconds is five minutes, matching the interval described on OpayoCheckPaymentsTask.
    /// </summary>
    public static int TaskSeconds => 300;
    public static int TaskBatch => 50;

    public static string LockKey => "MelveVo.Opayo.Reconcile";

    #endregion

    #region Cache

    public static string RefundInProgressCacheKey => "MelveVo.Opayo.RefundInProgress.%s";
    /// <summary>
    /// The {0} placeholder is filled by composite formatting, giving one cache key per value
    /// supplied.
    /// </summary>
    public static string SessionKeyThrottleCacheKey => "MelveVo.Opayo.SessionKeys.{0}";

    #endregion

    #region Resources

    /// <summary>
    /// Resource names share the plugin's namespace as a prefix.
    /// </summary>
    public static string ResourcePaymentMethodDescription => "MelveVo.Plugin.Payments.OpayoPayment.PaymentMethodDescription";
    public static string ResourceCardDescription => "MelveVo.Plugin.Payments.OpayoPayment.CardDescription";
    public static string ResourceTokenValidation => "MelveVo.Plugin.Payments.OpayoPayment.TokenValidation";

    #endregion

    #region Views

    public static string ScriptPath => "/Plugins/Payments.Opayo/Scripts/opayo.js";

    #endregion
}
