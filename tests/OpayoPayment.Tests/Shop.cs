/*
 * Runs the gateway application and the host with the plugin in memory as one shared xUnit fixture.
 * The host's default named HttpClient is routed into the gateway's test server, so the plugin's
 * gateway calls stay in-process. Tests act like a browser: a client fetches its checkout page for
 * an antiforgery token, posts forms with it, gets a merchant session key from the plugin and
 * tokenises a card at the gateway. The card is then charged through the payment processor, and the
 * order is placed the way the host's checkout does. Service work runs in a fresh DI scope per
 * call, and the per-fixture SQLite file is deleted on dispose.
 */
extern alias gateway;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Payments.OpayoPayment;
using MelveVo.Plugin.Payments.OpayoPayment.Domain;
using MelveVo.Plugin.Payments.OpayoPayment.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.Mvc.Testing.Handlers;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Http;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Events;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OpayoPayment.Tests;

/// <summary>A card as the drop-in's form takes it</summary>
public record Card(string Name = "Jane Example", string Number = "4111111111111111", string Expiry = "1230", string Cvc = "123");

/// <summary>A checkout charge behind the licence gate: the host's request and the plugin's answer</summary>
public record Charge(ProcessPaymentRequest Request, ProcessPaymentResult Result, string CardIdentifier, string SessionKey);

/// <summary>
/// Binds Shop to the collection name that test classes name in [Collection(nameof(Shop))], so they
/// share one Shop and one database; with parallelization disabled for the assembly, they use it one
/// after another.
/// </summary>
[CollectionDefinition(nameof(Shop))]
public class ShopCollection : ICollectionFixture<Shop>
{
}

/// <summary>
/// The host example (nopCommerce's part, with the plugin) and the Opayo gateway stand-in, joined in-process:
/// the host's HTTP client reaches the gateway's test server at https://localhost
/// </summary>
public sealed class Shop : IDisposable
{
    /// <summary>
    /// The same system name loads the processor and stamps charge requests and placed orders.
    /// </summary>
    public const string Method = PluginLog.SystemName;
    public readonly WebApplicationFactory<gateway::Program> Gateway = new();
    public readonly WebApplicationFactory<Program> Host;
    public readonly HttpClient Client;
    /// <summary>
    /// A new GUID per fixture keeps separate runs from sharing a database file; Dispose deletes it.
    /// </summary>
    public readonly string DbFile = Path.Combine(Path.GetTempPath(), $"opayo-tests-{Guid.NewGuid():N}.db");
    private readonly HttpClient _gatewayClient;
    /// <summary>
    /// Antiforgery tokens cached per client, filled on first use by TokenAsync.
    /// </summary>
    private readonly Dictionary<HttpClient, string> _tokens = new();

