/*
 * Exercises checkout: the method list and fee, the drop-in payment form and its session-key
 * endpoint, reading card data from the posted form, charging through the processor and manager,
 * and placing orders. Requests go over HTTP through shop.Client or through extra clients for new
 * customers. Processor calls and transaction rows are checked inside a service scope. The host is
 * shared with the other tests in the Shop collection, so every setting changed here is either
 * restored in finally or changed only on an unsaved settings object.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Payments.OpayoPayment;
using MelveVo.Plugin.Payments.OpayoPayment.Domain;
using MelveVo.Plugin.Payments.OpayoPayment.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Services.Payments;
using Xunit;

namespace OpayoPayment.Tests;

/// <summary>The checkout's method list, payment form, form check, charge and order placement</summary>
[Collection(nameof(Shop))]
public class CheckoutTests(Shop shop)
{
    [Fact]
    public async Task Checkout_ListsTheMethodWithFeeAndDescription_HidesItWhenNotConfiguredOrRecurring()
    {
        // A customer with recurring items gets a client of its own, to show that the method is
        // hidden for such a cart.
        var recurring = shop.NewClient((await shop.NewCustomerAsync(recurring: true)).CustomerGuid);
        try
        {
            await shop.SettingsAsync(s => s.AdditionalFee = 1.25M);
            var page = await shop.Client.GetStringAsync("/Home/Checkout");
            Assert.Contains("Pay by credit or debit card", page);
            Assert.Contains("Fee: 1.25", page);

            // As a percentage, a 10 fee on the 25.00 total used throughout gives 2.50. The pattern
            // accepts both 2.5 and 2.50.
            await shop.SettingsAsync(s => (s.AdditionalFee, s.AdditionalFeePercentage) = (10M, true));
            Assert.Matches(@"Fee: 2\.50?\b", await shop.Client.GetStringAsync("/Home/Checkout"));
            Assert.Contains("No payment method is available.", await recurring.GetStringAsync("/Home/Checkout"));

            // A key of only whitespace counts as not configured and hides the method.
            await shop.SettingsAsync(s => s.TestIntegrationKey = " ");
            Assert.Contains("No payment method is available.", await shop.Client.GetStringAsync("/Home/Checkout"));
        }
        finally
        {
            // Restores all three changed values, whichever assertion failed.
            await shop.SettingsAsync(s => (s.AdditionalFee, s.AdditionalFeePercentage, s.TestIntegrationKey) = (0M, false, "standin-key"));
        }
    }

    [Fact]
    public async Task PaymentForm_RendersTheDropIn_SessionKeyEndpointGivesAKey()
    {
        var page = await shop.Client.GetStringAsync("/Home/Checkout");
        // The non-greedy match takes the first script element marked as the drop-in config and
        // parses its JSON body.
        var config = JsonDocument.Parse(Regex.Match(page, "data-opayo-config>(.*?)</script>").Groups[1].Value).RootElement;
        // The first script source on the page is taken as the plugin's script, then fetched to
        // check its content.
        var script = Shop.Decode(Regex.Match(page, "<script src=\"([^\"]+)\"").Groups[1].Value);
        var key = await shop.SessionKeyAsync();

        Assert.Equal("https://localhost/api/v1/js/sagepay.js", config.GetProperty("scriptUrl").GetString());
        Assert.Equal("/Plugins/MelveVoOpayo/SessionKey", config.GetProperty("sessionKeyUrl").GetString());
        Assert.Contains($"name=\"{OpayoDefaults.FormRenderedKey}\"", page);
        Assert.StartsWith(OpayoDefaults.ScriptPath, script);
        Assert.Contains("sagepayCheckout", await shop.Client.GetStringAsync(script));
        Assert.True(key.GetProperty("success").GetBoolean());
        // The merchant session key handed back is a 36-character string.
        Assert.Equal(36, key.GetProperty("merchantSessionKey").GetString().Length);
    }

    [Fact]
    public async Task SessionKey_ThrottledPerCustomer()
    {
        // A fresh customer has used none of its allowance, so session-key calls made by other
        // tests do not count toward the limit.
        var other = shop.NewClient((await shop.NewCustomerAsync()).CustomerGuid);
        for (var i = 0; i < OpayoDefaults.SessionKeysPerCustomer; i++)
            Assert.True((await shop.SessionKeyAsync(other)).GetProperty("success").GetBoolean());

        var refused = await shop.SessionKeyAsync(other);
        Assert.False(refused.GetProperty("success").GetBoolean());
        Assert.Equal("The card details could not be used. Please try again.", refused.GetProperty("message").GetString());
        // The default client still gets a key after the other customer is refused, which shows the
        // limit is per customer.
        Assert.True((await shop.SessionKeyAsync()).GetProperty("success").GetBoolean());
    }

    [Fact]
    public async Task CheckoutPost_StopsAtTheLicence_NoOrderPlaced()
    {
        // Counts every order in the database before and after the post; an equal count means
        // checkout stopped before any order was saved.
        Task<int> OrdersAsync() => shop.InScope(async sp => (await sp.GetRequiredService<IRepository<Order>>().GetAllAsync()).Count);
        var before = await OrdersAsync();

        // The post carries everything a rendered card form would send, with fresh identifiers, so
        // the form data is complete and only the licence refusal is left to check.
        var response = await shop.PostAsync("/Home/Checkout", new()
        {
            ["paymentMethod"] = Shop.Method, [OpayoDefaults.FormRenderedKey] = "1",
            [OpayoDefaults.CardIdentifierKey] = Guid.NewGuid().ToString(), [OpayoDefaults.MerchantSessionKeyKey] = Guid.NewGuid().ToString()
        });

        Assert.Contains("The licence of this plugin is not valid", await shop.FollowAsync(response));
        Assert.Equal(before, await OrdersAsync());
    }

    [Fact]
    public async Task GetPaymentInfo_ReadsTheCardOnlyFromTheRenderedFormWithTwoIdentifiers()
    {
        var (card, key) = (Guid.NewGuid().ToString(), Guid.NewGuid().ToString());
        await shop.InScope(async sp =>
        {
            var processor = await Shop.ProcessorAsync(sp);
            // Shop.CardForm builds the posted form; the browser data read from it includes the
            // en-GB language.
            var read = (await processor.GetPaymentInfoAsync(Shop.CardForm(card, key))).CustomValues;
            Assert.Equal(card, read[OpayoDefaults.CardIdentifierKey].Value);
            Assert.Equal(key, read[OpayoDefaults.MerchantSessionKeyKey].Value);
            Assert.Contains("en-GB", read[OpayoDefaults.BrowserDataKey].Value);
            // Without the rendered-form marker, or with a session key that is not an identifier,
            // nothing at all is read.
            Assert.Empty((await processor.GetPaymentInfoAsync(Shop.CardForm(card, key, marker: ""))).CustomValues);
            Assert.Empty((await processor.GetPaymentInfoAsync(Shop.CardForm(card, "not-an-identifier"))).CustomValues);
        });
    }

    [Fact]
    public async Task Charge_OutcomeFollowsTheCard_CardTextOnTheOrder()
    {
        var paid = await shop.ChargeAsync();
        // Each card variant is expected to give a different outcome: the default card is paid, the
        // one with this expiry is not authorised, and the one with this CVC is rejected.
        var declined = await shop.ChargeAsync(new Card(Expiry: "0120"));
        var rejected = await shop.ChargeAsync(new Card(Cvc: "000"));

        Assert.Equal(PaymentStatus.Paid, paid.Result.NewPaymentStatus);
        // A payment-type charge is taken at once, so one transaction id serves as both
        // authorization and capture.
        Assert.Equal(paid.Result.AuthorizationTransactionId, paid.Result.CaptureTransactionId);
        var card = Assert.Single(paid.Request.CustomValues).Value;
        Assert.Equal(("Card", "Visa ending 1111", true), (card.Name, card.Value, card.DisplayToCustomer));

        Assert.Equal("The payment could not be made. Please try again.", Assert.Single(declined.Result.Errors));
        Assert.Equal("The payment was rejected. Please check the card details or use another card.", Assert.Single(rejected.Result.Errors));
        // The rows come from the declined order and then the rejected one. Both are stored as
        // failed, with the gateway's own status text kept beside each.
        var rows = (await shop.TransactionsAsync(declined.Request.OrderGuid)).Concat(await shop.TransactionsAsync(rejected.Request.OrderGuid));
        Assert.Equal(new[] { ("NotAuthed", OpayoTransactionStatus.Failed), ("Rejected", OpayoTransactionStatus.Failed) },
            rows.Select(r => (r.OpayoStatus, r.Status)));
    }

    [Fact]
    public async Task PlacedOrder_LinksItsTransaction_PendingChallengeRedirectsToTheChallenge()
    {
        // A card named CHALLENGE is expected to stop at a challenge, leaving the payment pending
        // and the row waiting.
        var charge = await shop.ChargeAsync(new Card(Name: "CHALLENGE"));
        var (order, location) = await shop.PlaceAsync(charge);
        var row = Assert.Single(await shop.TransactionsAsync(order.OrderGuid));

        Assert.Equal(PaymentStatus.Pending, charge.Result.NewPaymentStatus);
        Assert.Equal((order.Id, OpayoTransactionStatus.ChallengePending), (row.OrderId, row.Status));
        // Placing the order sends the customer to the plugin's challenge page for this order.
        Assert.Equal($"http://localhost/Plugins/MelveVoOpayo/Challenge?orderGuid={order.OrderGuid}", location);
    }

    [Fact]
    public async Task Charge_InTheCustomersCurrencyWhenAccepted_ElsePrimary_MinorUnitsByExponent()
    {
        var jpy = await shop.InScope(async sp =>
        {
            // The yen is added with a rate of 190.123, giving a currency charged in whole units.
            var currency = new Currency { Name = "Yen", CurrencyCode = "JPY", Rate = 190.123M, Published = true };
            await sp.GetRequiredService<IRepository<Currency>>().InsertAsync(currency);
            return currency.Id;
        });
        var (euroCustomer, yenCustomer) = (await shop.NewCustomerAsync(currencyId: 2), await shop.NewCustomerAsync(currencyId: jpy));

        await shop.InScope(async sp =>
        {
            var manager = sp.GetRequiredService<IOpayoPaymentManager>();
            // The settings object is changed only in memory and passed to each call, so the stored
            // settings are never touched here.
            var settings = await manager.LoadSettingsAsync(1);
            async Task<(string, long, int)> ChargeAsync(int customerId)
            {
                var charge = await manager.GetCheckoutChargeAsync(new ProcessPaymentRequest { StoreId = 1, CustomerId = customerId, OrderTotal = 25M }, settings);
                return (charge.CurrencyCode, charge.AmountMinor, charge.Exponent);
            }

            // Currency 2 turns 25.00 into 29.25 euros, which is 2925 minor units at exponent 2.
            Assert.Equal(("EUR", 2925L, 2), await ChargeAsync(euroCustomer.Id));
            settings.AcceptedCurrencies = "GBP,JPY";
            // EUR is no longer accepted, so the charge falls back to the primary currency: 25.00
            // GBP is 2500.
            Assert.Equal(("GBP", 2500L, 2), await ChargeAsync(euroCustomer.Id));
            // 25 × 190.123 is 4753.075 yen; at exponent 0 the amount is whole yen, 4753.
            Assert.Equal(("JPY", 4753L, 0), await ChargeAsync(yenCustomer.Id));
            settings.PayInCustomerCurrency = false;
            // With paying in the customer's currency off, even an accepted currency gives way to
            // GBP.
            Assert.Equal(("GBP", 2500L, 2), await ChargeAsync(yenCustomer.Id));
        });
    }

    [Fact]
    public async Task Charge_RefusedBeforeOpayo_WhenTheBillingAddressIsIncompleteOrTheCardIdentifierWasUsed()
    {
        var noCity = await shop.NewCustomerAsync(a => a.City = " ");
        // Fresh tokens, so the blank city is the only thing wrong with this charge.
        var unused = new OpayoCardData { CardIdentifier = Guid.NewGuid().ToString(), MerchantSessionKey = Guid.NewGuid().ToString() };
        var incomplete = await shop.ChargeAsync(customerId: noCity.Id, tokens: unused);
        var paid = await shop.ChargeAsync();
        // Reuses the card identifier and session key of the paid charge above.
        var again = await shop.ChargeAsync(tokens: new OpayoCardData { CardIdentifier = paid.CardIdentifier, MerchantSessionKey = paid.SessionKey });

        Assert.False(incomplete.Result.Success);
        // A refused charge writes no transaction row; the same holds for the reused card below.
        Assert.Empty(await shop.TransactionsAsync(incomplete.Request.OrderGuid));
        Assert.Equal("A payment with these card details has already started.", Assert.Single(again.Result.Errors));
        Assert.Empty(await shop.TransactionsAsync(again.Request.OrderGuid));
    }
}
