/*
 * Runs one pass of the background check over Opayo transactions whose next check time has come,
 * handling each row under a per-order lock so it cannot race another request for the same order.
 * Each row is re-read, its attempt count raised, and then routed by status. Challenge rows with a
 * provider transaction id are queried through QueryThenConfirmAsync or abandoned once too old, and
 * Unknown rows are logged for an operator. Authorised or paid rows are linked to their order, or
 * flagged as orphans after a grace window. Branches set NextCheckOnUtc, where a later time keeps
 * the row in rotation and null takes it out, and a failure on one row is logged and rescheduled
 * without stopping the rest of the batch.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.OpayoPayment.Domain;
using MelveVo.Plugin.Payments.OpayoPayment.Helpers;
using MelveVo.Plugin.Payments.OpayoPayment.Models;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Core.Domain.Messages;
using Nop.Services.Messages;
using Nop.Services.Catalog;

namespace MelveVo.Plugin.Payments.OpayoPayment.Services
{
    public partial class OpayoPaymentManager : IOpayoPaymentManager
    {
        #region Reconciler

        /// <summary>
        /// Takes no arguments and returns nothing, and per-row errors are caught inside the loop so
        /// one bad row cannot end the run. Rows are fetched up to OpayoDefaults.TaskBatch at a
        /// time, so a large backlog drains over several runs.
        /// </summary>
        public virtual async Task ReconcileAsync()
        {
            // One timestamp serves the whole batch, so every due, back-off and age test below
            // compares against the start of the run, and a row that comes due mid-run waits for
            // the next pass.
            var now = DateTime.UtcNow;

            var rows = await _transactionService.GetDueTransactionsAsync(now, OpayoDefaults.TaskBatch);

            foreach (var due in rows)
            {
                try
                {
                    // The lock is keyed by the order GUID, not the row id, so it also excludes
                    // other code handling the same order. If it is not entered within the 5000
                    // passed as the wait, nothing is written and the row stays due for the next
                    // run.
                    using (var orderLock = await OpayoOrderLock.LockAsync(due.OrderGuid, 5000))
                    {
                        // Another request could complete an order in the seconds between
                        // GetDueTransactionsAsync's snapshot and this lock; re-read
                        // and discard the stale snapshot if so.
                        if (!orderLock.Entered)
                            continue;

                        // The row is skipped if it was deleted, if its checks were cleared, or if
                        // its next check was pushed past the start of this run.
                        var transaction = await _transactionService.GetTransactionByIdAsync(due.Id);
                        if (transaction == null || transaction.NextCheckOnUtc == null
                            || transaction.NextCheckOnUtc > now)
                            continue;

                        // The increment is only in memory here; it is stored by the
                        // UpdateTransactionAsync of whichever branch follows.
                        transaction.CheckAttempts++;

                        if (transaction.Status == OpayoTransactionStatus.ChallengePending
                            || transaction.Status == OpayoTransactionStatus.Completing
                            || transaction.Status == OpayoTransactionStatus.Unknown)
                        {
                            // A 3DS challenge in flight. If Opayo finished it but our browser notification
                            // never landed, resolve through the provider query; if still in challenge,
                            // back off and retry.
                            // Challenge rows with no TransactionId are never looked up here.
                            if (!string.IsNullOrWhiteSpace(transaction.TransactionId))
                            {
                                // The challenge's age is measured from when it was issued, falling
                                // back to row creation when no issue time was recorded.
                                var made = transaction.ChallengeIssuedOnUtc ?? transaction.CreatedOnUtc;
                                // A fresh challenge gets time to finish in the browser. For a
                                // ChallengePending row issued one minute ago, made is later than
                                // now minus two minutes, so the next check is set two minutes
                                // ahead and no provider query is made. Unknown rows skip this wait
                                // and are queried at once.
                                if (transaction.Status != OpayoTransactionStatus.Unknown && made > now.AddMinutes(-2))
                                {
                                    transaction.NextCheckOnUtc = now.AddMinutes(2);
                                    await _transactionService.UpdateTransactionAsync(transaction);
                                    continue;
                                }

                                // Asks the provider for the transaction's state with no order; a
                                // true flag or a non-null outcome means the query produced an
                                // answer.
                                var (resolved, outcome) = await QueryThenConfirmAsync(transaction, null);

                                if (resolved || outcome != null)
                                {
                                    // Even with an answer the row may still be waiting to
                                    // complete, so it is rechecked in five minutes rather than
                                    // dropped.
                                    if (IsAwaitingCompletion(transaction))
                                    {
                                        transaction.NextCheckOnUtc = now.AddMinutes(5);
                                        await _transactionService.UpdateTransactionAsync(transaction);
                                    }

                                    continue;
                                }

                                // With no answer and a challenge older than
                                // ChallengeAbandonMinutes, the challenge is given up.
                                if (made < now.AddMinutes(-OpayoDefaults.ChallengeAbandonMinutes))
                                {
                                    transaction.Status = OpayoTransactionStatus.Abandoned;
                                    ClearChallengeData(transaction);
                                    transaction.NextCheckOnUtc = null;
                                    // The abandoned state and cleared challenge data are saved
                                    // before ProcessTransactionAsync runs with no order.
                                    await _transactionService.UpdateTransactionAsync(transaction);

                                    await ProcessTransactionAsync(transaction, null);
                                    continue;
                                }

                                // The row is still unanswered but within the abandon window, so it
                                // is polled again in five minutes.
                                transaction.NextCheckOnUtc = now.AddMinutes(5);
                                await _transactionService.UpdateTransactionAsync(transaction);

                                continue;
                            }
                        }

                        // Unknown rows that have a transaction id always leave the challenge block
                        // above, so only Unknown rows without one reach this branch.
                        if (transaction.Status == OpayoTransactionStatus.Unknown)
                        {
                            // The provider contradicts our local state and we can't tell which
                            // completed. Surface loudly rather than guess.
                            await _logger.WarningAsync($"Opayo: transaction {transaction.VendorTxCode} for " +
                                $"{FormatAmount(transaction.AmountMinor, transaction.Exponent, transaction.CurrencyCode)} " +
                                $"on store {transaction.StoreId}, last known {OpayoTextHelper.StatusText(transaction)}; status UNKNOWN, created " +
                                $"{transaction.CreatedOnUtc:yyyy-MM-dd HH:mm:ss} UTC. Needs operator reconciliation.",
                                null, null);

                            // Clearing the next check takes the row out of automatic checking,
                            // since the re-read test above skips any row whose NextCheckOnUtc is
                            // null.
                            transaction.NextCheckOnUtc = null;
                            await _transactionService.UpdateTransactionAsync(transaction);
                            continue;
                        }

                        // A payment the provider accepted must end up attached to an order, which
                        // is looked up by id and then by GUID.
                        if (IsAuthorisedOrPaid(transaction))
                        {
                            var order = await LoadOrderForTransactionAsync(transaction);
                            if (order != null)
                            {
                                // Checks end once an order exists, whether or not the link below
                                // runs.
                                transaction.NextCheckOnUtc = null;
                                await _transactionService.UpdateTransactionAsync(transaction);

                                // Releasing the lock before re-entering keeps the lock non-reentrant.
                                if (transaction.OrderId == 0 || !transaction.OrderProcessed)
                                {
                                    orderLock.Dispose();
                                    // Linking runs only when the row has no order id yet or its
                                    // order is not marked processed; otherwise the row simply
                                    // stops being checked.
                                    await LinkOrderAsync(order);
                                }

                                continue;
                            }

                            // Linkable but no order found - grace window before flagging it.
                            if (transaction.CreatedOnUtc > now.AddMinutes(-OpayoDefaults.OrphanPaymentMinutes))
                            {
                                // The row wakes exactly when the grace window ends. With a
                                // 30-minute window, a row created 10 minutes ago is next checked
                                // 20 minutes from now, and only then is it reported.
                                transaction.NextCheckOnUtc = transaction.CreatedOnUtc.AddMinutes(OpayoDefaults.OrphanPaymentMinutes);
                                await _transactionService.UpdateTransactionAsync(transaction);
                                continue;
                            }

                            // The grace window is over and there is still no order, so a warning
                            // is logged with amount, store and transaction id. The row then falls
                            // through to stop further checks, so the warning is not repeated each
                            // run.
                            await _logger.WarningAsync($"Opayo: transaction {transaction.VendorTxCode} for " +
                                $"{FormatAmount(transaction.AmountMinor, transaction.Exponent, transaction.CurrencyCode)} " +
                                $"on store {transaction.StoreId}, last known {OpayoTextHelper.StatusText(transaction)}; no order linked to TxId " +
                                $"{transaction.TransactionId}. Needs operator action.",
                                null, null);
                        }

                        // This is reached by orphan rows after their warning and by any status not
                        // handled above, such as challenge rows without a transaction id when they
                        // are not authorised or paid; their checks stop here.
                        transaction.NextCheckOnUtc = null;
                        await _transactionService.UpdateTransactionAsync(transaction);
                    }
                }
                catch (Exception exc)
                {
                    // The error is logged with the snapshot's vendor code and order id, since the
                    // re-read row may not be available.
                    await _logger.ErrorAsync($"Opayo: reconciler failed on {due.VendorTxCode} (order {due.OrderId}): {exc.Message}", exc, null);

                    if (_showDebug)
                        await InsertLogAsync($"Opayo: reconciler failed on {due.VendorTxCode} - {exc}");

                    // Rescheduling is wrapped in its own try, so a database failure here cannot
                    // stop the remaining rows.
                    try
                    {
                        // The row is reloaded instead of reusing the in-memory copy, whose state
                        // is uncertain after the exception.
                        var failed = await _transactionService.GetTransactionByIdAsync(due.Id);
                        if (failed != null)
                        {
                            failed.CheckAttempts++;
                            // Failed checks retry every five minutes up to a cap: a count of 18
                            // becomes 19 and is retried, while 19 becomes 20 and the row leaves
                            // checking.
                            failed.NextCheckOnUtc = failed.CheckAttempts < 20
                                ? DateTime.UtcNow.AddMinutes(5) : null;
                            await _transactionService.UpdateTransactionAsync(failed);
                        }
                    }
                    catch
                    {
                        // best effort
                    }
                }
            }

            // The summary is logged only with debug on and a non-empty batch, and the count covers
            // all rows fetched, including skipped ones.
            if (_showDebug && rows.Any())
                await InsertLogAsync($"Opayo: reconciled {rows.Count} transaction check(s).");
        }

        #endregion
    }
}