    public Shop()
    {
        Host = new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
        {
            builder.UseSetting("ConnectionStrings:Nop", $"Data Source={DbFile}");
            builder.UseSetting("Gateway:BaseUrl", "https://localhost");
            builder.UseSetting("Gateway:VendorName", "standinvendor");
            builder.UseSetting("Gateway:IntegrationKey", "standin-key");
            builder.UseSetting("Gateway:IntegrationPassword", "standin-password");
            // Replaces the primary handler of the host's default named client with one bound to
            // the gateway's test server; reading Gateway.Server starts the gateway application if
            // it is not running yet.
            builder.ConfigureTestServices(services => services.AddHttpClient(NopHttpDefaults.DefaultHttpClient)
                .ConfigurePrimaryHttpMessageHandler(() => Gateway.Server.CreateHandler()));
        });
        // Creating a client from each factory starts its server, so both applications are up
        // before the first test.
        _gatewayClient = Gateway.CreateClient();
        Client = NewClient();
    }

    /// <summary>A browser: its own cookies, no redirects followed; the given customer's cookie, else the host's first customer</summary>
    public HttpClient NewClient(Guid? customerGuid = null)
    {
        var cookies = new CookieContainer();
        if (customerGuid != null)
            cookies.Add(new Uri("http://localhost"), new Cookie(NopCookieDefaults.Prefix + NopCookieDefaults.CustomerCookie, customerGuid.ToString()));
        // Only the cookie handler is added, with no redirect handler, so 302 responses reach the
        // caller as they are; FollowAsync and the tests read their Location header.
        return Host.CreateDefaultClient(new CookieContainerHandler(cookies));
    }

    /// <summary>
    /// The awaited result is taken before the scope ends, so scoped services are disposed only
    /// after the action has finished.
    /// </summary>
    public async Task<T> InScope<T>(Func<IServiceProvider, Task<T>> action)
    {
        using var scope = Host.Services.CreateScope();
        return await action(scope.ServiceProvider);
    }

    /// <summary>
    /// Non-generic overload: it returns a dummy 0 so that it can reuse the generic scope handling.
    /// </summary>
    public Task InScope(Func<IServiceProvider, Task> action) => InScope(async sp => { await action(sp); return 0; });

    /// <summary>
    /// An explicit cast, so a plugin of another type under this system name throws
    /// InvalidCastException.
    /// </summary>
    public static async Task<OpayoPaymentProcessor> ProcessorAsync(IServiceProvider sp) =>
        (OpayoPaymentProcessor)await sp.GetRequiredService<IPaymentPluginManager>().LoadPluginBySystemNameAsync(Method);

    /// <summary>Changes the plugin's settings of all stores</summary>
    public Task SettingsAsync(Action<OpayoPaymentSettings> change) => InScope(async sp =>
    {
        var settingService = sp.GetRequiredService<ISettingService>();
        // The same instance is loaded, changed in place by the callback and saved, so nothing is
        // persisted until the callback returns.
        var settings = await settingService.LoadSettingAsync<OpayoPaymentSettings>();
        change(settings);
        await settingService.SaveSettingAsync(settings);
    });

    /// <summary>
    /// Takes the value attribute after the first token name; when no token is present,
    /// Groups[1].Value is an empty string, not null.
    /// </summary>
    public static string Token(string html) => Regex.Match(html, "__RequestVerificationToken[^>]*value=\"([^\"]+)\"").Groups[1].Value;

    /// <summary>
    /// Turns entities back into text, so "&amp;amp;" in a URL becomes "&amp;" before comparison.
    /// </summary>
    public static string Decode(string html) => WebUtility.HtmlDecode(html);

    /// <summary>The antiforgery token of a client's checkout page</summary>
    public async Task<string> TokenAsync(HttpClient client = null)
    {
        client ??= Client;
        // Each client's token comes from its own checkout page, because antiforgery tokens are
        // tied to that client's antiforgery cookie; it is fetched once and then reused.
        if (!_tokens.TryGetValue(client, out var token))
            _tokens[client] = token = Token(await client.GetStringAsync("/Home/Checkout"));
        return token;
    }

    public async Task<HttpResponseMessage> PostAsync(string url, Dictionary<string, string> form, HttpClient client = null)
    {
        // Writes into the caller's dictionary and overwrites any token already there.
        form["__RequestVerificationToken"] = await TokenAsync(client);
        return await (client ?? Client).PostAsync(url, new FormUrlEncodedContent(form));
    }

    /// <summary>Follows one redirect and reads the page</summary>
    public async Task<string> FollowAsync(HttpResponseMessage response, HttpClient client = null)
    {
        // Only 302 passes; a 301, a 303 or a rendered page fails the test.
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        // A relative Location is resolved against the client's base address.
        return await (client ?? Client).GetStringAsync(response.Headers.Location);
    }

    /// <summary>The plugin's SessionKey endpoint, as the checkout script calls it</summary>
    public async Task<JsonElement> SessionKeyAsync(HttpClient client = null, Guid? orderGuid = null)
    {
        var form = new Dictionary<string, string>();
        if (orderGuid != null)
            form["orderGuid"] = orderGuid.ToString();
        var response = await PostAsync("/Plugins/MelveVoOpayo/SessionKey", form, client);
        // Parsed whatever the status code; a body that is not JSON makes JsonDocument.Parse throw.
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    /// <summary>Tokenises a card at the gateway, as the drop-in script does</summary>
    public async Task<string> CardIdentifierAsync(string merchantSessionKey, Card card)
    {
        // Sent straight to the gateway client, not through the host, as the browser script does;
        // the relative path resolves against the gateway's base address.
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/v1/card-identifiers")
        {
            Content = JsonContent.Create(new { cardDetails = new { cardholderName = card.Name, cardNumber = card.Number, expiryDate = card.Expiry, securityCode = card.Cvc } })
        };
        // The merchant session key serves as the bearer credential for tokenising.
        request.Headers.Authorization = new("Bearer", merchantSessionKey);
        var response = await _gatewayClient.SendAsync(request);
        // Expects 201 Created, so a rejected card fails here instead of returning an identifier.
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("cardIdentifier").GetString();
    }

    /// <summary>A session key from the plugin and a card identifier from the gateway</summary>
    public async Task<OpayoCardData> TokeniseAsync(Card card = null, Guid? orderGuid = null)
    {
        // The session key is always requested through the shared Client.
        var key = (await SessionKeyAsync(orderGuid: orderGuid)).GetProperty("merchantSessionKey").GetString();
        return new OpayoCardData { MerchantSessionKey = key, CardIdentifier = await CardIdentifierAsync(key, card ?? new Card()) };
    }

    /// <summary>
    /// The marker defaults to "1", and the browser data is a fixed JSON string with language and
    /// screen width.
    /// </summary>
    public static FormCollection CardForm(string cardIdentifier, string merchantSessionKey, string marker = "1") => new(new Dictionary<string, StringValues>
    {
        [OpayoDefaults.FormRenderedKey] = marker,
        [OpayoDefaults.CardIdentifierKey] = cardIdentifier,
        [OpayoDefaults.MerchantSessionKeyKey] = merchantSessionKey,
        [OpayoDefaults.BrowserDataKey] = "{\"language\":\"en-GB\",\"screenWidth\":1280}"
    });

    /// <summary>
    /// The host's checkout from behind the licence gate (which always refuses): reads the form and charges
    /// </summary>
    public async Task<Charge> ChargeAsync(Card card = null, int customerId = 1, OpayoCardData tokens = null)
    {
        // Tokenises only when no tokens are passed, so a test can reuse or alter a key and
        // identifier pair.
        tokens ??= await TokeniseAsync(card);
        return await InScope(async sp =>
        {
            var processor = await ProcessorAsync(sp);
            // The processor builds the request from the form; then the fields a real checkout
            // supplies are set: a fresh order guid, store 1, the customer and a total of 25.
            var request = await processor.GetPaymentInfoAsync(CardForm(tokens.CardIdentifier, tokens.MerchantSessionKey));
            request.OrderGuid = Guid.NewGuid();
            request.StoreId = 1;
            request.CustomerId = customerId;
            request.PaymentMethodSystemName = Method;
            request.OrderTotal = 25M;
            // The card identifier and session key are kept with the result so later steps can
            // check what was charged.
            return new Charge(request, await processor.ProcessPaymentAsync(request), tokens.CardIdentifier, tokens.MerchantSessionKey);
        });
    }

    /// <summary>
    /// Places the charged order as the host's checkout does: saves it, publishes OrderPlacedEvent and post-processes
    /// the payment in a request; returns the order and the redirect that the payment method asked for
    /// </summary>
    public Task<(Order Order, string Location)> PlaceAsync(Charge charge, string currencyCode = "GBP", decimal currencyRate = 1M) => InScope(async sp =>
    {
        // Placing requires a successful charge; on failure the message joins the processor's
        // errors with "; ".
        Assert.True(charge.Result.Success, string.Join("; ", charge.Result.Errors));
        var http = new DefaultHttpContext { RequestServices = sp };
        http.Request.Scheme = "http";
        http.Request.Host = new HostString("localhost");
        sp.GetRequiredService<IHttpContextAccessor>().HttpContext = http;
        var (request, result) = (charge.Request, charge.Result);
        // Billing address 1 is used, and the request's custom values are serialised into
        // CustomValuesXml.
        var order = new Order
        {
            OrderGuid = request.OrderGuid, StoreId = request.StoreId, CustomerId = request.CustomerId, BillingAddressId = 1,
            OrderStatus = OrderStatus.Pending, PaymentStatus = result.NewPaymentStatus, PaymentMethodSystemName = Method,
            CustomerCurrencyCode = currencyCode, CurrencyRate = currencyRate, OrderTotal = request.OrderTotal, CreatedOnUtc = DateTime.UtcNow,
            AuthorizationTransactionId = result.AuthorizationTransactionId, CaptureTransactionId = result.CaptureTransactionId,
            CustomValuesXml = request.CustomValues.SerializeToXml()
        };
        // Authorized or Paid moves the order to Processing; any other status, for example Pending
        // after a challenge, leaves it Pending.
        if (result.NewPaymentStatus is PaymentStatus.Authorized or PaymentStatus.Paid)
            order.OrderStatus = OrderStatus.Processing;
        var orderService = sp.GetRequiredService<IOrderService>();
        // The insert assigns Id; the custom order number is then copied from it and saved with a
        // second update.
        await orderService.InsertOrderAsync(order);
        order.CustomOrderNumber = order.Id.ToString();
        await orderService.UpdateOrderAsync(order);
        // The event is published before post-processing, in that order.
        await sp.GetRequiredService<IEventPublisher>().PublishAsync(new OrderPlacedEvent(order));
        await (await ProcessorAsync(sp)).PostProcessPaymentAsync(new PostProcessPaymentRequest { Order = order });
        // StringValues.ToString gives an empty string when post-processing set no Location.
        return (order, http.Response.Headers.Location.ToString());
    });

    public Task<Order> OrderAsync(int id) => InScope(sp => sp.GetRequiredService<IOrderService>().GetOrderByIdAsync(id));

    public Task<IList<OpayoTransaction>> TransactionsAsync(Guid orderGuid) =>
        InScope(sp => sp.GetRequiredService<IOpayoTransactionService>().GetTransactionsByOrderGuidAsync(orderGuid));

    /// <summary>A new customer with a billing address and one product in the cart</summary>
    public Task<Customer> NewCustomerAsync(Action<Address> address = null, bool recurring = false, int currencyId = 1) => InScope(async sp =>
    {
        var billing = new Address { FirstName = "Sam", LastName = "Other", Email = "sam@example.com", CountryId = 1, City = "Leeds", Address1 = "2 Other Road", ZipPostalCode = "LS1 1AA" };
        // The callback edits the default address before it is saved.
        address?.Invoke(billing);
        await sp.GetRequiredService<IRepository<Address>>().InsertAsync(billing);
        // billing.Id was filled by the insert above, so the address must be saved before the
        // customer.
        var customer = new Customer { CustomerGuid = Guid.NewGuid(), Email = billing.Email, CurrencyId = currencyId, BillingAddressId = billing.Id };
        await sp.GetRequiredService<IRepository<Customer>>().InsertAsync(customer);
        // Priced at 25, the same total that ChargeAsync charges.
        var product = new Product { Name = "Subscription", Price = 25M, IsRecurring = recurring };
        await sp.GetRequiredService<IRepository<Product>>().InsertAsync(product);
        await sp.GetRequiredService<IRepository<ShoppingCartItem>>().InsertAsync(new ShoppingCartItem
        {
            StoreId = 1, CustomerId = customer.Id, ProductId = product.Id, Quantity = 1, ShoppingCartType = ShoppingCartType.ShoppingCart
        });
        return customer;
    });

    public void Dispose()
    {
        Client.Dispose();
        Host.Dispose();
        Gateway.Dispose();
        // Pooled SQLite connections would keep the file open, so they are cleared after the host
        // is disposed and before File.Delete.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        File.Delete(DbFile);
    }
}
