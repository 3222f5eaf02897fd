// Stand-in of nopCommerce's Nop.Services plugins (descriptors from plugin.json, install state), payments
// (payment method contract, requests and results, payment plugin manager), CMS widgets and scheduled
// tasks, written from the plugin's calls and the host's pages.
using LinqToDB;
using LinqToDB.Async;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Data.Migrations;
using Nop.Services.Logging;
using Nop.Services.Plugins;

namespace Nop.Services.Plugins
{
    public interface IPlugin
    {
        PluginDescriptor PluginDescriptor { get; set; }
        string GetConfigurationPageUrl();
        Task InstallAsync();
        Task UninstallAsync();
        Task UpdateAsync(string currentVersion, string targetVersion);
    }

    public abstract class BasePlugin : IPlugin
    {
        public virtual PluginDescriptor PluginDescriptor { get; set; }

        public virtual string GetConfigurationPageUrl()
        {
            return null;
        }

        public virtual Task InstallAsync()
        {
            return Task.CompletedTask;
        }

        public virtual Task UninstallAsync()
        {
            return Task.CompletedTask;
        }

        public virtual Task UpdateAsync(string currentVersion, string targetVersion)
        {
            return Task.CompletedTask;
        }
    }

    public enum LoadPluginsMode
    {
        All = 0,
        InstalledOnly = 10,
        NotInstalledOnly = 20
    }

    /// <summary>
    /// A plugin as its plugin.json describes it, with the plugin class found in the assembly it names
    /// </summary>
    public class PluginDescriptor
    {
        public string Group { get; set; }
        public string FriendlyName { get; set; }
        public string SystemName { get; set; }
        public string Version { get; set; }
        public IList<string> SupportedVersions { get; set; } = new List<string>();
        public string Author { get; set; }
        public int DisplayOrder { get; set; }
        public string FileName { get; set; }
        public string Description { get; set; }

        [JsonIgnore]
        public Type PluginType { get; set; }

        [JsonIgnore]
        public bool Installed { get; set; }

        /// <summary>A new instance of the plugin, its constructor arguments from the current scope</summary>
        public TPlugin Instance<TPlugin>() where TPlugin : class, IPlugin
        {
            return Instance<TPlugin>(EngineContext.Current.ScopedProvider);
        }

        public TPlugin Instance<TPlugin>(IServiceProvider serviceProvider) where TPlugin : class, IPlugin
        {
            var plugin = (TPlugin)ActivatorUtilities.CreateInstance(serviceProvider, PluginType);
            plugin.PluginDescriptor = this;
            return plugin;
        }
    }

    /// <summary>A plugin that is installed, and at which version</summary>
    public class InstalledPlugin : BaseEntity
    {
        public string SystemName { get; set; }
        public string Version { get; set; }
    }

