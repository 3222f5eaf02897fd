/*
 * Drives the plugin's lifecycle and configure page against a running shop host, mostly over HTTP,
 * and reads the results back from the database and services. LifecycleTests checks what
 * installation left behind, forces an update and then uninstalls. At each stage it compares the
 * same six-part snapshot taken by StateAsync. ConfigureTests posts the configure form, built by
 * Form from one complete set of values, and reads the saved settings back through SettingsAsync.
 * ConfigureTests shares its host with the other classes in the Shop collection, so every setting a
 * test changes is either put back in a finally block or saved with its existing value.
 */
using System.Net;
using MelveVo.Plugin.Payments.OpayoPayment;
using MelveVo.Plugin.Payments.OpayoPayment.Domain;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using LinqToDB.Async;
using Xunit;

namespace OpayoPayment.Tests;

/// <summary>Install (at start-up), update, uninstall, on a host of its own</summary>
public class LifecycleTests
{
    /// <summary>
    /// Counts tables in the SQLite file whose names match the pattern in the query. SQLite returns
    /// count(*) as a 64-bit integer, hence the cast to long. Pooling is off so the connection does
    /// not keep the file open once it is disposed.
    /// </summary>
    private static async Task<long> PluginTablesAsync(Shop shop)
    {
        await using var connection = new SqliteConnection($"Data Source={shop.DbFile};Pooling=false");
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = "select count(*) from sqlite_master where type = 'table' and name like 'ZENDATRA_%'";
        return (long)await command.ExecuteScalarAsync();
    }

    /// <summary>
    /// Reads six things in one scope: the plugin settings, the localized payment description, the
    /// host's payment and widget settings, whether the scheduled task exists, and whether any
    /// setting row with the plugin's name prefix is stored. The tuple order is fixed, and each
    /// caller deconstructs it by position.
    /// </summary>
    private static Task<(OpayoPaymentSettings, string, PaymentSettings, WidgetSettings, bool, bool)> StateAsync(Shop shop) => shop.InScope(async sp =>
    {
        var settingService = sp.GetRequiredService<ISettingService>();
        return (await settingService.LoadSettingAsync<OpayoPaymentSettings>(),
            await sp.GetRequiredService<ILocalizationService>().GetResourceAsync(OpayoDefaults.ResourcePaymentMethodDescription),
            await settingService.LoadSettingAsync<PaymentSettings>(), await settingService.LoadSettingAsync<WidgetSettings>(),
            await sp.GetRequiredService<IScheduleTaskService>().GetTaskByTypeAsync(OpayoDefaults.TaskType) != null,
            await sp.GetRequiredService<IRepository<Setting>>().Table.AnyAsync(s => s.Name.StartsWith("opayopaymentsettings.")));
    });

