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
            return OpayoProcessOutcome.Failed(await RequiredAsync("MelveVo.Opayo.Service.NotConfigured"));

        var credentials = GetCredentials(settings, settings.UseSandbox);
        var customer = await customerService.GetCustomerByIdAsync(processPaymentRequest.CustomerId);
        var address = customer == null ? null : await customerService.GetCustomerBillingAddressAsync(customer);
        var billingWarning = await GetBillingAddressWarningAsync(address);
        if (billingWarning != null)
            return OpayoProcessOutcome.Failed(billingWarning);

        var existing = await transactionService.GetTransactionByCardIdentifierAsync(card.CardIdentifier);
        if (existing != null)
            return OpayoProcessOutcome.Failed(await TransactionExistsMessageAsync(existing), existing);

        var charge = await GetCheckoutChargeAsync(processPaymentRequest, settings);
        if (charge.AmountMinor <= 0)
            return OpayoProcessOutcome.Failed(await RequiredAsync("MelveVo.Opayo.Service.NotConfigured"));

        var row = NewTransaction(settings, credentials, charge, card);
        row.StoreId = processPaymentRequest.StoreId;
        row.CustomerId = processPaymentRequest.CustomerId;
        row.OrderGuid = processPaymentRequest.OrderGuid;
        row.VendorTxCode = OpayoReference.ForCheckout(settings.VendorTxCodePrefix);

        if (!await SaveNewTransactionAsync(row))
            return OpayoProcessOutcome.Failed(await RequiredAsync("MelveVo.Opayo.Service.NotSaved"));

        var notificationBase = await GetBaseUrlAsync(row.StoreId);
        var request = await BuildApiRequestAsync(settings, row, card, customer, address, "/Plugins/Payments.OpayoPayment/ChallengeReturn" + notificationBase);
        var outcome = await ProcessTransactionAsync(credentials, request, row);
        if (debug)
            await LogAsync($"Order preview, key {row.OrderGuid}, code {row.VendorTxCode}, total {FormatMinor(row.AmountMinor, row.Exponent, row.CurrencyCode)}, status {GetStatusText(row)}, outcome {outcome.Kind}");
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

        using var orderLock = await OpayoOrderLock.LockAsync(order.OrderGuid, 30000);
        if (!orderLock.Entered)
            return OpayoProcessOutcome.Failed(await RequiredAsync("MelveVo.Opayo.Service.SavingLocked"));

        order = await orderService.GetOrderByIdAsync(order.Id);
        if (!IsPayableOrder(order))
            return OpayoProcessOutcome.Failed(await LocalizeAsync("MelveVo.Opayo.Service.OrderNotPayable"));

        var rows = await GetOrderTransactionsAsync(order);
        var done = rows.FirstOrDefault(r => HasValidPayment(r) || r.Status == OpayoTransactionStatus.Completing);
        if (done != null)
        {
            if (HasValidPayment(done))
            {
                await MarkWallAsync(done, order);
                return new OpayoProcessOutcome { Kind = OpayoOutcomeKind.Success, Row = done };
            }
            return new OpayoProcessOutcome { Kind = OpayoOutcomeKind.Unknown, Row = done };
        }

        var existing = await transactionService.GetTransactionByCardIdentifierAsync(card.CardIdentifier);
        if (existing != null)
            return OpayoProcessOutcome.Failed(await TransactionExistsMessageAsync(existing), existing);

        // A repeat pay-page click must not leave an old open 3-D attempt able to finish later.
        foreach (var pending in rows.Where(r => r.Status == OpayoTransactionStatus.ChallengePending))
        {
            pending.Status = OpayoTransactionStatus.Abandoned;
            FinishState(pending);
            pending.NextCheckOnUtc = null;
            pending.OrderProcessed = true;
            await transactionService.UpdateTransactionAsync(pending);
        }

        var settings = await LoadSettingsAsync(order.StoreId);
        if (!IsConfigured(settings))
            return OpayoProcessOutcome.Failed(await RequiredAsync("MelveVo.Opayo.Service.NotConfigured"));

        var credentials = GetCredentials(settings, settings.UseSandbox);
        var address = await addressService.GetAddressByIdAsync(order.BillingAddressId);
        var billingWarning = await GetBillingAddressWarningAsync(address);
        if (billingWarning != null)
            return OpayoProcessOutcome.Failed(billingWarning);

        var charge = await GetOrderChargeAsync(order, settings);
        if (charge.AmountMinor <= 0)
            return OpayoProcessOutcome.Failed(await RequiredAsync("MelveVo.Opayo.Service.NotConfigured"));

        var orderNumber = string.IsNullOrWhiteSpace(order.CustomOrderNumber)
            ? order.Id.ToString(CultureInfo.InvariantCulture)
            : order.CustomOrderNumber;
        var row = NewTransaction(settings, credentials, charge, card);
        row.StoreId = order.StoreId;
        row.OrderId = order.Id;
        row.CustomerId = order.CustomerId;
        row.OrderGuid = order.OrderGuid;
        row.FromPayPage = true;
        row.VendorTxCode = OpayoReference.ForOrder(settings.VendorTxCodePrefix, orderNumber);

        if (!await SaveNewTransactionAsync(row))
            return OpayoProcessOutcome.Failed(await RequiredAsync("MelveVo.Opayo.Service.SavingLocked"));

        var customer = await customerService.GetCustomerByIdAsync(order.CustomerId);
        var notificationBase = await GetBaseUrlAsync(order.StoreId);
        var request = await BuildApiRequestAsync(settings, row, card, customer, address, "/Plugins/Payments.OpayoPayment/PayOrderChallengeReturn/" + orderNumber + "?orderGuid=" + notificationBase);
        var outcome = await ProcessTransactionAsync(credentials, request, row);
        if (outcome.Kind == OpayoOutcomeKind.Unknown)
        {
            await SaveOrderNoteAsync(order,
                $"Payment result unknown. Code: {row.VendorTxCode}, total: {FormatMinor(row.AmountMinor, row.Exponent, row.CurrencyCode)}, status: {GetStatusText(row)}, detail: {row.StatusDetail}.",
                false);
        }
        else if (outcome.Kind == OpayoOutcomeKind.Challenge)
        {
            await SaveOrderNoteAsync(order, OpayoTextHelper.TransactionNote("MelveVo.Opayo.Challenge.Required", row), false);
        }
        else
        {
            await MarkWallAsync(row, order);
        }
        if (debug)
            await LogAsync($"Order preview, order {order.Id}, code {row.VendorTxCode}, total {FormatMinor(row.AmountMinor, row.Exponent, row.CurrencyCode)}, status {GetStatusText(row)}, outcome {outcome.Kind}");
        return outcome;
    }
}
