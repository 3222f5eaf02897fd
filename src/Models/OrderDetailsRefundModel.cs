/*
 * Plain data record holding one refund's transaction codes, creation time, amount and status text,
 * with no logic of its own.
 */
using System;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.OpayoPayment.Models;

public record OrderDetailsRefundModel : BaseNopModel
{
    public string VendorTxCode { get; set; }

    public string RefundTransactionId { get; set; }

    public string PaymentVendorTxCode { get; set; }

    public DateTime CreatedOn { get; set; }

    /// <summary>
    /// Held as text, not as a number.
    /// </summary>
    public string Amount { get; set; }

    public string Status { get; set; }

    public string StatusDetail { get; set; }
}
