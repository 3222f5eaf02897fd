/*
 * Keeps the plugin's English locale resources in the store's localization data. GetResources
 * builds one dictionary from resource name to text, mixing helper constants, two name prefixes,
 * literal names and two loops that copy shared texts across enum member names. Install and update
 * write the whole dictionary through AddOrUpdateLocaleResourceAsync. Uninstall deletes the same
 * names, then everything under a given prefix. Every call rebuilds the dictionary, so the names
 * written and the names deleted always match.
 */
using MelveVo.Plugin.Payments.OpayoPayment.Helpers;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Payments.OpayoPayment;

/// <summary>
/// Installs, updates and removes the plugin's locale resources (English texts)
/// </summary>
public static class InstallLocaleResources
{
    /// <summary>
    /// Prefix for storefront texts; many keys in the dictionary use neither this nor ADMIN but
    /// constants from the helper classes or bare literal names.
    /// </summary>
    private const string PUBLIC = "MelveVo.Plugin.Payments.OpayoPayment.";
    /// <summary>
    /// Prefix for configuration page and order panel texts; enum option texts sit under ADMIN +
    /// "Enums.{enum name}.{member name}".
    /// </summary>
    private const string ADMIN = "Admin.MelveVo.Plugin.Payments.OpayoPayment.";

