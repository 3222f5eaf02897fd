/*
 * Tests what happens to orders after a charge: capture and void of deferred payments, partial and
 * full refunds, the admin order panel, scheduled reconciliation, and the refusal of recurring
 * payments. Orders are made by charging and placing on the shared host. Deferred orders are made
 * by switching the transaction type for a single charge. Admin actions go through the host's order
 * page over HTTP. Second attempts that must fail call the processor directly in a scope, which
 * returns the error list. RowAsync expects each order to have exactly one transaction row and
 * reads it back after each action.
 */
using System.Globalization;
using MelveVo.Plugin.Payments.OpayoPayment;
using MelveVo.Plugin.Payments.OpayoPayment.Domain;
using MelveVo.Plugin.Payments.OpayoPayment.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.ScheduleTasks;
using Xunit;

namespace OpayoPayment.Tests;

/// <summary>Capture, void, refund, the admin order panel, reconciliation, recurring payments</summary>
[Collection(nameof(Shop))]
public class OrderActionTests(Shop shop)
{
    private async Task<Order> PaidOrderAsync() => (await shop.PlaceAsync(await shop.ChargeAsync())).Order;

    /// <summary>
    /// Switches the stored transaction type to deferred for one charge and always switches it back,
    /// even when the status check fails, so later tests charge normally.
    /// </summary>
    private async Task<Order> DeferredOrderAsync()
    {
        await shop.SettingsAsync(s => s.TransactionType = OpayoTransactionType.Deferred);
        try
        {
            var charge = await shop.ChargeAsync();
            // A deferred charge is only authorised; taking the money is left to the capture.
            Assert.Equal(PaymentStatus.Authorized, charge.Result.NewPaymentStatus);
            return (await shop.PlaceAsync(charge)).Order;
        }
        finally
        {
            await shop.SettingsAsync(s => s.TransactionType = OpayoTransactionType.Payment);
        }
    }

    /// <summary>A payment button of the host's admin order page; the page it returns to</summary>
    private async Task<string> AdminAsync(string action, Order order, decimal? amount = null)
    {
        var form = new Dictionary<string, string>();
        // Without an amount the form is empty. When an amount is given, it is written in the
        // invariant culture, so the decimal separator is a point whatever culture runs the tests.
        if (amount != null)
            form["amountToRefund"] = amount.Value.ToString(CultureInfo.InvariantCulture);
        return await shop.FollowAsync(await shop.PostAsync($"/Admin/Order/{action}/{order.Id}", form));
    }

    /// <summary>
    /// Loads the order again inside the scope and passes it, with the processor, to the action, so
    /// the call sees the state stored after earlier admin actions.
    /// </summary>
    private Task<IList<string>> ProcessorAsync(Func<OpayoPaymentProcessor, Order, Task<IList<string>>> action, Order order) =>
        shop.InScope(async sp => await action(await Shop.ProcessorAsync(sp), await sp.GetRequiredService<IOrderService>().GetOrderByIdAsync(order.Id)));

    /// <summary>
    /// Single fails if an order has no transaction row or more than one.
    /// </summary>
    private async Task<OpayoTransaction> RowAsync(Order order) => (await shop.TransactionsAsync(order.OrderGuid)).Single();

    [Fact]
    public async Task Capture_TakesTheDeferredPayment_ASecondCaptureIsRefused()
    {
        var order = await DeferredOrderAsync();

        var page = await AdminAsync("Capture", order);
        // The second capture goes straight to the processor so its error list can be read.
        var again = await ProcessorAsync(async (p, o) => (await p.CaptureAsync(new CapturePaymentRequest { Order = o })).Errors, order);

        Assert.DoesNotContain("class=\"notify-Error\"", page);
        Assert.Equal(PaymentStatus.Paid, (await shop.OrderAsync(order.Id)).PaymentStatus);
        var row = await RowAsync(order);
        // The whole 25.00 is released, 2500 minor units, and the row stays linked to the order.
        Assert.Equal((order.Id, OpayoTransactionStatus.Paid, 2500L), (row.OrderId, row.Status, row.ReleasedAmountMinor));
        // Once captured, the row is no longer deferred, which is the reason given for refusing the
        // second capture.
        Assert.Equal(PluginLog.CaptureMessages.NotDeferred, Assert.Single(again));
    }

