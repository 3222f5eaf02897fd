/*
 * Holds the plugin's configuration as a nopCommerce ISettings object: a sandbox switch, parallel
 * test and live vendor credentials and base URLs, the drop-in script address with its integrity
 * value, transaction and check options, a transaction code prefix, currency options and an extra
 * fee.
 */
using Nop.Core.Configuration;
using MelveVo.Plugin.Payments.OpayoPayment.Domain;

namespace MelveVo.Plugin.Payments.OpayoPayment;

public class OpayoPaymentSettings : ISettings
{
    public bool UseSandbox { get; set; }
    public string TestVendorName { get; set; }
    public string TestIntegrationKey { get; set; }
    public string TestIntegrationPassword { get; set; }
    public string TestBaseUrl { get; set; }
    public string VendorName { get; set; }
    public string IntegrationKey { get; set; }
    public string IntegrationPassword { get; set; }
    public string LiveBaseUrl { get; set; }
    public string DropInScriptUrl { get; set; }
    public string DropInScriptIntegrity { get; set; }
    /// <summary>
    /// These three options use enum types from the plugin's Domain namespace.
    /// </summary>
    public OpayoTransactionType TransactionType { get; set; }
    public OpayoApply3DSecure Apply3DSecure { get; set; }
    public OpayoApplyAvsCvcCheck ApplyAvsCvcCheck { get; set; }
    public string VendorTxCodePrefix { get; set; }
    public bool PayInCustomerCurrency { get; set; }
    public string AcceptedCurrencies { get; set; }
    public decimal AdditionalFee { get; set; }
    public bool AdditionalFeePercentage { get; set; }
    public bool showDebugInfo { get; set; }
    public string SerialNumber { get; set; }
    /// <summary>
    /// The empty constructor leaves every property at its default: strings null, booleans false,
    /// the fee 0.
    /// </summary>
    public OpayoPaymentSettings()
    {

    }
}
