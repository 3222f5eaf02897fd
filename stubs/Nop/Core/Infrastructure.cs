// Stand-in of nopCommerce's Nop.Core.Infrastructure (engine context, file provider, start-up contract)
// and of its service registration, written from the plugin's calls.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Caching;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Configuration;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Cms;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;
using Nop.Services.Stores;

namespace Nop.Core.Infrastructure
{
    /// <summary>
    /// Resolves services for code that is not created by the container
    /// </summary>
    public class NopEngine
    {
        private readonly AsyncLocal<IServiceProvider> _scope = new();

        /// <summary>The root service provider; the host sets it once the application is built</summary>
        public IServiceProvider ServiceProvider { get; set; }

        /// <summary>
        /// The scope a stand-in service runs plugin code in (install, tasks), else the current request's services,
        /// else the root provider
        /// </summary>
        public IServiceProvider ScopedProvider =>
            _scope.Value ?? new HttpContextAccessor().HttpContext?.RequestServices ?? ServiceProvider
            ?? throw new NopException("EngineContext.Current.ServiceProvider is not set");

        /// <summary>Resolves from the given scope's services until disposed (within the current async flow)</summary>
        public IDisposable BeginScope(IServiceProvider serviceProvider)
        {
            var prior = _scope.Value;
            _scope.Value = serviceProvider;
            return new ScopeHandle(() => _scope.Value = prior);
        }

        private sealed class ScopeHandle(Action restore) : IDisposable
        {
            public void Dispose() => restore();
        }

        public T Resolve<T>() where T : class
        {
            return (T)Resolve(typeof(T));
        }

        public object Resolve(Type type)
        {
            return ScopedProvider.GetService(type);
        }

        /// <summary>Creates a class that is not registered, its constructor arguments taken from the services</summary>
        public object ResolveUnregistered(Type type)
        {
            return ActivatorUtilities.CreateInstance(ScopedProvider, type);
        }
    }

    public static class EngineContext
    {
        public static NopEngine Current { get; } = new();
    }

    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
        void Configure(IApplicationBuilder application);
        int Order { get; }
    }

    public interface INopFileProvider
    {
        /// <summary>Maps a virtual path ("~/App_Data/...") to a physical path under the content root</summary>
        string MapPath(string path);
        bool FileExists(string filePath);
        bool DirectoryExists(string path);
    }

    public class NopFileProvider : INopFileProvider
    {
        private readonly string _root;

        public NopFileProvider(IWebHostEnvironment webHostEnvironment)
        {
            _root = webHostEnvironment.ContentRootPath;
        }

        public string MapPath(string path)
        {
            path = (path ?? "").TrimStart('~').Replace('\\', '/').TrimStart('/');
            return Path.GetFullPath(Path.Combine(_root, path.Replace('/', Path.DirectorySeparatorChar)));
        }

        public bool FileExists(string filePath)
        {
            return File.Exists(filePath);
        }

        public bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }
    }

    public static class NopStandInServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the stand-in's services over one SQLite database (e.g. "Data Source=App_Data/nop.db")
        /// and the host settings of the current store. The host then sets EngineContext.Current.ServiceProvider.
        /// </summary>
        public static IServiceCollection AddNopStandIn(this IServiceCollection services, string connectionString)
        {
            services.AddHttpContextAccessor();
            services.AddSingleton(new NopDataSettings(connectionString));
            services.AddSingleton<IStaticCacheManager, MemoryCacheManager>();
            services.AddSingleton<INopFileProvider, NopFileProvider>();
            services.AddScoped(typeof(IRepository<>), typeof(EntityRepository<>));

            services.AddScoped<IWorkContext, WorkContext>();
            services.AddScoped<IStoreContext, StoreContext>();
            services.AddScoped<IWebHelper, WebHelper>();
            services.AddScoped<ISettingService, SettingService>();
            services.AddScoped<ILocalizationService, LocalizationService>();
            services.AddScoped<ILogger, DefaultLogger>();
            services.AddScoped<IGenericAttributeService, GenericAttributeService>();
            services.AddScoped<IAddressService, AddressService>();
            services.AddScoped<IDateTimeHelper, DateTimeHelper>();
            services.AddScoped<IPermissionService, PermissionService>();
            services.AddScoped<INotificationService, NotificationService>();
            services.AddScoped<IEventPublisher, EventPublisher>();
            services.AddScoped<ICustomerService, CustomerService>();
            services.AddScoped<ICountryService, CountryService>();
            services.AddScoped<IStateProvinceService, StateProvinceService>();
            services.AddScoped<ICurrencyService, CurrencyService>();
            services.AddScoped<IStoreService, StoreService>();
            services.AddScoped<IStoreMappingService, StoreMappingService>();
            services.AddScoped<IPriceCalculationService, PriceCalculationService>();
            services.AddScoped<IPriceFormatter, PriceFormatter>();
            services.AddScoped<IOrderService, OrderService>();
            services.AddScoped<IOrderProcessingService, OrderProcessingService>();
            services.AddScoped<IOrderTotalCalculationService, OrderTotalCalculationService>();
            services.AddScoped<IShoppingCartService, ShoppingCartService>();
            services.AddScoped<IScheduleTaskService, ScheduleTaskService>();
            services.AddScoped<IScheduleTaskRunner, ScheduleTaskRunner>();
            services.AddScoped<IPluginService, PluginService>();
            services.AddScoped<IPaymentPluginManager, PaymentPluginManager>();
            services.AddScoped<IWidgetPluginManager, WidgetPluginManager>();

            services.AddNopSettings<PaymentSettings>();
            services.AddNopSettings<WidgetSettings>();
            services.AddNopSettings<CurrencySettings>();
            services.AddNopSettings<ShoppingCartSettings>();

            return services;
        }

        /// <summary>
        /// Registers a settings class (scoped), loaded through ISettingService for the current store
        /// </summary>
        public static IServiceCollection AddNopSettings<TSettings>(this IServiceCollection services) where TSettings : class, ISettings, new()
        {
            return services.AddScoped(sp =>
            {
                var store = sp.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().GetAwaiter().GetResult();
                return sp.GetRequiredService<ISettingService>().LoadSettingAsync<TSettings>(store?.Id ?? 0).GetAwaiter().GetResult();
            });
        }
    }
}