    [Fact]
    public async Task Install_Update_Uninstall()
    {
        using var shop = new Shop();
        // The first request starts the host, and the checks below expect the plugin to be
        // installed by then.
        await shop.Client.GetStringAsync("/");

        var (settings, description, payments, widgets, task, stored) = await StateAsync(shop);
        Assert.Equal(2, await PluginTablesAsync(shop));
        Assert.True(settings.UseSandbox);
        Assert.Equal(OpayoTransactionType.Payment, settings.TransactionType);
        Assert.Equal(OpayoDefaults.LiveBaseUrl, settings.LiveBaseUrl);
        Assert.Equal("GBP,EUR,USD", settings.AcceptedCurrencies);
        Assert.Equal("Pay by credit or debit card", description);
        Assert.Contains(Shop.Method, payments.ActivePaymentMethodSystemNames);
        Assert.Contains(Shop.Method, widgets.ActiveWidgetSystemNames);
        Assert.True(task && stored);

        //the host updates a plugin whose installed version is older than its plugin.json: the task and resources come back
        await shop.InScope(async sp =>
        {
            // The task and the description resource are removed first, so their presence
            // afterwards can only come from the update.
            var tasks = sp.GetRequiredService<IScheduleTaskService>();
            await tasks.DeleteTaskAsync(await tasks.GetTaskByTypeAsync(OpayoDefaults.TaskType));
            await sp.GetRequiredService<ILocalizationService>().DeleteLocaleResourcesAsync(OpayoDefaults.ResourcePaymentMethodDescription);
            var installed = sp.GetRequiredService<IRepository<InstalledPlugin>>();
            var record = await installed.Table.FirstAsync(p => p.SystemName == Shop.Method);
            // Any version lower than the one in plugin.json makes the host treat the plugin as
            // needing an update.
            record.Version = "0.0.1";
            await installed.UpdateAsync(record);
            var pluginService = sp.GetRequiredService<IPluginService>();
            await pluginService.UpdatePluginAsync(await pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(Shop.Method));
        });
        (_, description, _, _, task, _) = await StateAsync(shop);
        Assert.Equal("Pay by credit or debit card", description);
        Assert.True(task);

        // Uninstall goes through the host's own endpoint, which answers with a redirect.
        var response = await shop.PostAsync("/Home/Uninstall", new() { ["systemName"] = Shop.Method });
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        (_, description, payments, widgets, task, stored) = await StateAsync(shop);
        Assert.Equal(0, await PluginTablesAsync(shop));
        // With the resource deleted, the lookup gives back the resource key itself, which is what
        // this compares against.
        Assert.Equal(OpayoDefaults.ResourcePaymentMethodDescription, description);
        Assert.DoesNotContain(Shop.Method, payments.ActivePaymentMethodSystemNames);
        Assert.DoesNotContain(Shop.Method, widgets.ActiveWidgetSystemNames);
        Assert.False(task || stored);
        // With the plugin's method gone, checkout has no payment method left to offer.
        Assert.Contains("No payment method is available.", await shop.Client.GetStringAsync("/Home/Checkout"));
    }
}

/// <summary>The configure page, save, test connection, debug log, licence</summary>
[Collection(nameof(Shop))]
public class ConfigureTests(Shop shop)
{
    private const string Url = "/Admin/OpayoPaymentSettings/Configure";

    /// <summary>
    /// The button's name, used as both key and value, tells the controller which action was
    /// pressed. Every field carries a value, so a post changes only what the test passes in
    /// changes, and each change overrides the default with the same key.
    /// </summary>
    private static Dictionary<string, string> Form(string button, params (string Key, string Value)[] changes)
    {
        var form = new Dictionary<string, string>
        {
            [button] = button, ["UseSandbox"] = "true", ["TestVendorName"] = "standinvendor", ["TestIntegrationKey"] = "standin-key",
            ["TestIntegrationPassword"] = "standin-password", ["TestBaseUrl"] = "https://localhost", ["LiveBaseUrl"] = OpayoDefaults.LiveBaseUrl,
            ["DropInScriptUrl"] = "https://localhost/api/v1/js/sagepay.js", ["TransactionTypeId"] = "0", ["Apply3DSecureId"] = "0",
            ["ApplyAvsCvcCheckId"] = "0", ["PayInCustomerCurrency"] = "true", ["AcceptedCurrencies"] = "GBP,EUR,USD", ["AdditionalFee"] = "0"
        };
        foreach (var (key, value) in changes)
            form[key] = value;
        return form;
    }

    private Task<OpayoPaymentSettings> SettingsAsync() =>
        shop.InScope(sp => sp.GetRequiredService<ISettingService>().LoadSettingAsync<OpayoPaymentSettings>());

    [Fact]
    public async Task Configure_ShowsSettingsWarningsAndLicence()
    {
        // Only test credentials are stored, which gives the test-mode and incomplete-live
        // warnings, and the licence shows as expired.
        var page = Shop.Decode(await shop.Client.GetStringAsync(Url));

        Assert.Contains("value=\"standinvendor\"", page);
        Assert.Contains("The plugin is in test mode", page);
        Assert.Contains("The live credentials are not complete.", page);
        Assert.Contains("Status: Expired", page);
        Assert.Contains("The licence of this plugin is not valid", page);
    }