    public interface IPluginService
    {
        Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName, LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly) where TPlugin : class, IPlugin;
        Task<IList<PluginDescriptor>> GetPluginDescriptorsAsync<TPlugin>(LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly) where TPlugin : class, IPlugin;
        /// <summary>Runs the plugin assembly's migrations, then the plugin's InstallAsync, and records it as installed</summary>
        Task InstallPluginAsync(PluginDescriptor descriptor);
        /// <summary>When plugin.json has another version than the installed one: new migrations, then the plugin's UpdateAsync</summary>
        Task UpdatePluginAsync(PluginDescriptor descriptor);
        /// <summary>The plugin's UninstallAsync, then its migrations are reverted and the record removed</summary>
        Task UninstallPluginAsync(PluginDescriptor descriptor);
    }

    /// <summary>
    /// Reads the plugin.json of each folder under ~/Plugins; the install state is kept in the database
    /// </summary>
    public class PluginService : IPluginService
    {
        private readonly INopFileProvider _fileProvider;
        private readonly IRepository<InstalledPlugin> _installedPluginRepository;
        private readonly NopDataSettings _dataSettings;
        private readonly IServiceProvider _serviceProvider;

        public PluginService(INopFileProvider fileProvider, IRepository<InstalledPlugin> installedPluginRepository,
            NopDataSettings dataSettings, IServiceProvider serviceProvider)
        {
            _fileProvider = fileProvider;
            _installedPluginRepository = installedPluginRepository;
            _dataSettings = dataSettings;
            _serviceProvider = serviceProvider;
        }

        private static Type FindPluginType(string fileName)
        {
            var assemblyName = Path.GetFileNameWithoutExtension(fileName ?? "");
            var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == assemblyName);
            try
            {
                assembly ??= System.Reflection.Assembly.Load(assemblyName);
            }
            catch (IOException)
            {
                return null;
            }

            return assembly.GetTypes().FirstOrDefault(t => t.IsClass && !t.IsAbstract && typeof(IPlugin).IsAssignableFrom(t));
        }

        public async Task<IList<PluginDescriptor>> GetPluginDescriptorsAsync<TPlugin>(LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly) where TPlugin : class, IPlugin
        {
            // nopCommerce keeps the install state in App_Data/plugins.json rather than in a table,
            // and it reads the descriptors once at startup instead of on every call as here.
            var installed = (await _installedPluginRepository.GetAllAsync()).Select(p => p.SystemName).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var folder = _fileProvider.MapPath("~/Plugins");
            var descriptors = new List<PluginDescriptor>();
            if (!_fileProvider.DirectoryExists(folder))
                return descriptors;

            foreach (var file in System.IO.Directory.GetDirectories(folder).Select(d => Path.Combine(d, "plugin.json")).Where(File.Exists))
            {
                var descriptor = JsonConvert.DeserializeObject<PluginDescriptor>(await File.ReadAllTextAsync(file));
                descriptor.PluginType = FindPluginType(descriptor.FileName);
                descriptor.Installed = installed.Contains(descriptor.SystemName);
                // SupportedVersions is never checked here; nopCommerce leaves out a plugin that
                // does not list the running version.
                if (descriptor.PluginType == null || !typeof(TPlugin).IsAssignableFrom(descriptor.PluginType)
                    || loadMode == LoadPluginsMode.InstalledOnly && !descriptor.Installed
                    || loadMode == LoadPluginsMode.NotInstalledOnly && descriptor.Installed)
                    continue;

                descriptors.Add(descriptor);
            }

            return descriptors.OrderBy(d => d.DisplayOrder).ToList();
        }

        public async Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName, LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly) where TPlugin : class, IPlugin
        {
            return (await GetPluginDescriptorsAsync<TPlugin>(loadMode))
                .FirstOrDefault(d => string.Equals(d.SystemName, systemName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The plugin is installed at once here, while nopCommerce only marks it for installation
        /// and installs it on the next application start.
        /// </summary>
        public async Task InstallPluginAsync(PluginDescriptor descriptor)
        {
            if (descriptor.Installed)
                return;

            NopMigrationRunner.Run(_dataSettings.ConnectionString, descriptor.PluginType.Assembly);
            using (EngineContext.Current.BeginScope(_serviceProvider))
                await descriptor.Instance<IPlugin>(_serviceProvider).InstallAsync();

            await _installedPluginRepository.InsertAsync(new InstalledPlugin { SystemName = descriptor.SystemName, Version = descriptor.Version });
            descriptor.Installed = true;
        }

        public async Task UpdatePluginAsync(PluginDescriptor descriptor)
        {
            var record = await _installedPluginRepository.Table.FirstOrDefaultAsync(p => p.SystemName == descriptor.SystemName);
            if (record == null || record.Version == descriptor.Version)
                return;

            NopMigrationRunner.Run(_dataSettings.ConnectionString, descriptor.PluginType.Assembly);
            using (EngineContext.Current.BeginScope(_serviceProvider))
                await descriptor.Instance<IPlugin>(_serviceProvider).UpdateAsync(record.Version, descriptor.Version);

            record.Version = descriptor.Version;
            await _installedPluginRepository.UpdateAsync(record);
        }

        /// <summary>
        /// The plugin is uninstalled at once here, where nopCommerce waits for the next application
        /// start.
        /// </summary>
        public async Task UninstallPluginAsync(PluginDescriptor descriptor)
        {
            if (!descriptor.Installed)
                return;

            using (EngineContext.Current.BeginScope(_serviceProvider))
                await descriptor.Instance<IPlugin>(_serviceProvider).UninstallAsync();

            NopMigrationRunner.Revert(_dataSettings.ConnectionString, descriptor.PluginType.Assembly);
            await _installedPluginRepository.Table.Where(p => p.SystemName == descriptor.SystemName).DeleteAsync();
            descriptor.Installed = false;
        }
    }
}

namespace Nop.Services.Payments
{
    public enum RecurringPaymentType
    {
        NotSupported = 0,
        Manual = 10,
        Automatic = 20
    }

    public enum PaymentMethodType
    {
        Unknown = 0,
        Standard = 10,
        Redirection = 15,
        Button = 20
    }

    public class ProcessPaymentRequest
    {
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public Guid OrderGuid { get; set; }
        public decimal OrderTotal { get; set; }
        public string PaymentMethodSystemName { get; set; }
        /// <summary>The first order of a recurring payment; null for a first payment</summary>
        public Order InitialOrder { get; set; }
        public CustomValues CustomValues { get; set; } = new();
    }

    /// <summary>
    /// Errors of a payment action; successful without errors
    /// </summary>
    public abstract class PaymentResultBase
    {
        public IList<string> Errors { get; set; } = new List<string>();

        public bool Success => !Errors.Any();

        public void AddError(string error)
        {
            Errors.Add(error);
        }
    }

    public class ProcessPaymentResult : PaymentResultBase
    {
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
        public string AuthorizationTransactionId { get; set; }
        public string AuthorizationTransactionCode { get; set; }
        public string AuthorizationTransactionResult { get; set; }
        public string CaptureTransactionId { get; set; }
        public string CaptureTransactionResult { get; set; }
    }

    public class PostProcessPaymentRequest
    {
        public Order Order { get; set; }
    }

    public class CapturePaymentRequest
    {
        public Order Order { get; set; }
    }

    public class CapturePaymentResult : PaymentResultBase
    {
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
        public string CaptureTransactionId { get; set; }
        public string CaptureTransactionResult { get; set; }
    }

    public class RefundPaymentRequest
    {
        public Order Order { get; set; }
        public decimal AmountToRefund { get; set; }
        public bool IsPartialRefund { get; set; }
    }

    public class RefundPaymentResult : PaymentResultBase
    {
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }

    public class VoidPaymentRequest
    {
        public Order Order { get; set; }
    }

    public class VoidPaymentResult : PaymentResultBase
    {
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }

    public class CancelRecurringPaymentRequest
    {
        public Order Order { get; set; }
    }

    public class CancelRecurringPaymentResult : PaymentResultBase
    {
    }

    public interface IPaymentMethod : IPlugin
    {
        Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest);
        Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest);
        Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart);
        Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart);
        Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest);
        Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest);
        Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest);
        Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest);
        Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest);
        Task<bool> CanRePostProcessPaymentAsync(Order order);
        Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form);
        Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form);
        /// <summary>The view component that draws the payment form on the checkout</summary>
        Type GetPublicViewComponent();
        Task<string> GetPaymentMethodDescriptionAsync();
        bool SupportCapture { get; }
        bool SupportPartiallyRefund { get; }
        bool SupportRefund { get; }
        bool SupportVoid { get; }
        RecurringPaymentType RecurringPaymentType { get; }
        PaymentMethodType PaymentMethodType { get; }
        bool SkipPaymentInfo { get; }
    }

    public interface IPaymentPluginManager
    {
        /// <summary>The installed payment method with that system name, or null</summary>
        Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0);
        Task<IList<IPaymentMethod>> LoadActivePluginsAsync(Customer customer = null, int storeId = 0);
        /// <summary>Whether PaymentSettings.ActivePaymentMethodSystemNames holds the method</summary>
        bool IsPluginActive(IPaymentMethod paymentMethod);
    }

    public class PaymentPluginManager : IPaymentPluginManager
    {
        private readonly IPluginService _pluginService;
        private readonly PaymentSettings _paymentSettings;
        private readonly IServiceProvider _serviceProvider;
        private readonly Dictionary<string, IPaymentMethod> _loaded = new(StringComparer.OrdinalIgnoreCase);

        public PaymentPluginManager(IPluginService pluginService, PaymentSettings paymentSettings, IServiceProvider serviceProvider)
        {
            _pluginService = pluginService;
            _paymentSettings = paymentSettings;
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// customer and storeId are ignored in this stub, so no plugin is hidden by customer role
        /// or store as it is in nopCommerce.
        /// </summary>
        public async Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0)
        {
            if (string.IsNullOrEmpty(systemName))
                return null;

            if (!_loaded.TryGetValue(systemName, out var plugin))
            {
                plugin = (await _pluginService.GetPluginDescriptorBySystemNameAsync<IPaymentMethod>(systemName))?.Instance<IPaymentMethod>(_serviceProvider);
                _loaded[systemName] = plugin;
            }

            return plugin;
        }

        public async Task<IList<IPaymentMethod>> LoadActivePluginsAsync(Customer customer = null, int storeId = 0)
        {
            var active = new List<IPaymentMethod>();
            foreach (var descriptor in await _pluginService.GetPluginDescriptorsAsync<IPaymentMethod>())
            {
                var plugin = await LoadPluginBySystemNameAsync(descriptor.SystemName);
                if (IsPluginActive(plugin))
                    active.Add(plugin);
            }

            return active;
        }

        public bool IsPluginActive(IPaymentMethod paymentMethod)
        {
            return paymentMethod?.PluginDescriptor != null
                && _paymentSettings.ActivePaymentMethodSystemNames.Contains(paymentMethod.PluginDescriptor.SystemName, StringComparer.OrdinalIgnoreCase);
        }
    }
}