    /// <summary>
    /// Fills the dictionary through its indexer, so a key that appears twice, for example two
    /// constants with the same value, does not throw; the later text replaces the earlier one.
    /// </summary>
    private static IDictionary<string, string> GetResources()
    {
        // Texts with {0} or {1} expect the caller to fill them by formatting. The nameof entries
        // use the PluginLog member name itself as the resource name, such as "CaptureFailed", and
        // the PluginLog constant as the English text. Changing such a constant changes the stored
        // text on the next install or update.
        var resources = new Dictionary<string, string>
        {
            //checkout and pay page
            [OpayoDefaults.ResourcePaymentMethodDescription] = "Pay by credit or debit card",
            [OpayoDefaults.ResourceCardDescription] = "Card",
            [OpayoDefaults.ResourceTokenValidation] = "The card details were not accepted. Please enter them again.",
            [PUBLIC + "RetryPayment"] = "Try the payment again",
            [PUBLIC + "OrderDetails"] = "Order details",
            [PUBLIC + "OrderNotPayable"] = "This order cannot be paid now.",
            [PUBLIC + "SessionKeyFailed"] = "The card form could not be loaded. Please try again.",
            [PUBLIC + "InvalidPaymentNonce"] = "The card details could not be used. Please try again.",
            [PUBLIC + "PayToBeConfigured"] = "Card payments are not available at the moment.",
            [PUBLIC + "OrderPageUnavailable"] = "The payment page is not available at the moment.",
            [PUBLIC + "ChallengeFailed"] = "The card check with your bank failed. Please try again.",
            [PUBLIC + "PayProcessFailed"] = "The payment could not be made. Please try again.",
            [PUBLIC + "ReturnedTooLate"] = "The payment took too long to complete. Please try again.",
            [PUBLIC + "NotCompleted"] = "The payment was not completed.",

            //drop-in form
            [PluginDefaults.ResourcePrefix + "Loading"] = "Loading the card form...",
            [PluginDefaults.ResourcePrefix + "Fallback"] = "The card form could not be shown.",
            [PluginDefaults.ResourcePrefix + "Reload"] = "Reload the page",
            [PluginDefaults.ResourcePrefix + "SessionKey"] = "The card form could not be started. Please try again.",
            [PluginDefaults.ResourcePrefix + "CardInvalid"] = "Please check the card details.",
            [PluginDefaults.ResourcePrefix + "Processing"] = "Processing...",
            [PluginDefaults.ResourcePrefix + "Terms"] = "Your card details are sent securely to Opayo.",
            [PluginDefaults.ResourcePrefix + "FillRequiredFields"] = "Please fill in all the card fields.",
            [PluginDefaults.ResourcePrefix + "General"] = "Something went wrong. Please try again.",

            //payment results
            [LocalResourceKeys.StaleChallenge] = "The card check with your bank was not completed in time. Please try again.",
            [LocalResourceKeys.PaymentFailed] = "The payment could not be made. Please try again.",
            [LocalResourceKeys.Rejected] = "The payment was rejected. Please check the card details or use another card.",
            [LocalResourceKeys.Malformed] = "The payment could not be sent. Please try again.",
            [OpayoTextHelper.ErrorGeneral] = "The payment could not be made. Please try again.",
            [OpayoTextHelper.ErrorDeclined] = "The card was declined. Please use another card.",
            [OpayoTextHelper.ErrorRejected] = "The payment was rejected. Please check the card details.",
            [OpayoTextHelper.ErrorThreeDSFailed] = "The card check with your bank failed. Please try again.",
            [OpayoTextHelper.ErrorDuplicate] = "This payment was already sent.",
            [OpayoTextHelper.ErrorCardExpired] = "The card has expired.",
            [OpayoTextHelper.ErrorNoAnswer] = "No answer from the payment service. Please try again.",
            [OpayoTextHelper.ErrorBillingAddress] = "Please check the billing address: {0}",
            [OpayoTextHelper.FieldMissing] = "a field is missing",
            [OpayoTextHelper.FieldAddress1] = "address",
            [OpayoTextHelper.FieldCity] = "city",
            [OpayoTextHelper.FieldPostalCode] = "postal code",
            [OpayoTextHelper.FieldCountry] = "country",
            [OpayoTextHelper.FieldState] = "state",

            //payment manager
            ["TestIncomplete"] = "Enter the vendor name, integration key, integration password and base URL first.",
            ["TestOk"] = "Connected to Opayo ({0}); session key valid until {1}.",
            ["TestFailed"] = "Connection to Opayo ({0}) failed: {1}",
            ["CardFormat"] = "{0} ending {1}",
            [nameof(PluginLog.TransactionList.CardUnknown)] = PluginLog.TransactionList.CardUnknown,
            [nameof(PluginLog.CaptureMessages.ActionInProgress)] = PluginLog.CaptureMessages.ActionInProgress,
            [nameof(PluginLog.CaptureMessages.NotDeferred)] = PluginLog.CaptureMessages.NotDeferred,
            [nameof(PluginLog.CaptureMessages.NowAborted)] = PluginLog.CaptureMessages.NowAborted,
            [nameof(PluginLog.CaptureMessages.CaptureUnknown)] = PluginLog.CaptureMessages.CaptureUnknown,
            [nameof(PluginLog.CaptureMessages.CaptureFailed)] = PluginLog.CaptureMessages.CaptureFailed,
            [nameof(PluginLog.CaptureMessages.CapturedNote)] = PluginLog.CaptureMessages.CapturedNote,
            [nameof(PluginLog.VoidMessages.VoidedNote)] = PluginLog.VoidMessages.VoidedNote,
            [nameof(PluginLog.VoidMessages.AlreadyCaptured)] = PluginLog.VoidMessages.AlreadyCaptured,
            [nameof(PluginLog.VoidMessages.NotAuthorised)] = PluginLog.VoidMessages.NotAuthorised,
            [nameof(PluginLog.VoidMessages.VoidUnknown)] = PluginLog.VoidMessages.VoidUnknown,
            [nameof(PluginLog.VoidMessages.VoidFailed)] = PluginLog.VoidMessages.VoidFailed,
            [nameof(PluginLog.RefundMessages.NotCaptured)] = PluginLog.RefundMessages.NotCaptured,
            [nameof(PluginLog.RefundMessages.NothingCaptured)] = PluginLog.RefundMessages.NothingCaptured,
            [nameof(PluginLog.RefundMessages.InvalidAmount)] = PluginLog.RefundMessages.InvalidAmount,
            [nameof(PluginLog.RefundMessages.RefundUnknown)] = PluginLog.RefundMessages.RefundUnknown,
            [nameof(PluginLog.RefundMessages.RefundFailed)] = PluginLog.RefundMessages.RefundFailed,
            [nameof(PluginLog.RefundMessages.RefundedNote)] = PluginLog.RefundMessages.RefundedNote,
            ["MelveVo.Opayo.Service.NotConfigured"] = "Card payments are not available at the moment.",
            ["MelveVo.Opayo.Service.NotSaved"] = "The payment could not be started. Please try again.",
            ["MelveVo.Opayo.Service.SavingLocked"] = "A payment for this order is already in progress. Please wait and try again.",
            ["MelveVo.Opayo.Service.OrderNotPayable"] = "This order cannot be paid now.",
            ["MelveVo.Payments.Opayo.Message.Processing"] = "Your payment is being processed.",
            ["MelveVo.Payments.Opayo.Message.Cancelled"] = "The payment was cancelled.",
            ["MelveVo.Payments.Opayo.Message.Success"] = "Thank you, your payment was received.",
            ["MelveVo.Payments.Opayo.Message.Declined"] = "The payment was declined. Please use another card.",
            ["MelveVo.Payments.Opayo.RefreshNoTransactions"] = "This order has no Opayo transactions.",
            ["MelveVo.Payments.Opayo.RefreshError"] = "Refresh failed for {0}",
            ["MelveVo.Payments.Opayo.RefreshBusy"] = "another action is in progress for this order",
            ["MelveVo.Payments.Opayo.RefreshNoPending"] = "No Opayo transaction of this order needs a refresh.",
            ["MelveVo.Payments.Opayo.RefreshCompleted"] = "Opayo transactions refreshed.",
            ["Payment.MelveVo.OpayoPayment.Messages.TransactionNotFound"] = "No Opayo payment was found for this order.",
            ["Payment.MelveVo.OpayoPayment.Payment.CredentialsMissingAdminRefund"] = "The Opayo {0} credentials are not complete; check the plugin settings.",
            ["Payment.MelveVo.OpayoPayment.Messages.PreviousAttemptUnsuccessful"] = "This card form was already used for an unsuccessful payment. Please enter the card details again.",
            ["Payment.MelveVo.OpayoPayment.Messages.TransactionAlreadyStarted"] = "A payment with these card details has already started.",

            //configuration page
            [ADMIN + "UseSandbox"] = "Use sandbox (test mode)",
            [ADMIN + "TestVendorName"] = "Test vendor name",
            [ADMIN + "TestIntegrationKey"] = "Test integration key",
            [ADMIN + "TestIntegrationPassword"] = "Test integration password",
            [ADMIN + "TestBaseUrl"] = "Test base URL",
            [ADMIN + "VendorName"] = "Live vendor name",
            [ADMIN + "IntegrationKey"] = "Live integration key",
            [ADMIN + "IntegrationPassword"] = "Live integration password",
            [ADMIN + "LiveBaseUrl"] = "Live base URL",
            [ADMIN + "DropInScriptUrl"] = "Drop-in script URL",
            [ADMIN + "DropInScriptIntegrity"] = "Drop-in script integrity",
            [ADMIN + "TransactionType"] = "Transaction type",
            [ADMIN + "Apply3DSecure"] = "Apply 3-D Secure",
            [ADMIN + "ApplyAvsCvcCheck"] = "Apply AVS/CVC check",
            [ADMIN + "VendorTxCodePrefix"] = "VendorTxCode prefix",
            [ADMIN + "PayInCustomerCurrency"] = "Pay in customer currency",
            [ADMIN + "AcceptedCurrencies"] = "Accepted currencies",
            [ADMIN + "AdditionalFee"] = "Additional fee",
            [ADMIN + "AdditionalFeePercentage"] = "Additional fee as a percentage",
            [ADMIN + "showDebugInfo"] = "Write debug log",
            [ADMIN + "StoreUrl"] = "Store URL",
            [ADMIN + "SerialNumber"] = "Serial number",
            [ADMIN + "Enums.OpayoTransactionType.Payment"] = "Payment (charge now)",
            [ADMIN + "Enums.OpayoTransactionType.Deferred"] = "Deferred (authorise, capture later)",
            [ADMIN + "NotificationSandboxWarning"] = "The plugin is in test mode: no real payments are taken.",
            [ADMIN + "NotificationProductionCredentialsWarning"] = "The live credentials are not complete.",
            [ADMIN + "NotificationInactivePluginWarning"] = "The payment method is not active.",
            [ADMIN + "NotificationReorderingWarning"] = "Allow re-posting payments, so customers can retry a failed payment.",
            [ADMIN + "NotificationSkipPaymentInfoStepWarning"] = "Do not skip the payment info step: the card form is shown there.",
            [ADMIN + "NotificationPrimaryCurrencyWarning"] = "The primary store currency {0} is not among the accepted currencies.",
            [ADMIN + "InvalidUrlNotification"] = "{0} must be an HTTPS URL; the old value was kept.",
            [ADMIN + "OpayoTestBaseUrlName"] = "Test base URL",
            [ADMIN + "OpayoLiveBaseUrlName"] = "Live base URL",
            [ADMIN + "OpayoDropInScriptUrlName"] = "Drop-in script URL",
            [ADMIN + "InvalidVendorTxCodePrefixNotification"] = "The VendorTxCode prefix is not valid; the old value was kept.",
            [ADMIN + "TestConnectionErrorNotification"] = "Connection test ({0}) failed: {1}",
            [ADMIN + "RefreshAction.ErrorNotification"] = "Refresh from Opayo failed: {0}",

            //order panel
            [ADMIN + "Refunds.Pending"] = "Pending",
            [ADMIN + "Refunds.Refunded"] = "Refunded",
            [ADMIN + "Refunds.Failed"] = "Failed"
        };

        // Both enums have the same member names, so each text is written twice; "Force" becomes
        // ADMIN + "Enums.OpayoApply3DSecure.Force" and ADMIN +
        // "Enums.OpayoApplyAvsCvcCheck.Force". A member added to either enum needs a line here.
        foreach (var (name, text) in new Dictionary<string, string>
        {
            ["UseMSPSetting"] = "Use the MyOpayo setting",
            ["Force"] = "Force",
            ["Disable"] = "Disable",
            ["ForceIgnoringRules"] = "Force, ignoring rules"
        })
        {
            resources[ADMIN + "Enums.OpayoApply3DSecure." + name] = text;
            resources[ADMIN + "Enums.OpayoApplyAvsCvcCheck." + name] = text;
        }

        // The names match the OpayoTransactionStatus members one for one. Each text is stored
        // under the admin statuses prefix and under the refresh status prefix, so
        // "ChallengePending" gives two resources reading "Awaiting 3-D Secure". A new status needs
        // a line here for both places to show it.
        foreach (var (status, text) in new Dictionary<string, string>
        {
            ["New"] = "New",
            ["ChallengePending"] = "Awaiting 3-D Secure",
            ["Completing"] = "Completing",
            ["Authorized"] = "Authorised",
            ["Paid"] = "Paid",
            ["Failed"] = "Failed",
            ["Aborted"] = "Aborted",
            ["Voided"] = "Voided",
            ["Abandoned"] = "Abandoned",
            ["Unknown"] = "Unknown"
        })
        {
            resources[ADMIN + "Statuses." + status] = text;
            resources["MelveVo.Payments.Opayo.RefreshStatus." + status] = text;
        }

        // A new dictionary on each call, so callers can change it without affecting other calls.
        return resources;
    }

    /// <summary>
    /// Adds the plugin's locale resources
    /// </summary>
    public static async Task InstallAsync()
    {
        // Resolved through EngineContext because this static class has no constructor for
        // injection; the call writes every name in the dictionary in one batch.
        await EngineContext.Current.Resolve<ILocalizationService>().AddOrUpdateLocaleResourceAsync(GetResources());
    }

    /// <summary>
    /// Adds the missing and updates the existing locale resources
    /// </summary>
    public static async Task UpdateAsync()
    {
        // Install already adds missing names and updates existing ones, so update reuses it
        // unchanged.
        await InstallAsync();
    }

    /// <summary>
    /// Removes the plugin's locale resources and those whose names start with the prefix
    /// </summary>
    public static async Task UnInstallAsync(string prefix)
    {
        // The first delete removes exactly the names GetResources lists. This covers the bare
        // names, such as "TestIncomplete", that the prefix delete would not match. The prefix
        // delete then removes any other resource whose name starts with the given prefix.
        var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
        await localizationService.DeleteLocaleResourcesAsync(GetResources().Keys.ToList());
        await localizationService.DeleteLocaleResourcesAsync(prefix);
    }
}