    [Fact]
    public async Task Save_TrimsValuesKeepsOldOnBadUrlOrPrefix_NormalisesCurrencies()
    {
        // Each change exercises one save rule: surrounding spaces, a plain HTTP URL, a prefix with
        // a space and punctuation, and a currency list mixing cases, separators and an invalid
        // entry.
        var response = await shop.PostAsync(Url, Form("save", ("TestIntegrationKey", "  standin-key  "), ("TestBaseUrl", "http://localhost"),
            ("VendorTxCodePrefix", "bad prefix!"), ("AcceptedCurrencies", " gbp; eur usd,xx ")));
        var page = Shop.Decode(await response.Content.ReadAsStringAsync());
        var settings = await SettingsAsync();

        Assert.Contains("The plugin settings have been saved.", page);
        Assert.Contains("must be an HTTPS URL; the old value was kept.", page);
        Assert.Contains("The VendorTxCode prefix is not valid; the old value was kept.", page);
        // Everything stored equals the form defaults, so this save leaves the shared settings as
        // the other tests expect them.
        Assert.Equal("standin-key", settings.TestIntegrationKey);
        Assert.Equal("https://localhost", settings.TestBaseUrl);
        Assert.Equal("", settings.VendorTxCodePrefix);
        // Lower case is raised, semicolons and spaces act as separators, and xx is dropped, which
        // gives back the default list.
        Assert.Equal("GBP,EUR,USD", settings.AcceptedCurrencies);
    }

    [Fact]
    public async Task TestConnection_UsesTheUnsavedCredentials()
    {
        // The test button uses the credentials in the post rather than the stored ones, so a wrong
        // password fails even though the saved one is right.
        var ok = Shop.Decode(await (await shop.PostAsync(Url, Form("test"))).Content.ReadAsStringAsync());
        var wrong = Shop.Decode(await (await shop.PostAsync(Url, Form("test", ("TestIntegrationPassword", "wrong")))).Content.ReadAsStringAsync());

        Assert.Contains("Connected to Opayo (Test); session key valid until", ok);
        Assert.Contains("Connection to Opayo (Test) failed", wrong);
        // Testing the connection does not save: the stored password is still the form default.
        Assert.Equal("standin-password", (await SettingsAsync()).TestIntegrationPassword);
    }

    [Fact]
    public async Task DebugLog_WrittenWhenOn_DownloadedAndCleared()
    {
        // Logging is switched on only for this test and switched off in finally, because the host
        // is shared.
        await shop.SettingsAsync(s => s.showDebugInfo = true);
        try
        {
            var charge = await shop.ChargeAsync();
            var download = await shop.Client.GetAsync("/Admin/OpayoPaymentSettings/GetLogFile");
            Assert.Equal("text/plain", download.Content.Headers.ContentType?.MediaType);
            var log = await download.Content.ReadAsStringAsync();
            Assert.Contains("SessionKey customer=", log);
            //the gateway's bodies are logged with the card identifier masked
            Assert.Contains("Opayo -> POST", log);
            // The card identifier from the charge must not appear anywhere in the log.
            Assert.DoesNotContain(charge.CardIdentifier, log);

            // Once the log is cleared, asking for it gives a redirect rather than a text file.
            Assert.Equal(HttpStatusCode.Redirect, (await shop.Client.GetAsync("/Admin/OpayoPaymentSettings/ClearLogFile")).StatusCode);
            Assert.Equal(HttpStatusCode.Redirect, (await shop.Client.GetAsync("/Admin/OpayoPaymentSettings/GetLogFile")).StatusCode);
        }
        finally
        {
            await shop.SettingsAsync(s => s.showDebugInfo = false);
        }
    }

    [Fact]
    public async Task ExtendTrial_RefusedByTheLicence_AndLicenceAmongSystemWarnings()
    {
        // FollowAsync follows the redirect so the notice on the page it lands on can be checked.
        var page = await shop.FollowAsync(await shop.Client.GetAsync("/Admin/OpayoPaymentSettings/ExtendTrial"));
        var warnings = await shop.Client.GetStringAsync("/Home/SystemWarnings");

        Assert.Contains("The trial period could not be extended", page);
        Assert.Contains("Payments.Opayo: The licence of this plugin is not valid", warnings);
    }
}
