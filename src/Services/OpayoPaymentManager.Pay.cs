/*
 * Takes a card payment through Opayo from two entry points: checkout, before a nopCommerce order
 * exists, and the pay page for an existing order. Both check the settings, the billing address, a
 * repeated card identifier and a positive charge. Both insert a transaction row before calling
 * Opayo, then send it through the API overload of ProcessTransactionAsync, which stores the answer
 * on the row. The pay page also holds the per-order lock and reuses a settled or completing row
 * instead of charging again. It abandons open 3-D challenges and applies the result to the order
 * through the row overload.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.OpayoPayment.Domain;
using MelveVo.Plugin.Payments.OpayoPayment.Helpers;
using Nop.Core.Domain.Orders;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.OpayoPayment.Services;

public partial class OpayoPaymentManager
{
    /// <summary>
    /// Runs the Direct Payment transaction for an earlier checkout.
    /// </summary>
    /// <param name="processPaymentRequest">The request created by nopCommerce.</param>
    /// <param name="card">Card identifier only, never PAN or CVV.</param>
    /// <returns>A settled, pending, failed, or explicit unknown outcome.</returns>
    public virtual async Task<OpayoProcessOutcome> PayAtCheckoutAsync(ProcessPaymentRequest processPaymentRequest, OpayoCardData card)
    {
        ArgumentNullException.ThrowIfNull(processPaymentRequest, "MelveVo.Opayo.Service.Arg.ProcessPaymentRequest");
        ArgumentNullException.ThrowIfNull(card, "MelveVo.Opayo.Service.Arg.Card");

        var settings = await LoadSettingsAsync(processPaymentRequest.StoreId);
        if (!IsConfigured(settings))
            return OpayoProcessOutcome.Failed(await GetLocalizedAsync("MelveVo.Opayo.Service.NotConfigured"));

        var credentials = GetCredentials(settings, settings.UseSandbox);
        var customer = await _customerService.GetCustomerByIdAsync(processPaymentRequest.CustomerId);
        // With no customer, the billing check receives a null address.
        var address = customer == null ? null : await _customerService.GetCustomerBillingAddressAsync(customer);
        var billingWarning = await GetBillingAddressWarningAsync(address);
        if (billingWarning != null)
            return OpayoProcessOutcome.Failed(billingWarning);

        // A card identifier backs only one transaction. A repeat returns the earlier row, with a
        // message about it, instead of charging again.
        var existing = await _transactionService.GetTransactionByCardIdentifierAsync(card.CardIdentifier);
        if (existing != null)
            return OpayoProcessOutcome.Failed(await GetExistingTransactionMessageAsync(existing), existing);

        var charge = await GetCheckoutChargeAsync(processPaymentRequest, settings);
        // A zero or negative charge is refused with the not-configured message.
        if (charge.AmountMinor <= 0)
            return OpayoProcessOutcome.Failed(await GetLocalizedAsync("MelveVo.Opayo.Service.NotConfigured"));

        var row = CreateTransaction(settings, credentials, charge, card);
        row.StoreId = processPaymentRequest.StoreId;
        row.CustomerId = processPaymentRequest.CustomerId;
        // No OrderId exists yet, so the row is tied to the coming order only through OrderGuid,
        // which is how GetOrderTransactionsAsync and the order step find it later.
        row.OrderGuid = processPaymentRequest.OrderGuid;
        row.VendorTxCode = OpayoReference.ForCheckout(settings.VendorTxCodePrefix);

        // The row is saved before Opayo is called, so even a lost answer leaves a record that can
        // be reconciled.
        if (!await TryInsertTransactionAsync(row))
            return OpayoProcessOutcome.Failed(await GetLocalizedAsync("MelveVo.Opayo.Service.NotSaved"));

        var request = await CreateTransactionRequestAsync(address, customer, card, row, null, settings);
        // The API overload stores Opayo's answer. When no answer arrives, it marks the row Unknown
        // with a recheck two minutes later.
        var outcome = await ProcessTransactionAsync(credentials, request, row);
        if (_showDebug)
            await InsertLogAsync($"Order preview, key {row.OrderGuid}, code {row.VendorTxCode}, total {FormatAmount(row.AmountMinor, row.Exponent, row.CurrencyCode)}, status {OpayoTextHelper.StatusText(row)}, outcome {outcome.Kind}");
        return outcome;
    }

    /// <summary>
    /// Sends the existing order to SagePay from the public pay page.
    /// </summary>
    /// <param name="order">Must be a real nopCommerce order, not a cart snapshot.</param>
    public virtual async Task<OpayoProcessOutcome> PayOrderAsync(Order order, OpayoCardData card)
    {
        ArgumentNullException.ThrowIfNull(order, "MelveVo.Opayo.Service.Arg.Order");
        ArgumentNullException.ThrowIfNull(card, "MelveVo.Opayo.Service.Arg.Card");

        // The per-order lock puts this in series with other pay-page clicks and RefreshOrderAsync.
        // After 30000 without the lock, it gives up with the saving-locked message.
        using var orderLock = await OpayoOrderLock.LockAsync(order.OrderGuid, 30000);
        if (!orderLock.Entered)
            return OpayoProcessOutcome.Failed(await GetLocalizedAsync("MelveVo.Opayo.Service.SavingLocked"));

        // The order is reloaded inside the lock so the payable check sees the current order, not
        // the caller's copy.
        order = await _orderService.GetOrderByIdAsync(order.Id);
        if (!CanAcceptOrder(order))
            return OpayoProcessOutcome.Failed(await GetLocalizedAsync("MelveVo.Opayo.Service.OrderNotPayable"));

        var rows = await GetOrderTransactionsAsync(order);
        // Rows are newest first, so this picks the latest settled or completing attempt.
        var done = rows.FirstOrDefault(r => IsAuthorisedOrPaid(r) || r.Status == OpayoTransactionStatus.Completing);
        if (done != null)
        {
            // A settled row is applied to the order, which does nothing if it was already
            // processed, and is reported as success without a new charge. A completing row is
            // reported as unknown.
            if (IsAuthorisedOrPaid(done))
            {
                await ProcessTransactionAsync(done, order);
                return new OpayoProcessOutcome { Kind = OpayoOutcomeKind.Success, Row = done };
            }
            return new OpayoProcessOutcome { Kind = OpayoOutcomeKind.Unknown, Row = done };
        }

        var existing = await _transactionService.GetTransactionByCardIdentifierAsync(card.CardIdentifier);
        if (existing != null)
            return OpayoProcessOutcome.Failed(await GetExistingTransactionMessageAsync(existing), existing);

        // A repeat pay-page click must not leave an old open 3-D attempt able to finish later.
        foreach (var pending in rows.Where(r => r.Status == OpayoTransactionStatus.ChallengePending))
        {
            // OrderProcessed is set so the order step skips the row and writes no note for it.
            // This is saved before the settings, address and amount checks below, so it stands
            // even if one of them then fails.
            pending.Status = OpayoTransactionStatus.Abandoned;
            ClearChallengeData(pending);
            pending.NextCheckOnUtc = null;
            pending.OrderProcessed = true;
            await _transactionService.UpdateTransactionAsync(pending);
        }

        var settings = await LoadSettingsAsync(order.StoreId);
        if (!IsConfigured(settings))
            return OpayoProcessOutcome.Failed(await GetLocalizedAsync("MelveVo.Opayo.Service.NotConfigured"));

        var credentials = GetCredentials(settings, settings.UseSandbox);
        var address = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
        var billingWarning = await GetBillingAddressWarningAsync(address);
        if (billingWarning != null)
            return OpayoProcessOutcome.Failed(billingWarning);

        var charge = await GetOrderChargeAsync(order, settings);
        if (charge.AmountMinor <= 0)
            return OpayoProcessOutcome.Failed(await GetLocalizedAsync("MelveVo.Opayo.Service.NotConfigured"));

        // The VendorTxCode uses the custom order number when one is set, otherwise the numeric
        // order id in invariant culture.
        var orderNumber = string.IsNullOrWhiteSpace(order.CustomOrderNumber)
            ? order.Id.ToString(CultureInfo.InvariantCulture)
            : order.CustomOrderNumber;
        var row = CreateTransaction(settings, credentials, charge, card);
        row.StoreId = order.StoreId;
        row.OrderId = order.Id;
        row.CustomerId = order.CustomerId;
        row.OrderGuid = order.OrderGuid;
        row.FromPayPage = true;
        row.VendorTxCode = OpayoReference.ForOrder(settings.VendorTxCodePrefix, orderNumber);

        // A failed insert is reported with the same message as a lock failure.
        if (!await TryInsertTransactionAsync(row))
            return OpayoProcessOutcome.Failed(await GetLocalizedAsync("MelveVo.Opayo.Service.SavingLocked"));

        var customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);
        var request = await CreateTransactionRequestAsync(address, customer, card, row, null, settings);
        var outcome = await ProcessTransactionAsync(credentials, request, row);
        // Unknown and Challenge outcomes only get an order note because the row is not final.
        // Every other outcome goes to the order step, which ignores rows that are not authorised,
        // paid, failed or abandoned.
        if (outcome.Kind == OpayoOutcomeKind.Unknown)
        {
            await SaveOrderNoteAsync(order,
                $"Payment result unknown. Code: {row.VendorTxCode}, total: {FormatAmount(row.AmountMinor, row.Exponent, row.CurrencyCode)}, status: {OpayoTextHelper.StatusText(row)}, detail: {row.StatusDetail}.",
                false);
        }
        else if (outcome.Kind == OpayoOutcomeKind.Challenge)
        {
            await SaveOrderNoteAsync(order, OpayoTextHelper.TransactionNote("MelveVo.Opayo.Challenge.Required", row), false);
        }
        else
        {
            await ProcessTransactionAsync(row, order);
        }
        if (_showDebug)
            await InsertLogAsync($"Order preview, order {order.Id}, code {row.VendorTxCode}, total {FormatAmount(row.AmountMinor, row.Exponent, row.CurrencyCode)}, status {OpayoTextHelper.StatusText(row)}, outcome {outcome.Kind}");
        return outcome;
    }
}
