/*
 * Defines the request bodies sent to the Opayo API, written by Newtonsoft.Json under the names in
 * their JsonProperty attributes. A transaction request nests the merchant session key and card
 * identifier under paymentMethod.card, and can carry a billing address and 3-D Secure 2 browser
 * data. Refunds, challenge completions and instructions each have their own smaller body. Amounts
 * are whole minor units, so callers convert decimal amounts before setting them.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.OpayoPayment.Domain.Api;

/// <summary>
/// Body of POST merchant-session-keys.
/// </summary>
public class OpayoMerchantSessionKeyRequest
{
    [JsonProperty("vendorName")]
    public string VendorName { get; set; }
}

/// <summary>
/// Body of POST transactions for a payment or a deferred payment.
/// </summary>
public class OpayoTransactionRequest
{
    /// <summary>
    /// A plain string, so the caller sets the name of an OpayoTransactionType member, such as
    /// "Payment" or "Deferred", rather than its number.
    /// </summary>
    [JsonProperty("transactionType")]
    public string TransactionType { get; set; }

    [JsonProperty("paymentMethod")]
    public OpayoRequestPaymentMethod PaymentMethod { get; set; }

    /// <summary>
    /// The merchant's own code for the transaction; the same value is kept on the OpayoTransaction
    /// row, and refunds carry their own VendorTxCode.
    /// </summary>
    [JsonProperty("vendorTxCode")]
    public string VendorTxCode { get; set; }

    /// <summary>In minor units.</summary>
    [JsonProperty("amount")]
    public long Amount { get; set; }

    /// <summary>
    /// Amount counts the minor units of this currency, so in a currency with two decimal places
    /// 12.34 is sent as 1234.
    /// </summary>
    [JsonProperty("currency")]
    public string Currency { get; set; }

    [JsonProperty("description")]
    public string Description { get; set; }

    /// <summary>
    /// Takes the name of an OpayoApply3DSecure member, for example "Force", because the enum is
    /// sent by name.
    /// </summary>
    [JsonProperty("apply3DSecure")]
    public string Apply3DSecure { get; set; }

    /// <summary>
    /// Takes the name of an OpayoApplyAvsCvcCheck member in the same way as Apply3DSecure.
    /// </summary>
    [JsonProperty("applyAvsCvcCheck")]
    public string ApplyAvsCvcCheck { get; set; }

    [JsonProperty("entryMethod")]
    public string EntryMethod { get; set; }

    [JsonProperty("customerFirstName")]
    public string CustomerFirstName { get; set; }

    [JsonProperty("customerLastName")]
    public string CustomerLastName { get; set; }

    [JsonProperty("customerEmail")]
    public string CustomerEmail { get; set; }

    [JsonProperty("customerPhone")]
    public string CustomerPhone { get; set; }

    [JsonProperty("billingAddress")]
    public OpayoBillingAddress BillingAddress { get; set; }

    /// <summary>
    /// Carries the browser details for 3-D Secure 2; NotificationUrl tells Opayo where to send the
    /// challenge result.
    /// </summary>
    [JsonProperty("strongCustomerAuthentication")]
    public OpayoStrongCustomerAuthentication StrongCustomerAuthentication { get; set; }
}

public class OpayoRequestPaymentMethod
{
    [JsonProperty("card")]
    public OpayoRequestCard Card { get; set; }
}

public class OpayoRequestCard
{
    /// <summary>
    /// The session key is one returned in OpayoMerchantSessionKeyResponse; the card identifier is
    /// also kept as OpayoTransaction.CardIdentifier.
    /// </summary>
    [JsonProperty("merchantSessionKey")]
    public string MerchantSessionKey { get; set; }

    [JsonProperty("cardIdentifier")]
    public string CardIdentifier { get; set; }
}

public class OpayoBillingAddress
{
    [JsonProperty("address1")]
    public string Address1 { get; set; }

    [JsonProperty("address2")]
    public string Address2 { get; set; }

    [JsonProperty("city")]
    public string City { get; set; }

    [JsonProperty("postalCode")]
    public string PostalCode { get; set; }

    [JsonProperty("country")]
    public string Country { get; set; }

    [JsonProperty("state")]
    public string State { get; set; }
}

/// <summary>
/// The 3-D Secure 2 data of a transaction.
/// </summary>
public class OpayoStrongCustomerAuthentication
{
    [JsonProperty("notificationURL")]
    public string NotificationUrl { get; set; }

    [JsonProperty("browserIP")]
    public string BrowserIp { get; set; }

    [JsonProperty("browserAcceptHeader")]
    public string BrowserAcceptHeader { get; set; }

    /// <summary>
    /// These two flags are written as JSON booleans, while colour depth, screen sizes and time zone
    /// are sent as strings.
    /// </summary>
    [JsonProperty("browserJavascriptEnabled")]
    public bool BrowserJavascriptEnabled { get; set; }

    [JsonProperty("browserJavaEnabled")]
    public bool BrowserJavaEnabled { get; set; }

    [JsonProperty("browserLanguage")]
    public string BrowserLanguage { get; set; }

    [JsonProperty("browserColorDepth")]
    public string BrowserColorDepth { get; set; }

    [JsonProperty("browserScreenHeight")]
    public string BrowserScreenHeight { get; set; }

    [JsonProperty("browserScreenWidth")]
    public string BrowserScreenWidth { get; set; }

    [JsonProperty("browserTZ")]
    public string BrowserTz { get; set; }

    [JsonProperty("browserUserAgent")]
    public string BrowserUserAgent { get; set; }

    [JsonProperty("challengeWindowSize")]
    public string ChallengeWindowSize { get; set; }

    [JsonProperty("transType")]
    public string TransType { get; set; }
}

/// <summary>
/// Body of POST transactions for a refund.
/// </summary>
public class OpayoRefundRequest
{
    /// <summary>
    /// The default means callers do not have to set the type for a refund.
    /// </summary>
    [JsonProperty("transactionType")]
    public string TransactionType { get; set; } = "Refund";

    /// <summary>
    /// The Opayo transaction id of the refunded payment, as stored in
    /// OpayoTransaction.TransactionId.
    /// </summary>
    [JsonProperty("referenceTransactionId")]
    public string ReferenceTransactionId { get; set; }

    [JsonProperty("vendorTxCode")]
    public string VendorTxCode { get; set; }

    /// <summary>In minor units.</summary>
    [JsonProperty("amount")]
    public long Amount { get; set; }

    [JsonProperty("description")]
    public string Description { get; set; }
}

/// <summary>
/// Body of the 3-D Secure challenge completion.
/// </summary>
public class OpayoThreeDSChallengeRequest
{
    /// <summary>
    /// The answer to this body is read as an OpayoTransactionResponse, like the answer to creating
    /// a transaction.
    /// </summary>
    [JsonProperty("cRes")]
    public string CRes { get; set; }
}

/// <summary>
/// Body of POST transactions/{id}/instructions.
/// </summary>
public class OpayoInstructionRequest
{
    /// <summary>
    /// Takes one of the OpayoApi instruction constants; their values differ from their names:
    /// InstructionPayment sends "release" and InstructionRelease sends "abort".
    /// </summary>
    [JsonProperty("instructionType")]
    public string InstructionType { get; set; }

    /// <summary>In minor units; left out when null.</summary>
    [JsonProperty("amount")]
    public long? Amount { get; set; }
}
