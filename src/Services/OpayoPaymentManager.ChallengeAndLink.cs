/*
 * Completes 3-D Secure challenge results, refreshes transactions that are waiting, applies known
 * outcomes to their orders and attaches stored transactions to an order once it exists. Each entry
 * point takes the per-order lock on OrderGuid with a 30000 timeout, then reads the row again by
 * id, because a value read before the lock may be stale. Challenge completion claims the row from
 * ChallengePending to Completing before it posts the cRes. When the outcome stays unclear, it
 * reads the transaction back from Opayo and otherwise sets NextCheckOnUtc so recovery checks it
 * later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.OpayoPayment.Domain;
using MelveVo.Plugin.Payments.OpayoPayment.Helpers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Payments.OpayoPayment.Services
{
    public partial class OpayoPaymentManager : IOpayoPaymentManager
    {
        /// <summary>
        /// Completes the 3-D Secure challenge. Returns the updated transaction.
        /// </summary>
        public virtual async Task<OpayoTransaction> CompleteChallengeAsync(string token, string cRes)
        {
            // An unknown token gives null to the caller; every other path returns a row.
            var row = await _transactionService.GetTransactionByTokenAsync(token);
            if (row == null)
                return null;

            // A second post of the same result finds the row moved on and gets it back unchanged,
            // with no lock and no call to Opayo.
            if (row.Status != OpayoTransactionStatus.ChallengePending)
                return row;

            // The lock is released only when the method returns, so it is held across the Opayo
            // calls and the retry delays below.
            using var orderLock = await OpayoOrderLock.LockAsync(row.OrderGuid, 30000);
            if (!orderLock.Entered)
            {
                // Another processor/completer owns this order; re-read and leave.
                return await _transactionService.GetTransactionByIdAsync(row.Id) ?? row;
            }

            row = await _transactionService.GetTransactionByIdAsync(row.Id);
            if (row == null || row.Status != OpayoTransactionStatus.ChallengePending)
                return row;

            var order = await LoadOrderForTransactionAsync(row);
            // The order can no longer take the charge when it is missing, deleted, cancelled or
            // not Pending, so the row is closed as Abandoned and Opayo is not asked to complete
            // the challenge.
            if (order == null || order.Deleted || order.OrderStatus == OrderStatus.Cancelled || order.PaymentStatus != PaymentStatus.Pending)
            {
                row.Status = OpayoTransactionStatus.Abandoned;
                ClearChallengeData(row);
                row.NextCheckOnUtc = null;
                // Prevent recovery from re-processing this row.
                row.OrderProcessed = true;
                // This links the row to the order it was found for when the row had no order id
                // yet.
                if (order != null && row.OrderId == 0)
                    row.OrderId = order.Id;
                await _transactionService.UpdateTransactionAsync(row);
                if (order != null)
                {
                    await SaveOrderNoteAsync(order, $"Opayo transaction {row.VendorTxCode} was abandoned after a challenge completion came back on order ({order.OrderStatus} / {order.PaymentStatus}).", false);
                }
                return row;
            }

            // A blank cRes leaves the row ChallengePending and unclaimed, so a later post with a
            // value can still complete it.
            if (string.IsNullOrWhiteSpace(cRes))
                return row;

            // When the claim reports false, another completer is assumed to own the row; the
            // stored row is returned and Opayo is not called.
            if (!await _transactionService.TryClaimAsync(row.Id, OpayoTransactionStatus.ChallengePending, OpayoTransactionStatus.Completing))
                return await _transactionService.GetTransactionByIdAsync(row.Id) ?? row;

            row = await _transactionService.GetTransactionByIdAsync(row.Id);
            if (row.OrderId == 0)
                row.OrderId = order.Id;

            // Credentials follow the row's store and its IsTest flag, not the current request.
            var settings = await LoadSettingsAsync(row.StoreId);
            var credentials = GetCredentials(settings, row.IsTest);
            var readUnknown = false;

            try
            {
                var response = await _apiClient.CompleteThreeDSChallengeAsync(credentials, row.TransactionId, cRes.Trim());
                // The third argument is false for Opayo's direct answer here, and true below where
                // the response was read back.
                await ProcessResponseAsync(response, row, false);
                await ProcessTransactionAsync(row, order);
                return row;
            }
            catch (OpayoApiException ex) when (!ex.IsTransport)
            {
                // A server-reported error on the challenge POST is ambiguous: Opayo may
                // nevertheless have applied the result. Re-read before treating it as definitive.
                OpayoApiException readExc = null;
                try
                {
                    // This is the server-error path: the challenge is read back once before the
                    // row is treated as failed.
                    var current = await _apiClient.GetTransactionAsync(credentials, row.TransactionId);
                    // A null read or a status of "ERROR" is not taken as the outcome and falls
                    // through to the checks below.
                    if (current != null && !string.Equals(current.Status, "ERROR", StringComparison.OrdinalIgnoreCase))
                    {
                        if (_showDebug)
                            await InsertLogAsync($"Challenge completion for {row.VendorTxCode} returned {ex.ToShortText()}, but a read shows {current.Status} ({current.StatusCode}).");
                        await ProcessResponseAsync(current, row, true);
                        await ProcessTransactionAsync(row, order);
                        return row;
                    }
                }
                catch (OpayoApiException readEx)
                {
                    readExc = readEx;
                }

                // readExc is set only when the read threw; a read that returned nothing usable
                // leaves readUnknown false.
                if (readExc != null)
                {
                    if (_showDebug)
                        await InsertLogAsync($"Challenge completion for {row.VendorTxCode} returned {ex.ToShortText()} and the recovery read failed with {readExc.ToShortText()}.");
                    // A transport failure on the read leaves the outcome indeterminate for recovery.
                    readUnknown = readExc.IsTransport;
                }

                // This is reached after a server error whose read-back was empty, ERROR or failed
                // without a transport fault. The row is then recorded as Failed with the
                // exception's code, and nothing is left scheduled.
                if (!readUnknown)
                {
                    row.Status = OpayoTransactionStatus.Failed;
                    row.StatusCode = ex.Code;
                    row.StatusDetail = ex.ToShortText();
                    ClearChallengeData(row);
                    row.NextCheckOnUtc = null;
                    await _transactionService.UpdateTransactionAsync(row);
                    await ProcessTransactionAsync(row, order);
                    return row;
                }
            }
            catch (OpayoApiException ex)
            {
                // A transport failure on the challenge post itself falls through to the read-back
                // loop.
                if (_showDebug)
                    await InsertLogAsync($"Challenge completion for {row.VendorTxCode} was indeterminate: {ex.ToShortText()}.");
            }

            // Indeterminate: Opayo may still hold the outcome.
            // Re-read the transaction a couple of times before leaving it for recovery.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                // Two attempts, each after a 5 second delay, add at least 10 seconds while the
                // order lock is still held.
                await Task.Delay(5000);
                try
                {
                    var current = await _apiClient.GetTransactionAsync(credentials, row.TransactionId);
                    if (current != null && !string.Equals(current.Status, "ERROR", StringComparison.OrdinalIgnoreCase))
                    {
                        await ProcessResponseAsync(current, row, true);
                        await ProcessTransactionAsync(row, order);
                        return row;
                    }
                }
                catch (OpayoApiException readEx)
                {
                    if (_showDebug)
                        await InsertLogAsync($"Post-challenge read for {row.VendorTxCode} attempt {attempt + 1} failed: {readEx.ToShortText()}.");
                }
            }

            // If neither read gave an outcome, the row keeps the status it had after the claim and
            // is scheduled for a check in 2 minutes.
            row.NextCheckOnUtc = DateTime.UtcNow.AddMinutes(2);
            await _transactionService.UpdateTransactionAsync(row);
            await SaveOrderNoteAsync(order, $"Opayo transaction {row.VendorTxCode} 3D Secure challenge could not be confirmed; it will be checked automatically.", false);
            return row;
        }

        /// <summary>
        /// Refreshes a pending 3-D Secure transaction from Opayo.
        /// </summary>
        public virtual async Task<OpayoTransaction> RefreshAsync(OpayoTransaction row)
        {
            // Only rows with an Opayo transaction id that are ChallengePending, Completing or
            // Unknown are refreshed; any other row comes back as passed in.
            if (row == null || string.IsNullOrWhiteSpace(row.TransactionId) || !IsAwaitingCompletion(row))
                return row;

            using var orderLock = await OpayoOrderLock.LockAsync(row.OrderGuid, 30000);
            // If another caller holds the order, the caller's own row object is returned
            // unchanged.
            if (!orderLock.Entered)
                return row;

            var current = await _transactionService.GetTransactionByIdAsync(row.Id);
            if (current == null || string.IsNullOrWhiteSpace(current.TransactionId) || !IsAwaitingCompletion(current))
                return current ?? row;

            // The refresh works on the fresh copy, which is then returned instead of the argument.
            await RefreshTransactionAsync(current, null);
            return current;
        }

        /// <summary>
        /// Processes the nop order state for a transaction whose payment outcome is known.
        /// </summary>
        public virtual async Task ProcessOrderAsync(OpayoTransaction row)
        {
            // Processed rows are skipped before locking; the copy read again under the lock is
            // what gets applied.
            if (row == null || row.OrderProcessed)
                return;

            using var orderLock = await OpayoOrderLock.LockAsync(row.OrderGuid, 30000);
            if (!orderLock.Entered)
                return;
            var current = await _transactionService.GetTransactionByIdAsync(row.Id);
            if (current != null)
                await ProcessTransactionAsync(current, null);
        }

        /// <summary>
        /// Links unlinked Opayo transactions to an existing nop order.
        /// </summary>
        public virtual async Task LinkOrderAsync(Order order)
        {
            if (order == null)
                return;

            try
            {
                // Only transactions stored under this order's OrderGuid are considered.
                var rows = await _transactionService.GetTransactionsByOrderGuidAsync(order.OrderGuid);
                if (!rows.Any())
                    return;

                var linked = new List<OpayoTransaction>();
                // Only rows with no order id are linked; failed ones are also marked processed, so
                // ProcessOrderAsync skips them.
                foreach (var row in rows.Where(r => r.OrderId == 0))
                {
                    row.OrderId = order.Id;
                    if (row.Status == OpayoTransactionStatus.Failed)
                        row.OrderProcessed = true;
                    linked.Add(row);
                }

                // Which matching row comes first depends on the order of the list the transaction
                // service returns.
                var newest = rows.FirstOrDefault(r => IsAuthorisedOrPaid(r) || r.Status == OpayoTransactionStatus.ChallengePending || r.Status == OpayoTransactionStatus.Completing);
                // A matching row is only acted on when this call linked it, so rows linked earlier
                // get no new notes.
                if (newest != null && linked.Contains(newest))
                {
                    if (IsAuthorisedOrPaid(newest))
                    {
                        // Adopt the authorising transaction only when the order's
                        // authorisation id matches it.
                        if (string.Equals(order.AuthorizationTransactionId, newest.TransactionId, StringComparison.OrdinalIgnoreCase))
                        {
                            // When the order's authorisation id matches and the order is already
                            // Paid or Authorized, the row is marked processed and no further check
                            // is scheduled, so it is not applied a second time.
                            if (order.PaymentStatus == PaymentStatus.Paid || order.PaymentStatus == PaymentStatus.Authorized)
                            {
                                newest.OrderProcessed = true;
                                newest.NextCheckOnUtc = null;
                            }
                        }

                        await SaveOrderNoteAsync(order, OpayoTextHelper.TransactionNote("Opayo recovered transaction SUCCESS for order", newest), false);
                    }
                    else
                    {
                        await SaveOrderNoteAsync(order, OpayoTextHelper.TransactionNote("Opayo recovered transaction FAILURE for order", newest), false);
                    }

                    var workingCurrency = await _workContext.GetWorkingCurrencyAsync();
                    // The warning is written only when the row's currency matches neither the
                    // customer's currency nor the working currency; nothing is changed.
                    if (!string.Equals(newest.CurrencyCode, order.CustomerCurrencyCode?.Trim(), StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(newest.CurrencyCode, workingCurrency?.CurrencyCode?.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        await _logger.WarningAsync($"Opayo currency recorded on order {order.Id} does not match the order currency - order {newest.VendorTxCode}, currency {newest.CurrencyCode}, customer currency {order.CustomerCurrencyCode}, working currency {workingCurrency?.CurrencyCode}.");
                    }
                }

                // The linked rows, including any flags set on the chosen row, are saved before
                // processing. ProcessOrderAsync reads the row again by id, and without this save
                // it would not see the new order id.
                foreach (var row in linked)
                    await _transactionService.UpdateTransactionAsync(row);

                // An adopted row that holds money and was not marked processed is applied to the
                // order here.
                if (newest != null && IsAuthorisedOrPaid(newest) && !newest.OrderProcessed)
                    await ProcessOrderAsync(newest);

                if (_showDebug)
                    await InsertLogAsync($"Linked to order {order.Id} ({order.OrderGuid}): {linked.Count} Opayo transaction(s); newest {newest?.VendorTxCode} status {newest?.Status}.");
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so a linking failure never reaches the
                // caller.
                await _logger.ErrorAsync($"Error linking Opayo transactions to order {order.Id}: {ex.Message}", ex);
            }
        }
    }
}
