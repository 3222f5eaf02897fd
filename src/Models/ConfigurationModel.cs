/*
 * Holds the values shown and posted by the payment plugin's admin configuration form. Most
 * settings come with a boolean _OverrideForStore companion, so the form can tell a store-specific
 * value from a shared one under the store scope in ActiveStoreScopeConfiguration. Three integer
 * settings get their dropdown options from matching SelectListItem lists. Display labels come from
 * the resource keys in the NopResourceDisplayName attributes, and Warnings carries messages for
 * the page.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Payments.OpayoPayment.Models;

/// <summary>
/// Represents plugin configuration model
/// </summary>
public record ConfigurationModel : BaseNopModel
{
    #region Ctor

    /// <summary>
    /// Every collection starts as an empty list rather than null, so a view can enumerate Warnings
    /// or any option list without a null check; dropdown options must be added after construction.
    /// </summary>
    public ConfigurationModel()
    {
        Warnings = new List<string>();
        TransactionTypeValues = new List<SelectListItem>();
        Apply3DSecureValues = new List<SelectListItem>();
        ApplyAvsCvcCheckValues = new List<SelectListItem>();
    }

    #endregion

    #region Properties

    /// <summary>
    /// The store scope the values were loaded for; each _OverrideForStore flag below is only
    /// meaningful together with this scope.
    /// </summary>
    public int ActiveStoreScopeConfiguration { get; set; }

    /// <summary>
    /// Free-text messages collected for display; the model itself never adds to this list.
    /// </summary>
    public IList<string> Warnings { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.OpayoPayment.UseSandbox")]
    public bool UseSandbox { get; set; }
    /// <summary>
    /// Companion flag for UseSandbox; every other _OverrideForStore property follows the same
    /// pairing with the setting just above it.
    /// </summary>
    public bool UseSandbox_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.OpayoPayment.TestVendorName")]
    public string TestVendorName { get; set; }

    public bool TestVendorName_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.OpayoPayment.TestIntegrationKey")]
    public string TestIntegrationKey { get; set; }

    public bool TestIntegrationKey_OverrideForStore { get; set; }

    /// <summary>
    /// DataType.Password lets the standard MVC templates render this as a masked input; the value
    /// is still an ordinary string in the model.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.OpayoPayment.TestIntegrationPassword")]
    [DataType(DataType.Password)]
    public string TestIntegrationPassword { get; set; }

    public bool TestIntegrationPassword_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.OpayoPayment.TestBaseUrl")]
    public string TestBaseUrl { get; set; }

    public bool TestBaseUrl_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.OpayoPayment.VendorName")]
    public string VendorName { get; set; }

    public bool VendorName_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.OpayoPayment.IntegrationKey")]
    public string IntegrationKey { get; set; }

    public bool IntegrationKey_OverrideForStore { get; set; }

    /// <summary>
    /// Marked as a password for the same masked rendering as the test password.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.OpayoPayment.IntegrationPassword")]
    [DataType(DataType.Password)]
    public string IntegrationPassword { get; set; }

    public bool IntegrationPassword_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.OpayoPayment.LiveBaseUrl")]
    public string LiveBaseUrl { get; set; }

    public bool LiveBaseUrl_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.OpayoPayment.DropInScriptUrl")]
    public string DropInScriptUrl { get; set; }

    public bool DropInScriptUrl_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.OpayoPayment.DropInScriptIntegrity")]
    public string DropInScriptIntegrity { get; set; }

    public bool DropInScriptIntegrity_OverrideForStore { get; set; }

    /// <summary>
    /// Holds the selected option from TransactionTypeValues; SelectListItem values are strings, so
    /// model binding converts the posted choice to this integer.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.OpayoPayment.TransactionType")]
    public int TransactionTypeId { get; set; }

    public bool TransactionTypeId_OverrideForStore { get; set; }

    public IList<SelectListItem> TransactionTypeValues { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.OpayoPayment.Apply3DSecure")]
    public int Apply3DSecureId { get; set; }

    public bool Apply3DSecureId_OverrideForStore { get; set; }

    /// <summary>
    /// Option list for Apply3DSecureId, starting empty from the constructor.
    /// </summary>
    public IList<SelectListItem> Apply3DSecureValues { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.OpayoPayment.ApplyAvsCvcCheck")]
    public int ApplyAvsCvcCheckId { get; set; }

    public bool ApplyAvsCvcCheckId_OverrideForStore { get; set; }

    /// <summary>
    /// Option list for ApplyAvsCvcCheckId, starting empty from the constructor.
    /// </summary>
    public IList<SelectListItem> ApplyAvsCvcCheckValues { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.OpayoPayment.VendorTxCodePrefix")]
    public string VendorTxCodePrefix { get; set; }

    public bool VendorTxCodePrefix_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.OpayoPayment.PayInCustomerCurrency")]
    public bool PayInCustomerCurrency { get; set; }

    public bool PayInCustomerCurrency_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.OpayoPayment.AcceptedCurrencies")]
    public string AcceptedCurrencies { get; set; }

    public bool AcceptedCurrencies_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.OpayoPayment.AdditionalFee")]
    public decimal AdditionalFee { get; set; }

    public bool AdditionalFee_OverrideForStore { get; set; }

    /// <summary>
    /// A boolean switch, not a number, stored beside AdditionalFee with its own override flag.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.OpayoPayment.AdditionalFeePercentage")]
    public bool AdditionalFeePercentage { get; set; }

    public bool AdditionalFeePercentage_OverrideForStore { get; set; }

    /// <summary>
    /// From here on, none of the properties has an _OverrideForStore companion, so the form offers
    /// no per-store override for them.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.OpayoPayment.showDebugInfo")]
    public bool showDebugInfo { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.OpayoPayment.StoreUrl")]
    public string StoreUrl { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.OpayoPayment.SerialNumber")]
    public string SerialNumber { get; set; }

    /// <summary>
    /// Typed as LicenseStatus, so only that type's values can be bound here.
    /// </summary>
    public LicenseStatus LicenseStatus { get; set; }

    /// <summary>
    /// Kept as text rather than a date, so any date format is left to whatever fills it.
    /// </summary>
    public string TrialPeriodEnd { get; set; }

    #endregion
}
