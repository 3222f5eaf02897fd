using Nop.Core;

namespace MelveVo.Plugin.Payments.OpayoPayment.Domain;

/// <summary>
/// A refund made against an Opayo payment.
/// </summary>
public class OpayoRefund : BaseEntity
{
    public int OrderId { get; set; }

    /// <summary>The <see cref="OpayoTransaction.Id"/> of the refunded payment.</summary>
    public int PaymentRowId { get; set; }

    public string VendorTxCode { get; set; }

    public string RefundTransactionId { get; set; }

    public string CurrencyCode { get; set; }

    public string StatusCode { get; set; }

    public string StatusDetail { get; set; }

    public long AmountMinor { get; set; }

    public decimal Amount { get; set; }

    public int StatusId { get; set; }

    /// <summary>The status, over <see cref="StatusId"/>; not stored.</summary>
    public OpayoRefundStatus Status
    {
        get => (OpayoRefundStatus)StatusId;
        set => StatusId = (int)value;
    }

    public DateTime CreatedOnUtc { get; set; }
}

/// <summary>
/// The state of a refund.
/// </summary>
public enum OpayoRefundStatus
{
    Pending = 10,
    Refunded = 20,
    Failed = 30
}
