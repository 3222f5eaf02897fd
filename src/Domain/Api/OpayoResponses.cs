/*
 * Defines the answer bodies of the Opayo API as Newtonsoft.Json reads them. One
 * OpayoTransactionResponse type serves creating, completing and reading a transaction, so any
 * field may be absent, depending on the call. AcsUrl and CReq are the challenge fields. HttpStatus
 * is never read from the body and has to be set apart from deserializing.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.OpayoPayment.Domain.Api;

public class OpayoMerchantSessionKeyResponse
{
    [JsonProperty("merchantSessionKey")]
    public string MerchantSessionKey { get; set; }

    /// <summary>
    /// Kept as the text Opayo sends and not parsed into a date.
    /// </summary>
    [JsonProperty("expiry")]
    public string Expiry { get; set; }
}

/// <summary>
/// A transaction as Opayo reports it (create, 3-D Secure completion or read).
/// </summary>
public class OpayoTransactionResponse
{
    [JsonProperty("transactionId")]
    public string TransactionId { get; set; }

    [JsonProperty("transactionType")]
    public string TransactionType { get; set; }

    /// <summary>
    /// Compared against the OpayoStatus constants, such as "Ok", "NotAuthed" and "3DAuth".
    /// </summary>
    [JsonProperty("status")]
    public string Status { get; set; }

    [JsonProperty("statusCode")]
    public string StatusCode { get; set; }

    [JsonProperty("statusDetail")]
    public string StatusDetail { get; set; }

    /// <summary>
    /// Nullable long here, but OpayoTransaction stores it as a string, so copying needs a
    /// conversion that also handles null.
    /// </summary>
    [JsonProperty("retrievalReference")]
    public long? RetrievalReference { get; set; }

    [JsonProperty("bankAuthorisationCode")]
    public string BankAuthorisationCode { get; set; }

    [JsonProperty("paymentMethod")]
    public OpayoResponsePaymentMethod PaymentMethod { get; set; }

    [JsonProperty("threeDSecure")]
    public OpayoResponseCheck ThreeDSecure { get; set; }

    [JsonProperty("avsCvcCheck")]
    public OpayoResponseCheck AvsCvcCheck { get; set; }

    [JsonProperty("acsUrl")]
    public string AcsUrl { get; set; }

    [JsonProperty("cReq")]
    public string CReq { get; set; }

    /// <summary>
    /// Stays null when the body has no instructions array, so readers must check before looping.
    /// </summary>
    [JsonProperty("instructions")]
    public List<OpayoInstructionResponse> Instructions { get; set; }

    [JsonProperty("currency")]
    public string Currency { get; set; }

    /// <summary>The HTTP status of the answer; not in the body.</summary>
    [JsonIgnore]
    public int HttpStatus { get; set; }
}

public class OpayoResponsePaymentMethod
{
    [JsonProperty("card")]
    public OpayoResponseCard Card { get; set; }
}

public class OpayoResponseCard
{
    [JsonProperty("cardType")]
    public string CardType { get; set; }

    [JsonProperty("lastFourDigits")]
    public string LastFourDigits { get; set; }

    [JsonProperty("expiryDate")]
    public string ExpiryDate { get; set; }
}

/// <summary>
/// The status of a 3-D Secure or AVS/CVC check.
/// </summary>
public class OpayoResponseCheck
{
    [JsonProperty("status")]
    public string Status { get; set; }
}

public class OpayoInstructionResponse
{
    [JsonProperty("instructionType")]
    public string InstructionType { get; set; }

    [JsonProperty("date")]
    public string Date { get; set; }
}

/// <summary>
/// One error of an Opayo error body.
/// </summary>
public class OpayoError
{
    /// <summary>
    /// Compared against the OpayoApi error codes, such as ErrorForbidden ("1018"); Property names
    /// the rejected field when Opayo gives one.
    /// </summary>
    [JsonProperty("code")]
    public string Code { get; set; }

    [JsonProperty("description")]
    public string Description { get; set; }

    [JsonProperty("property")]
    public string Property { get; set; }
}
