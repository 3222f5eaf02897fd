/*
 * Tests the challenge flow end to end by playing the customer's browser against both in-process
 * servers. A charge with a card named CHALLENGE is placed, and the plugin's Challenge page is
 * scraped for its form fields. Those fields are posted to the gateway's ACS, whose answer is
 * posted back to the host. Assertions check the order's payment status, the Result redirect or
 * error page, the refreshing wait page and the licence-gated pay page.
 */
using System.Net;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Payments.OpayoPayment.Domain;
using MelveVo.Plugin.Payments.OpayoPayment.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Xunit;

namespace OpayoPayment.Tests;

/// <summary>The 3-D Secure challenge, the result page and the pay page</summary>
[Collection(nameof(Shop))]
public class ThreeDSecureTests(Shop shop)
{
    /// <summary>
    /// Reads the first value in single or double quotes that follows the pattern and an equals
    /// sign, then HTML-decodes it; no match gives an empty string.
    /// </summary>
    private static string Attribute(string html, string pattern) =>
        Shop.Decode(Regex.Match(html, pattern + @"\s*=\s*['""]([^'""]*)['""]").Groups[1].Value);

    /// <summary>
    /// Finds only inputs whose name attribute comes right before value.
    /// </summary>
    private static string Field(string html, string name) => Attribute(html, $@"name=['""]{name}['""]\s+value");