namespace Nop.Services.Cms
{
    public interface IWidgetPlugin : IPlugin
    {
        Task<IList<string>> GetWidgetZonesAsync();
        /// <summary>The view component that draws the widget in a zone</summary>
        Type GetWidgetViewComponent(string widgetZone);
        bool HideInWidgetList { get; }
    }

    public interface IWidgetPluginManager
    {
        /// <summary>The installed widgets that WidgetSettings.ActiveWidgetSystemNames holds, those of a zone when one is given</summary>
        Task<IList<IWidgetPlugin>> LoadActivePluginsAsync(Customer customer = null, int storeId = 0, string widgetZone = null);
    }

    public class WidgetPluginManager : IWidgetPluginManager
    {
        private readonly IPluginService _pluginService;
        private readonly WidgetSettings _widgetSettings;
        private readonly IServiceProvider _serviceProvider;

        public WidgetPluginManager(IPluginService pluginService, WidgetSettings widgetSettings, IServiceProvider serviceProvider)
        {
            _pluginService = pluginService;
            _widgetSettings = widgetSettings;
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// customer and storeId are ignored here too, while nopCommerce also filters widgets by
        /// customer role and store.
        /// </summary>
        public async Task<IList<IWidgetPlugin>> LoadActivePluginsAsync(Customer customer = null, int storeId = 0, string widgetZone = null)
        {
            var widgets = new List<IWidgetPlugin>();
            foreach (var descriptor in await _pluginService.GetPluginDescriptorsAsync<IWidgetPlugin>())
            {
                if (!_widgetSettings.ActiveWidgetSystemNames.Contains(descriptor.SystemName, StringComparer.OrdinalIgnoreCase))
                    continue;

                var widget = descriptor.Instance<IWidgetPlugin>(_serviceProvider);
                if (string.IsNullOrEmpty(widgetZone) || (await widget.GetWidgetZonesAsync()).Contains(widgetZone, StringComparer.OrdinalIgnoreCase))
                    widgets.Add(widget);
            }

            return widgets;
        }
    }
}

namespace Nop.Services.ScheduleTasks
{
    public interface IScheduleTask
    {
        Task ExecuteAsync();
    }

