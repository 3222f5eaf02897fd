using Nop.Core;

namespace MelveVo.Plugin.Payments.OpayoPayment.Domain;

/// <summary>
/// One Opayo transaction (a payment attempt) and its last known state.
/// </summary>
public class OpayoTransaction : BaseEntity
{
    public int StoreId { get; set; }

    public int OrderId { get; set; }

    public int CustomerId { get; set; }

    public Guid OrderGuid { get; set; }

    /// <summary>Random 32 hex characters naming the transaction in the 3-D Secure notification URL.</summary>
    public string Token { get; set; }

    public string VendorTxCode { get; set; }

    public string CardIdentifier { get; set; }

    /// <summary>Opayo's transaction id.</summary>
    public string TransactionId { get; set; }

    /// <summary>"Payment" or "Deferred".</summary>
    public string TransactionType { get; set; }

    public string VendorName { get; set; }

    public string CurrencyCode { get; set; }

    public bool IsTest { get; set; }

    public long AmountMinor { get; set; }

    public long ReleasedAmountMinor { get; set; }

    public long RefundedAmountMinor { get; set; }

    public int Exponent { get; set; }

    public int StatusId { get; set; }

    /// <summary>The status, over <see cref="StatusId"/>; not stored.</summary>
    public OpayoTransactionStatus Status
    {
        get => (OpayoTransactionStatus)StatusId;
        set => StatusId = (int)value;
    }

    /// <summary>Opayo's own status text ("Ok", "NotAuthed", "3DAuth" ...).</summary>
    public string OpayoStatus { get; set; }

    public string StatusCode { get; set; }

    public string StatusDetail { get; set; }

    public string BankAuthorisationCode { get; set; }

    public string RetrievalReference { get; set; }

    public string CardType { get; set; }

    public string LastFourDigits { get; set; }

    public string ExpiryDate { get; set; }

    public string ThreeDSecureStatus { get; set; }

    public string AvsCvcStatus { get; set; }

    public string AcsUrl { get; set; }

    public string CReq { get; set; }

    public string ErrorMessage { get; set; }

    public bool OrderProcessed { get; set; }

    public bool FromPayPage { get; set; }

    public int CheckAttempts { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }

    public DateTime? NextCheckOnUtc { get; set; }

    public DateTime? ChallengeIssuedOnUtc { get; set; }

    public DateTime? SettledOnUtc { get; set; }

    public DateTime? VoidedOnUtc { get; set; }
}

/// <summary>
/// The state of an Opayo transaction.
/// </summary>
public enum OpayoTransactionStatus
{
    New = 0,
    ChallengePending = 10,
    Completing = 15,
    Authorized = 20,
    Paid = 30,
    Failed = 40,
    Aborted = 50,
    Voided = 55,
    Abandoned = 60,
    Unknown = 70
}
