/*
 * Applies a stored Opayo transaction result to its nopCommerce order once per row, and wraps the
 * Opayo transaction lookup so that API errors give a null result. The ProcessTransactionAsync
 * overload here takes a row and an optional order; the overload that takes credentials and a
 * request is the one that calls Opayo. It writes order fields, notes and host payment-status
 * changes, then sets OrderProcessed and saves the row, and that flag makes later calls return at
 * once.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.OpayoPayment.Domain;
using MelveVo.Plugin.Payments.OpayoPayment.Domain.Api;
using MelveVo.Plugin.Payments.OpayoPayment.Helpers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Orders;
using Nop.Web.Framework.Extensions;

namespace MelveVo.Plugin.Payments.OpayoPayment.Services
{
    public partial class OpayoPaymentManager : IOpayoPaymentManager
    {
        private async Task ProcessTransactionAsync(OpayoTransaction row, Order order = null)
        {
            // OrderProcessed is set only at the end, after every order write, so any early return
            // below leaves the row for a later call.
            if (row == null || row.OrderProcessed)
                return;

            // Only final outcomes are applied: authorised or paid, Failed and Abandoned. Rows in
            // any other status, such as ChallengePending, Completing or Unknown, return untouched
            // and unprocessed.
            if (!IsAuthorisedOrPaid(row) && row.Status != OpayoTransactionStatus.Failed &&
                row.Status != OpayoTransactionStatus.Abandoned)
                return;

            if (order == null)
                order = await LoadOrderForTransactionAsync(row);
            if (order == null)
                return;

            // Checkout rows carry only OrderGuid, so the first link to an order backfills OrderId
            // and order-id lookups then find the row too.
            if (row.OrderId == 0)
                row.OrderId = order.Id;

            if (IsAuthorisedOrPaid(row))
            {
                row.NextCheckOnUtc = null;

                // Money taken for a deleted or cancelled order is only noted and logged, not
                // applied, but the row is still marked processed.
                if (order.Deleted || order.OrderStatus == OrderStatus.Cancelled)
                {
                    await SaveOrderNoteAsync(order,
                        OpayoTextHelper.TransactionNote(Resources.TransactionArrivedOnCancelledOrderMask, row),
                        false);

                    await _logger.WarningAsync(
                        $"Opayo transaction {row.VendorTxCode} arrived for cancelled order #{order.Id}. Manual review is required.");
                }
                else if (order.PaymentStatus == PaymentStatus.Pending)
                {
                    // The same status line, cut to 400 characters, fills the authorization result
                    // and, for Paid rows, the capture result.
                    var safeStatusLine = $"{row.OpayoStatus}, {row.StatusCode}, {row.StatusDetail}".Trim();

                    order.AuthorizationTransactionId = row.TransactionId;
                    order.AuthorizationTransactionCode = row.BankAuthorisationCode;
                    order.AuthorizationTransactionResult = OpayoTextHelper.Cut(safeStatusLine, 400);

                    if (row.Status == OpayoTransactionStatus.Paid)
                    {
                        order.CaptureTransactionId = row.TransactionId;
                        order.CaptureTransactionResult = OpayoTextHelper.Cut(safeStatusLine, 400);
                    }

                    await SaveCardCustomValueAsync(row, order);
                    await _orderService.UpdateOrderAsync(order);

                    await SaveOrderNoteAsync(order,
                        OpayoTextHelper.TransactionNote(Resources.TransactionOrderMarkedProcessedMask, row), false);

                    // Each host transition is guarded by its Can... check. If the host refuses,
                    // the order keeps its new fields and note, but its payment status stays as it
                    // was.
                    if (row.Status == OpayoTransactionStatus.Paid && _orderProcessingService.CanMarkOrderAsPaid(order))
                        await _orderProcessingService.MarkOrderAsPaidAsync(order);
                    else if (row.Status == OpayoTransactionStatus.Authorized &&
                             _orderProcessingService.CanMarkOrderAsAuthorized(order))
                        await _orderProcessingService.MarkAsAuthorizedAsync(order);
                }
                else if (!string.Equals(order.AuthorizationTransactionId, row.TransactionId,
                             StringComparison.OrdinalIgnoreCase))
                {
                    // Reached when the order is no longer Pending and holds a different
                    // authorization transaction id. When the id matches, this row was already
                    // applied, so only the flag is set.
                    await SaveOrderNoteAsync(order,
                        OpayoTextHelper.TransactionNote(Resources.TransactionArrivedAfterOrderPaidMask, row),
                        false);

                    await _logger.WarningAsync(
                        $"Opayo transaction {row.VendorTxCode} arrived for already paid order #{order.Id}, initial status: {order.PaymentStatus}. Manual review is required.");
                }
            }
            else if (row.Status == OpayoTransactionStatus.Failed)
            {
                await SaveOrderNoteAsync(order, OpayoTextHelper.FailedNote(row), false);
            }
            else
            {
                await SaveOrderNoteAsync(order,
                    $"{Resources.TransactionNotProcessed}{row.VendorTxCode}{Resources.TransactionStatusIndicatedNotSure}",
                    false);
            }

            row.OrderProcessed = true;
            await _transactionService.UpdateTransactionAsync(row);

            if (_showDebug)
                await InsertLogAsync(
                    $"Opayo order #{order.Id}, transaction {row.VendorTxCode} processed. DB status: {row.Status}, order payment status: {order.PaymentStatus}");
        }

        /// <summary>
        /// Turns any OpayoApiException into null, logged only in debug mode, so callers treat it as
        /// no answer; other exception types still propagate.
        /// </summary>
        private async Task<OpayoTransactionResponse> GetTransactionSafeAsync((OpayoTransaction Transaction, OpayoCredentials Credentials) context)
        {
            try
            {
                return await _apiClient.GetTransactionAsync(context.Credentials, context.Transaction.TransactionId);
            }
            catch (OpayoApiException ex)
            {
                if (_showDebug)
                    await InsertLogAsync($"Unable to verify Opayo transaction {context.Transaction.VendorTxCode}: {ex.ToShortText()}");
                return null;
            }
        }
    }
}