    [Fact]
    public async Task Void_ReleasesTheDeferredPayment_RefusedOnceCaptured()
    {
        var order = await DeferredOrderAsync();
        // A payment-type order, taken at once, is used to show that void is refused after capture.
        var paid = await PaidOrderAsync();

        await AdminAsync("Void", order);
        var refused = await ProcessorAsync(async (p, o) => (await p.VoidAsync(new VoidPaymentRequest { Order = o })).Errors, paid);

        Assert.Equal(PaymentStatus.Voided, (await shop.OrderAsync(order.Id)).PaymentStatus);
        // The voided order's row is kept, marked aborted.
        Assert.Equal(OpayoTransactionStatus.Aborted, (await RowAsync(order)).Status);
        Assert.Equal(PluginLog.VoidMessages.AlreadyCaptured, Assert.Single(refused));
    }

    [Fact]
    public async Task Refund_PartialThenTheRest()
    {
        var partial = await PaidOrderAsync();

        // 10.00 of 25.00 leaves the order partly refunded. The next 15.00 brings the refunds to
        // 25.00 and the order to fully refunded.
        await AdminAsync("PartiallyRefund", partial, 10M);
        Assert.Equal(PaymentStatus.PartiallyRefunded, (await shop.OrderAsync(partial.Id)).PaymentStatus);
        await AdminAsync("PartiallyRefund", partial, 15M);

        Assert.Equal(PaymentStatus.Refunded, (await shop.OrderAsync(partial.Id)).PaymentStatus);
        var refunds = await shop.InScope(sp => sp.GetRequiredService<IOpayoTransactionService>().GetRefundsByOrderIdAsync(partial.Id));
        // Each refund is its own row, 1000 and 1500 minor units. They are sorted before comparing,
        // because the order the service returns them in is not part of the check.
        Assert.Equal(new[] { 1000L, 1500L }, refunds.Select(r => r.AmountMinor).Order());
        Assert.Equal(2500L, (await RowAsync(partial)).RefundedAmountMinor);
    }

    [Fact]
    public async Task Refund_InFull_InTheCurrencyOfTheCharge()
    {
        var charge = await shop.ChargeAsync(customerId: (await shop.NewCustomerAsync(currencyId: 2)).Id);
        // The order is placed in euros at rate 1.17, so its 25.00 total is 29.25 EUR.
        var (order, _) = await shop.PlaceAsync(charge, "EUR", 1.17M);

        await AdminAsync("Refund", order);

        var row = await RowAsync(order);
        // The full refund is taken in the charge's own currency: all 2925 euro minor units.
        Assert.Equal(("EUR", 2925L, 2925L), (row.CurrencyCode, row.AmountMinor, row.RefundedAmountMinor));
        Assert.Equal(PaymentStatus.Refunded, (await shop.OrderAsync(order.Id)).PaymentStatus);
    }

    [Fact]
    public async Task Refund_OverWhatIsLeft_ReportsTheGatewaysRefusal()
    {
        var order = await PaidOrderAsync();
        await AdminAsync("PartiallyRefund", order, 10M);

        // After 10.00 is refunded, only 15.00 of 25.00 is left, so 20.00 more is refused by the
        // gateway.
        var errors = await ProcessorAsync(async (p, o) =>
            (await p.RefundAsync(new RefundPaymentRequest { Order = o, AmountToRefund = 20M, IsPartialRefund = true })).Errors, order);

        Assert.StartsWith("Refund failed:", Assert.Single(errors));
        // The refused refund leaves the refunded total at 1000 minor units.
        Assert.Equal(1000L, (await RowAsync(order)).RefundedAmountMinor);
    }

