/*
 * Registers the plugin's services with nopCommerce's dependency injection at startup, each scoped
 * to one request. It also registers OpayoPaymentSettings as a scoped service loaded for the
 * current request's store, so consumers receive that store's settings without loading them.
 */
using MelveVo.Plugin.Payments.OpayoPayment.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Payments.OpayoPayment.Infrastructure;

/// <summary>
/// Registers the plugin's services when the application starts
/// </summary>
public class PluginNopStartup : INopStartup
{
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        services.AddScoped<IOpayoPaymentManager, OpayoPaymentManager>();
        services.AddScoped<IOpayoTransactionService, OpayoTransactionService>();
        services.AddScoped<IOpayoApiClient, OpayoApiClient>();
        services.AddScoped<ZENDATRALogger>();
        services.AddScoped<TestDataPlugin>();

        //the settings of the current store
        services.AddScoped(sp =>
        {
            // The factory must return synchronously, so it blocks on both async calls; it runs
            // once per scope, on the first resolve.
            var storeId = sp.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().GetAwaiter().GetResult().Id;
            return sp.GetRequiredService<ISettingService>().LoadSettingAsync<OpayoPaymentSettings>(storeId).GetAwaiter().GetResult();
        });
    }

    public void Configure(IApplicationBuilder application)
    {
    }

    /// <summary>
    /// Sets where this startup runs relative to the other INopStartup classes.
    /// </summary>
    public int Order => 3000;
}