    public interface IScheduleTaskService
    {
        Task<ScheduleTask> GetTaskByTypeAsync(string type);
        Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false);
        Task InsertTaskAsync(ScheduleTask task);
        Task UpdateTaskAsync(ScheduleTask task);
        Task DeleteTaskAsync(ScheduleTask task);
    }

    public class ScheduleTaskService : IScheduleTaskService
    {
        private readonly IRepository<ScheduleTask> _taskRepository;

        public ScheduleTaskService(IRepository<ScheduleTask> taskRepository)
        {
            _taskRepository = taskRepository;
        }

        public async Task<ScheduleTask> GetTaskByTypeAsync(string type)
        {
            if (string.IsNullOrWhiteSpace(type))
                return null;

            var name = type.Trim().ToLower();
            return await _taskRepository.Table.Where(t => t.Type.ToLower() == name).OrderBy(t => t.Id).FirstOrDefaultAsync();
        }

        /// <summary>The tasks; with showHidden also the disabled ones</summary>
        public async Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false)
        {
            return await _taskRepository.GetAllAsync(q => q.Where(t => showHidden || t.Enabled).OrderBy(t => t.Id));
        }

        public Task InsertTaskAsync(ScheduleTask task)
        {
            return _taskRepository.InsertAsync(task);
        }