    /// <summary>
    /// Turns (name, value) tuples into a URL-encoded form body.
    /// </summary>
    private static FormUrlEncodedContent Form(params (string, string)[] fields) =>
        new(fields.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2)));

    /// <summary>
    /// The customer's browser after a checkout that asked for a challenge: the plugin's Challenge page posts to the
    /// issuer's ACS, the cardholder answers, the ACS posts back to the notification URL, whose page leads to Result
    /// </summary>
    private async Task<(Order Order, HttpResponseMessage Result)> ChallengeAsync(string choice)
    {
        var (order, location) = await shop.PlaceAsync(await shop.ChargeAsync(new Card(Name: "CHALLENGE")));
        var challenge = await shop.Client.GetStringAsync(location);
        var (creq, session) = (Field(challenge, "creq"), Field(challenge, "threeDSSessionData"));
        var acsUrl = new Uri(Attribute(challenge, "action"));
        // The Challenge page's form must post to the gateway's /acs.
        Assert.Equal("https://localhost/acs", acsUrl.ToString());

        var acs = shop.Gateway.CreateClient();
        // The first post carries no choice and must show the question page with its Approve
        // option; the second adds the cardholder's choice.
        Assert.Contains("Approve", await (await acs.PostAsync(acsUrl.PathAndQuery, Form(("creq", creq), ("threeDSSessionData", session)))).Content.ReadAsStringAsync());
        var answered = await (await acs.PostAsync(acsUrl.PathAndQuery, Form(("creq", creq), ("threeDSSessionData", session), ("choice", choice)))).Content.ReadAsStringAsync();
        // The ACS must return the session data unchanged.
        Assert.Equal(session, Field(answered, "threeDSSessionData"));

        // Only the path and query of the answer's action are used, so the notification goes
        // through the host client with its cookies.
        var notified = await shop.Client.PostAsync(new Uri(Attribute(answered, "action")).PathAndQuery,
            Form(("cres", Field(answered, "cres")), ("threeDSSessionData", session)));
        // The notification page links to Result through the element with id opayo-result.
        var resultUrl = new Uri(Attribute(await notified.Content.ReadAsStringAsync(), @"id=""opayo-result"" href"));
        Assert.Equal("/Plugins/MelveVoOpayo/Result", resultUrl.AbsolutePath);
        return (order, await shop.Client.GetAsync(resultUrl.PathAndQuery));
    }

    [Fact]
    public async Task ThreeDSecure_Approved_ResultLeadsToThePaidOrder()
    {
        var (order, result) = await ChallengeAsync("approve");

        // Approval redirects to the order's details page, and the order is stored as Paid.
        Assert.Equal($"/orderdetails/{order.Id}", result.Headers.Location?.ToString());
        Assert.Equal(PaymentStatus.Paid, (await shop.OrderAsync(order.Id)).PaymentStatus);
        var details = await shop.Client.GetStringAsync(result.Headers.Location);
        // The details show the card summary and no "Complete payment" link.
        Assert.Contains("Visa ending 1111", details);
        Assert.DoesNotContain("Complete payment", details);
    }

    [Fact]
    public async Task ThreeDSecure_Declined_ResultShowsTheErrorWithARetryLink()
    {
        var (order, result) = await ChallengeAsync("decline");
        var page = await result.Content.ReadAsStringAsync();

        // A declined challenge renders the error page (200) instead of redirecting, keeps the
        // order Pending and offers the pay page again.
        Assert.Equal(HttpStatusCode.OK, result.StatusCode);
        Assert.Contains("The payment was cancelled.", page);
        Assert.Contains($"href=\"http://localhost/Plugins/MelveVoOpayo/Pay?orderGuid={order.OrderGuid}\"", page);
        Assert.Equal(PaymentStatus.Pending, (await shop.OrderAsync(order.Id)).PaymentStatus);
        Assert.Contains("Complete payment", await shop.Client.GetStringAsync($"/orderdetails/{order.Id}"));
    }

    [Fact]
    public async Task Result_WaitsOnAnUnconfirmedPayment_WithARefreshingPage()
    {
        //the answer to the challenge was lost while Opayo still waits for the cardholder
        var (order, _) = await shop.PlaceAsync(await shop.ChargeAsync(new Card(Name: "CHALLENGE")));
        await shop.InScope(async sp =>
        {
            var transactions = sp.GetRequiredService<IOpayoTransactionService>();
            var row = (await transactions.GetTransactionsByOrderGuidAsync(order.OrderGuid)).Single();
            // Single also asserts that the charge left exactly one transaction; marking it Unknown
            // leaves the payment unconfirmed.
            row.Status = OpayoTransactionStatus.Unknown;
            await transactions.UpdateTransactionAsync(row);
        });

        var page = Shop.Decode(await shop.Client.GetStringAsync($"/Plugins/MelveVoOpayo/Result?orderGuid={order.OrderGuid}"));

        // The decoded page refreshes to Result after 10 seconds with attempt=1, and the order
        // stays Pending.
        Assert.Contains($"http-equiv=\"refresh\" content=\"10;url=http://localhost/Plugins/MelveVoOpayo/Result?orderGuid={order.OrderGuid}&attempt=1\"", page);
        Assert.Equal(PaymentStatus.Pending, (await shop.OrderAsync(order.Id)).PaymentStatus);
    }

    [Fact]
    public async Task PayPage_StopsAtTheLicence_PayOrderBehindItPaysThePendingOrder()
    {
        var (order, _) = await shop.PlaceAsync(await shop.ChargeAsync(new Card(Name: "CHALLENGE")));

        // The pay page stops at the licence message, so the payment manager is called directly
        // instead.
        Assert.Contains("The licence of this plugin is not valid", await shop.Client.GetStringAsync($"/Plugins/MelveVoOpayo/Pay?orderGuid={order.OrderGuid}"));

        // The session key is requested for this order's guid.
        var card = await shop.TokeniseAsync(orderGuid: order.OrderGuid);
        var outcome = await shop.InScope(sp => sp.GetRequiredService<IOpayoPaymentManager>().PayOrderAsync(order, card));
        var rows = await shop.TransactionsAsync(order.OrderGuid);

        Assert.Equal(OpayoOutcomeKind.Success, outcome.Kind);
        Assert.Equal(PaymentStatus.Paid, (await shop.OrderAsync(order.Id)).PaymentStatus);
        // Sorted by Id: the challenged row becomes Abandoned, and a second row, flagged as from
        // the pay page, is Paid.
        Assert.Equal(new[] { (OpayoTransactionStatus.Abandoned, false), (OpayoTransactionStatus.Paid, true) },
            rows.OrderBy(r => r.Id).Select(r => (r.Status, r.FromPayPage)));
    }
}
