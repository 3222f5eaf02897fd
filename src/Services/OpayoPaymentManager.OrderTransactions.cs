/*
 * Answers order-level questions from the stored Opayo transaction rows: which rows belong to an
 * order, what a row's result means for the customer, and whether a new payment may be posted. It
 * also runs a refresh that asks Opayo about unfinished rows. CanRePostAsync and RefreshOrderAsync
 * both start from GetOrderTransactionsAsync, which merges the rows found by order GUID and by
 * order id, newest first. RefreshOrderAsync takes the per-order lock that the pay page also uses,
 * and re-reads each row inside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.OpayoPayment.Domain;
using MelveVo.Plugin.Payments.OpayoPayment.Domain.Api;
using MelveVo.Plugin.Payments.OpayoPayment.Helpers;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Payments.OpayoPayment.Services;

/// <summary>
/// <inheritdoc cref="IOpayoPaymentManager"/>
/// </summary>
public partial class OpayoPaymentManager : IOpayoPaymentManager
{
    /// <summary>
    /// <inheritdoc cref="IOpayoPaymentManager.GetOrderTransactionsAsync(Order)"/>
    /// </summary>
    public virtual async Task<IList<OpayoTransaction>> GetOrderTransactionsAsync(Order order)
    {
        // A null order gives an empty list, so CanRePostAsync reports true for it.
        if (order is null)
        {
            return new List<OpayoTransaction>();
        }

        // Rows are looked up two ways because checkout rows carry only the order GUID until
        // OrderId is backfilled; a row with the same Id is kept once.
        IList<OpayoTransaction> rows = await _transactionService.GetTransactionsByOrderGuidAsync(order.OrderGuid);
        List<OpayoTransaction> all = rows.ToList();
        foreach (OpayoTransaction row in await _transactionService
            .GetTransactionsByOrderIdAsync(order.Id))
        {
            if (all.All(r => r.Id != row.Id))
            {
                all.Add(row);
            }
        }

        // Newest first, with ties broken by the higher Id, so a caller using FirstOrDefault sees
        // the latest attempt.
        return all.OrderByDescending(r => r.CreatedOnUtc)
            .ThenByDescending(r => r.Id).ToList();
    }

    /// <summary>
    /// <inheritdoc cref="IOpayoPaymentManager.GetCustomerMessageAsync(OpayoTransaction)"/>
    /// </summary>
    public virtual async Task<string> GetCustomerMessageAsync(OpayoTransaction row)
    {
        if (row is null)
        {
            return await GetLocalizedAsync("MelveVo.Payments.Opayo.Message.Processing");
        }

        // The local status is checked before Opayo's own status, so an abandoned row shows as
        // cancelled whatever Opayo last returned.
        if (row.Status == OpayoTransactionStatus.Abandoned ||
            row.Status == OpayoTransactionStatus.ChallengePending)
        {
            return await GetLocalizedAsync("MelveVo.Payments.Opayo.Message.Cancelled");
        }

        string opayoStatus = row.OpayoStatus ?? "";
        if (string.Equals(opayoStatus, OpayoStatus.Ok, StringComparison.OrdinalIgnoreCase))
        {
            return await GetLocalizedAsync("MelveVo.Payments.Opayo.Message.Success");
        }

        // An Invalid status reads as declined, except for status code 5018, which is shown as
        // cancelled.
        if (string.Equals(opayoStatus, OpayoStatus.Invalid,
            StringComparison.OrdinalIgnoreCase))
        {
            return await GetLocalizedAsync(row.StatusCode == "5018"
                ? "MelveVo.Payments.Opayo.Message.Cancelled"
                : "MelveVo.Payments.Opayo.Message.Declined");
        }

        if (string.Equals(opayoStatus, OpayoStatus.NotAuthed,
            StringComparison.OrdinalIgnoreCase))
        {
            return await GetLocalizedAsync("MelveVo.Payments.Opayo.Message.Cancelled");
        }

        // Any other Opayo status is mapped from the stored code and detail. The HTTP status is
        // passed as 0 because the row stores none.
        return await GetErrorMessageAsync(OpayoTextHelper.MapError(0, row.StatusCode, null,
            row.StatusCode, row.StatusDetail));
    }

    /// <summary>
    /// <inheritdoc cref="IOpayoPaymentManager.CanRePostAsync(Order)"/>
    /// </summary>
    public virtual async Task<bool> CanRePostAsync(Order order)
    {
        // Blocks a new payment while any row is authorised, paid or still completing. An order
        // with no rows can be re-posted.
        return !(await GetOrderTransactionsAsync(order)).Any(r =>
            IsAuthorisedOrPaid(r) || r.Status == OpayoTransactionStatus.Completing);
    }

    /// <summary>
    /// <inheritdoc cref="IOpayoPaymentManager.RefreshOrderAsync(Order)"/>
    /// </summary>
    public virtual async Task<(bool success, IList<string> messages)> RefreshOrderAsync(
        Order order)
    {
        ArgumentNullException.ThrowIfNull(order, nameof(order));

        List<string> messages = new();
        IList<OpayoTransaction> rows = await GetOrderTransactionsAsync(order);
        // Nothing stored means nothing to refresh, and that is reported as success.
        if (!rows.Any())
        {
            messages.Add(await GetLocalizedAsync("MelveVo.Payments.Opayo.RefreshNoTransactions"));

            return (true, messages);
        }

        bool success = true;
        bool checkedAny = false;
        // Per call, at most 10 unfinished rows that have an Opayo transaction id are queried, in
        // newest-first order.
        foreach (OpayoTransaction row in rows.Where(r =>
            !string.IsNullOrWhiteSpace(r.TransactionId) &&
            IsAwaitingCompletion(r)).Take(10))
        {
            checkedAny = true;
            using OpayoOrderLock.Handle orderLock =
                await OpayoOrderLock.LockAsync(order.OrderGuid, 30000);
            // The lock is taken for each row and released at the end of its iteration. If it
            // cannot be had within 30000, the row is reported busy and the run counts as failed.
            if (!orderLock.Entered)
            {
                success = false;
                messages.Add(string.Format(
                    await GetLocalizedAsync("MelveVo.Payments.Opayo.RefreshError"),
                    row.VendorTxCode + ": " +
                    await GetLocalizedAsync("MelveVo.Payments.Opayo.RefreshBusy")));

                continue;
            }

            // The row is re-read inside the lock because a concurrent pay-page or refresh call may
            // have finished it since the list was read.
            OpayoTransaction current = await _transactionService.GetTransactionByIdAsync(row.Id);
            if (current == null || !IsAwaitingCompletion(current))
            {
                continue;
            }

            (bool found, string error) = await RefreshTransactionAsync(current, null);
            // An error fails the run. A row that Opayo does not know still counts as success and
            // is shown with a "(not found)" suffix.
            if (error != null)
            {
                success = false;
                messages.Add(string.Format(
                    await GetLocalizedAsync("MelveVo.Payments.Opayo.RefreshError"),
                    current.VendorTxCode + ": " + error));

                continue;
            }

            // The resource key is built from the enum name, so a Paid status looks up
            // MelveVo.Payments.Opayo.RefreshStatus.Paid.
            string status = await GetLocalizedAsync("MelveVo.Payments.Opayo.RefreshStatus." +
                current.Status.ToString());
            messages.Add(current.VendorTxCode + ": " + status + (found
                ? ""
                : " (not found)"));
        }

        // This pass filters the list read at the start and hands each authorised or paid row that
        // is not yet applied to ProcessOrderAsync.
        foreach (OpayoTransaction row in rows.Where(r =>
            IsAuthorisedOrPaid(r) && !r.OrderProcessed))
        {
            checkedAny = true;
            await ProcessOrderAsync(row);
        }

        // The completed header is added only when something was checked and nothing failed, and it
        // goes first.
        if (!checkedAny)
        {
            messages.Add(await GetLocalizedAsync("MelveVo.Payments.Opayo.RefreshNoPending"));
        }
        else if (success)
        {
            messages.Insert(0, await GetLocalizedAsync("MelveVo.Payments.Opayo.RefreshCompleted"));
        }

        return (success, messages);
    }
}