        public Task UpdateTaskAsync(ScheduleTask task)
        {
            return _taskRepository.UpdateAsync(task);
        }

        public Task DeleteTaskAsync(ScheduleTask task)
        {
            return _taskRepository.DeleteAsync(task);
        }
    }

    public interface IScheduleTaskRunner
    {
        /// <summary>Runs the task's class now and records the run; a failure is logged (and disables a StopOnError task)</summary>
        Task ExecuteAsync(ScheduleTask scheduleTask);
    }

    public class ScheduleTaskRunner : IScheduleTaskRunner
    {
        private readonly IScheduleTaskService _scheduleTaskService;
        private readonly ILogger _logger;
        private readonly IServiceProvider _serviceProvider;

        public ScheduleTaskRunner(IScheduleTaskService scheduleTaskService, ILogger logger, IServiceProvider serviceProvider)
        {
            _scheduleTaskService = scheduleTaskService;
            _logger = logger;
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// A disabled task runs here too, and a failure is never rethrown; nopCommerce's runner
        /// skips a disabled task unless it is forced, and it can rethrow the failure.
        /// </summary>
        public async Task ExecuteAsync(ScheduleTask scheduleTask)
        {
            scheduleTask.LastStartUtc = DateTime.UtcNow;
            try
            {
                var type = TypeFinder.FindClass(scheduleTask.Type) ?? throw new NopException($"Task type '{scheduleTask.Type}' was not found");
                using (EngineContext.Current.BeginScope(_serviceProvider))
                    await ((IScheduleTask)ActivatorUtilities.CreateInstance(_serviceProvider, type)).ExecuteAsync();

                scheduleTask.LastSuccessUtc = DateTime.UtcNow;
            }
            catch (Exception exception)
            {
                if (scheduleTask.StopOnError)
                    scheduleTask.Enabled = false;

                await _logger.ErrorAsync($"Error while running the '{scheduleTask.Name}' schedule task. {exception.Message}", exception);
            }

            scheduleTask.LastEndUtc = DateTime.UtcNow;
            await _scheduleTaskService.UpdateTaskAsync(scheduleTask);
        }
    }
}