    [Fact]
    public async Task AdminOrderPanel_ListsTransactionsAndRefunds_RefreshOrderReports()
    {
        var order = await PaidOrderAsync();
        await AdminAsync("PartiallyRefund", order, 5M);
        var row = await RowAsync(order);

        var page = await shop.Client.GetStringAsync($"/Admin/Order/Edit/{order.Id}");
        var refreshed = await shop.FollowAsync(await shop.PostAsync($"/Admin/OpayoPaymentSettings/RefreshOrder/{order.Id}", new()));

        Assert.Contains($"<td>{row.VendorTxCode}</td>", page);
        // The panel shows the charge with its refunded part and the 5.00 refund row.
        Assert.Contains("<td>25.00 GBP (Refunded 5.00 GBP)</td>", page);
        Assert.Contains("<td>5.00 GBP</td>", page);
        Assert.Contains("<td>Refunded</td>", page);
        // The refresh finds nothing to do for an order whose transaction is settled.
        Assert.Contains("No Opayo transaction of this order needs a refresh.", refreshed);
    }

    [Fact]
    public async Task Reconciliation_LinksAnOrphanPayment_AbandonsAStaleChallenge()
    {
        //a paid charge whose order was saved still pending while its link was lost, and a challenge left by its customer
        var paid = await shop.ChargeAsync();
        // A pending order carrying the charge's OrderGuid, inserted directly, so the transaction
        // row has no order link and the OrderGuid is the only tie between them.
        var orphan = new Order
        {
            OrderGuid = paid.Request.OrderGuid, StoreId = 1, CustomerId = 1, BillingAddressId = 1, OrderStatus = OrderStatus.Pending,
            PaymentStatus = PaymentStatus.Pending, PaymentMethodSystemName = Shop.Method, CustomerCurrencyCode = "GBP", CurrencyRate = 1M,
            OrderTotal = 25M, CreatedOnUtc = DateTime.UtcNow
        };
        await shop.InScope(sp => sp.GetRequiredService<IOrderService>().InsertOrderAsync(orphan));
        var (stale, _) = await shop.PlaceAsync(await shop.ChargeAsync(new Card(Name: "CHALLENGE")));

        //time passes: both are due, the challenge is older than the abandon limit
        await shop.InScope(async sp =>
        {
            var transactions = sp.GetRequiredService<IOpayoTransactionService>();
            foreach (var row in new[] { await RowAsync(orphan), await RowAsync(stale) })
            {
                // Both rows become due at once. Only the challenge row has a ChallengeIssuedOnUtc,
                // so the null-conditional leaves the orphan row's value null.
                row.NextCheckOnUtc = DateTime.UtcNow.AddMinutes(-1);
                row.ChallengeIssuedOnUtc = row.ChallengeIssuedOnUtc?.AddMinutes(-OpayoDefaults.ChallengeAbandonMinutes - 1);
                await transactions.UpdateTransactionAsync(row);
            }
        });
        var task = await shop.InScope(sp => sp.GetRequiredService<IScheduleTaskService>().GetTaskByTypeAsync(OpayoDefaults.TaskType));
        // Runs the plugin's scheduled task at once through the host's run-task endpoint.
        await shop.FollowAsync(await shop.PostAsync("/Home/RunTask", new() { ["id"] = task.Id.ToString() }));

        var linked = await RowAsync(orphan);
        // The orphan row ends up linked to the inserted order and marked processed, and the order
        // is paid.
        Assert.Equal((orphan.Id, true), (linked.OrderId, linked.OrderProcessed));
        Assert.Equal(PaymentStatus.Paid, (await shop.OrderAsync(orphan.Id)).PaymentStatus);
        Assert.Equal(OpayoTransactionStatus.Abandoned, (await RowAsync(stale)).Status);
        // Abandoning the challenge changes only the row; the order's payment stays pending.
        Assert.Equal(PaymentStatus.Pending, (await shop.OrderAsync(stale.Id)).PaymentStatus);
    }

    [Fact]
    public async Task RecurringPayments_AreRefused()
    {
        var (process, cancel) = await shop.InScope(async sp =>
        {
            var processor = await Shop.ProcessorAsync(sp);
            // Even with bare requests, both recurring operations are refused with the same
            // message.
            return ((await processor.ProcessRecurringPaymentAsync(new ProcessPaymentRequest { InitialOrder = new Order() })).Errors,
                (await processor.CancelRecurringPaymentAsync(new CancelRecurringPaymentRequest())).Errors);
        });

        Assert.Equal("Recurring payments are not supported by Opayo.", Assert.Single(process));
        Assert.Equal("Recurring payments are not supported by Opayo.", Assert.Single(cancel));
    }
}
