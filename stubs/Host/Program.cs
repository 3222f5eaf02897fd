// The host example standing in for nopCommerce: loads the plugins named by Plugins/*/plugin.json, registers the
// stand-in's services, runs every INopStartup, installs the plugins, seeds one store and offers the host's pages.
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using MelveVo.Plugin.Payments.OpayoPayment;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Core.Http;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.Web.Framework.Extensions;
using Nop.Web.Infrastructure;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
var root = builder.Environment.ContentRootPath;
var connectionString = builder.Configuration.GetConnectionString("Nop") ?? $"Data Source={Path.Combine(root, "App_Data", "nop.db")}";

//as nopCommerce does, the plugin assemblies are the ones that the plugin descriptors name
var pluginAssemblies = Directory.GetFiles(Path.Combine(root, "Plugins"), "plugin.json", SearchOption.AllDirectories)
    .Select(file => JsonDocument.Parse(File.ReadAllText(file)).RootElement.GetProperty("FileName").GetString())
    .Select(fileName => Assembly.Load(Path.GetFileNameWithoutExtension(fileName))).ToList();

builder.Services.AddNopStandIn(connectionString);
builder.Services.AddNopWebStandIn();
var mvc = builder.Services.AddControllersWithViews().AddRazorRuntimeCompilation();
foreach (var assembly in pluginAssemblies.Where(a => !mvc.PartManager.ApplicationParts.OfType<AssemblyPart>().Any(p => p.Assembly == a)))
    mvc.AddApplicationPart(assembly);

//the gateway stand-in's own certificate is trusted for loopback addresses only
var certFile = builder.Configuration["Gateway:CertFile"];
builder.Services.AddHttpClient(NopHttpDefaults.DefaultHttpClient).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
{
    ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) => errors == SslPolicyErrors.None
        || request.RequestUri.IsLoopback && (string.IsNullOrEmpty(certFile)
            || X509Certificate2.CreateFromPem(File.ReadAllText(certFile)).RawData.AsSpan().SequenceEqual(certificate.RawData))
});

var startups = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic)
    .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
    .Where(t => typeof(INopStartup).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract)
    .Select(t => (INopStartup)Activator.CreateInstance(t)).OrderBy(s => s.Order).ToList();
foreach (var startup in startups)
    startup.ConfigureServices(builder.Services, builder.Configuration);

var app = builder.Build();
EngineContext.Current.ServiceProvider = app.Services;

using (var scope = app.Services.CreateScope())
{
    await HostData.SeedAsync(scope.ServiceProvider);
    var pluginService = scope.ServiceProvider.GetRequiredService<IPluginService>();
    // Every plugin that is not yet installed gets installed at start. nopCommerce installs at
    // start only the plugins that an admin has marked for installation.
    foreach (var descriptor in await pluginService.GetPluginDescriptorsAsync<IPlugin>(LoadPluginsMode.All))
        if (descriptor.Installed)
            await pluginService.UpdatePluginAsync(descriptor);
        else
            await HostData.InstallAsync(scope.ServiceProvider, descriptor);
}

var scripts = new FileExtensionContentTypeProvider();
scripts.Mappings.Clear();
scripts.Mappings[".js"] = "text/javascript";
scripts.Mappings[".css"] = "text/css";
// Only .js and .css files are served from the plugin folders, whereas nopCommerce also serves
// other static files from them, such as images.
app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(Path.Combine(root, "Plugins")), RequestPath = "/Plugins", ContentTypeProvider = scripts });
app.UseRouting();
foreach (var startup in startups)
    startup.Configure(app);

app.MapNopRoutes();
app.MapControllerRoute("HomePage", "", new { controller = "Home", action = "Index" });
app.MapControllerRoute("OrderDetails", "orderdetails/{orderId}", new { controller = "Home", action = "OrderDetails" });
app.MapControllerRoute("areaRoute", "{area:exists}/{controller}/{action}/{id?}");
app.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");
app.Run();

public partial class Program
{
}

/// <summary>
/// The host's own data: one store, currencies, countries, a customer with a billing address and a cart
/// </summary>
public static class HostData
{
    private static async Task<T> InsertAsync<T>(IServiceProvider services, T entity) where T : Nop.Core.BaseEntity
    {
        await services.GetRequiredService<IRepository<T>>().InsertAsync(entity);
        return entity;
    }

    public static async Task SeedAsync(IServiceProvider services)
    {
        if ((await services.GetRequiredService<IRepository<Store>>().GetAllAsync()).Any())
            return;

        var store = await InsertAsync(services, new Store { Name = "Host example store", Url = "http://127.0.0.1:5080/" });
        var gbp = await InsertAsync(services, new Currency { Name = "British Pound", CurrencyCode = "GBP", Rate = 1M, DisplayLocale = "en-GB", Published = true });
        await InsertAsync(services, new Currency { Name = "Euro", CurrencyCode = "EUR", Rate = 1.17M, DisplayLocale = "en-IE", Published = true });
        await services.GetRequiredService<ISettingService>().SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = gbp.Id });

        await services.GetRequiredService<ILocalizationService>().AddOrUpdateLocaleResourceAsync(new Dictionary<string, string>
        {
            ["Admin.Plugins.Saved"] = "The plugin settings have been saved."
        });

        var gb = await InsertAsync(services, new Country { Name = "United Kingdom", TwoLetterIsoCode = "GB" });
        var us = await InsertAsync(services, new Country { Name = "United States", TwoLetterIsoCode = "US" });
        await InsertAsync(services, new StateProvince { CountryId = us.Id, Name = "New York", Abbreviation = "NY" });

        var address = await InsertAsync(services, new Address
        {
            FirstName = "Jane", LastName = "Example", Email = "jane@example.com", CountryId = gb.Id, City = "London",
            Address1 = "1 Example Street", ZipPostalCode = "SW1A 1AA", PhoneNumber = "02070000000"
        });
        var customer = await InsertAsync(services, new Customer
        {
            CustomerGuid = Guid.NewGuid(), Email = address.Email, FirstName = address.FirstName, LastName = address.LastName,
            Phone = address.PhoneNumber, CurrencyId = gbp.Id, BillingAddressId = address.Id
        });
        var product = await InsertAsync(services, new Product { Name = "Example product", Price = 25.00M });
        await InsertAsync(services, new ShoppingCartItem
        {
            StoreId = store.Id, CustomerId = customer.Id, ProductId = product.Id, Quantity = 1, ShoppingCartType = ShoppingCartType.ShoppingCart
        });
    }

    /// <summary>
    /// Installs the plugin, then points its test settings at the gateway stand-in (never at the addresses of OpayoDefaults)
    /// </summary>
    public static async Task InstallAsync(IServiceProvider services, PluginDescriptor descriptor)
    {
        await services.GetRequiredService<IPluginService>().InstallPluginAsync(descriptor);
        if (descriptor.SystemName != PluginLog.SystemName)
            return;

        var gateway = services.GetRequiredService<IConfiguration>().GetSection("Gateway");
        var settingService = services.GetRequiredService<ISettingService>();
        var settings = await settingService.LoadSettingAsync<OpayoPaymentSettings>();
        settings.TestBaseUrl = gateway["BaseUrl"];
        settings.DropInScriptUrl = gateway["BaseUrl"] + "/api/v1/js/sagepay.js";
        settings.DropInScriptIntegrity = "";
        settings.TestVendorName = gateway["VendorName"];
        settings.TestIntegrationKey = gateway["IntegrationKey"];
        settings.TestIntegrationPassword = gateway["IntegrationPassword"];
        await settingService.SaveSettingAsync(settings);
    }
}
