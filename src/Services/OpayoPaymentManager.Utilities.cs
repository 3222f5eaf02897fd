/*
 * Holds shared steps for debug logging, voiding, completing a capture and building error text.
 * AbortTransactionAsync and CompleteCaptureAsync each save the stored row first, then set the nop
 * result's payment status and add an order note with vendor code, transaction id, formatted amount
 * and mode.
 */
using System;
using System.Threading.Tasks;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Payments;
using MelveVo.Plugin.Payments.OpayoPayment.Domain;
using MelveVo.Plugin.Payments.OpayoPayment.Helpers;

namespace MelveVo.Plugin.Payments.OpayoPayment.Services;

/// <summary>
/// Represents Opayo payment manager
/// </summary>
public partial class OpayoPaymentManager : IOpayoPaymentManager
{
    #region Utilities

    /// <summary>
    /// Insert a log message
    /// </summary>
    /// <returns>A task that represents the asynchronous operation</returns>
    protected async Task InsertLogAsync(string message)
    {
        // Messages go only to _zendatraLogger and only when debug is on; otherwise the call does
        // nothing.
        if (this._showDebug && this._zendatraLogger != null)
            await this._zendatraLogger.LogMessageAsync(message);
    }

    /// <summary>
    /// Aborts an Opayo authorisation
    /// </summary>
    /// <returns>A task that represents the asynchronous operation</returns>
    protected async Task AbortTransactionAsync(
      VoidPaymentResult result,
      OpayoTransaction row,
      Order order)
    {
        // The row is marked aborted and taken out of checking, then saved before the result and
        // note are set.
        row.Status = OpayoTransactionStatus.Aborted;
        row.NextCheckOnUtc = null;
        await this._transactionService.UpdateTransactionAsync(row);
        result.NewPaymentStatus = PaymentStatus.Voided;
        await this.SaveOrderNoteAsync(order, global::a.bnc("", 62146) + row.VendorTxCode + global::a.bnc("", 58357) + row.TransactionId + global::a.bnc("", 60120) + FormatAmount(row.AmountMinor, row.Exponent, row.CurrencyCode) + global::a.bnc("", 59950) + GetModeLabel(row) + global::a.bnc("", 62581), false);
    }

    /// <summary>
    /// Completes a successful capture
    /// </summary>
    /// <returns>A task that represents the asynchronous operation</returns>
    protected async Task CompleteCaptureAsync(
      CapturePaymentResult result,
      OpayoTransaction row,
      Order order,
      string date)
    {
        row.Status = OpayoTransactionStatus.Paid;
        // A capture releases the full amount, the same as an immediate payment in
        // ProcessResponseAsync.
        row.ReleasedAmountMinor = row.AmountMinor;
        row.NextCheckOnUtc = null;
        await this._transactionService.UpdateTransactionAsync(row);
        result.NewPaymentStatus = PaymentStatus.Paid;
        result.CaptureTransactionId = row.TransactionId;
        // The result text joins the a.bnc value with the date, then is trimmed and capped at 400
        // characters.
        result.CaptureTransactionResult = OpayoTextHelper.Cut((global::a.bnc("", 63158) + date).Trim(), 400);
        await this.SaveOrderNoteAsync(order, global::a.bnc("", 59949) + row.VendorTxCode + global::a.bnc("", 61035) + row.TransactionId + global::a.bnc("", 63506) + FormatAmount(row.AmountMinor, row.Exponent, row.CurrencyCode) + global::a.bnc("", 63449) + GetModeLabel(row) + global::a.bnc("", 60416), false);
    }

    /// <summary>
    /// Creates a localized error message
    /// </summary>
    /// <returns>The error message</returns>
    protected async Task<string> GetErrorMessageAsync(OpayoTextHelper.ErrorText error)
    {
        // A null error uses the text for one fixed resource key; otherwise the key's text is used,
        // and when a field key is set its localised text fills the message's format placeholders.
        if (error == null)
            return await this.GetLocalizedAsync(global::a.bnc("", 62899));
        string text = await this.GetLocalizedAsync(error.ResourceKey);
        if (!string.IsNullOrEmpty(error.FieldResourceKey))
            text = string.Format(text, await this.GetLocalizedAsync(error.FieldResourceKey));
        return text;
    }

    #endregion
}
