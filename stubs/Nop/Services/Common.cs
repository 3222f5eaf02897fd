// Stand-in of nopCommerce's Nop.Services configuration (settings), localization, logging, common (generic
// attributes, addresses), helpers (time zone), security (permissions), messages (notifications) and
// events, written from the plugin's calls.
using System.Linq.Expressions;
using System.Reflection;
using LinqToDB;
using LinqToDB.Async;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Messages;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Logging;

namespace Nop.Services
{
    /// <summary>
    /// Root namespace of the services; the plugin imports it
    /// </summary>
    public static class NopServicesDefaults
    {
        /// <summary>The one language of the host</summary>
        public const int LanguageId = 1;
    }
}

namespace Nop.Services.Configuration
{
    public static class NopSettingsDefaults
    {
        /// <summary>Key of all settings cached as a dictionary</summary>
        public static CacheKey SettingsAllAsDictionaryCacheKey { get; } = new("Nop.setting.all.dictionary.");
    }

    public interface ISettingService
    {
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
        Task DeleteSettingAsync<T>() where T : ISettings, new();
        Task DeleteSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
        Task ClearCacheAsync();
    }

    /// <summary>
    /// Settings stored as "typename.propertyname" (lower case) per store; a store without its own value reads store 0's
    /// </summary>
    public class SettingService : ISettingService
    {
        private readonly IRepository<Setting> _settingRepository;
        private readonly IStaticCacheManager _staticCacheManager;

        public SettingService(IRepository<Setting> settingRepository, IStaticCacheManager staticCacheManager)
        {
            _settingRepository = settingRepository;
            _staticCacheManager = staticCacheManager;
        }

        private static string GetKey<T, TPropType>(Expression<Func<T, TPropType>> keySelector)
        {
            if (keySelector.Body is not MemberExpression { Member: PropertyInfo property })
                throw new ArgumentException($"Expression '{keySelector}' does not name a property.");

            return GetKey(typeof(T), property);
        }

        private static string GetKey(Type type, PropertyInfo property)
        {
            return (type.Name + "." + property.Name).ToLowerInvariant();
        }

        private static IEnumerable<PropertyInfo> GetSettingProperties(Type type)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite);
        }

        private async Task<Dictionary<string, List<Setting>>> GetAllSettingsAsync()
        {
            return await _staticCacheManager.GetAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey, async () =>
                (await _settingRepository.GetAllAsync()).GroupBy(s => s.Name).ToDictionary(g => g.Key, g => g.ToList()));
        }

        private async Task SetSettingAsync(string key, object value, int storeId, bool clearCache)
        {
            var text = CommonHelper.ToInvariantString(value) ?? "";
            var setting = await _settingRepository.Table.FirstOrDefaultAsync(s => s.Name == key && s.StoreId == storeId);
            if (setting == null)
                await _settingRepository.InsertAsync(new Setting { Name = key, Value = text, StoreId = storeId });
            else if (setting.Value != text)
            {
                setting.Value = text;
                await _settingRepository.UpdateAsync(setting);
            }

            if (clearCache)
                await ClearCacheAsync();
        }

        public async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new()
        {
            var settings = new T();
            var all = await GetAllSettingsAsync();
            foreach (var property in GetSettingProperties(typeof(T)))
            {
                if (!all.TryGetValue(GetKey(typeof(T), property), out var stored))
                    continue;

                var setting = (storeId > 0 ? stored.FirstOrDefault(s => s.StoreId == storeId) : null) ?? stored.FirstOrDefault(s => s.StoreId == 0);
                if (setting == null)
                    continue;

                try
                {
                    property.SetValue(settings, CommonHelper.To(setting.Value, property.PropertyType));
                }
                catch (Exception exception) when (exception is NotSupportedException or FormatException or ArgumentException)
                {
                    //a value that no longer converts keeps the default
                }
            }

            return settings;
        }

        public async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var property in GetSettingProperties(typeof(T)))
                await SetSettingAsync(GetKey(typeof(T), property), property.GetValue(settings), storeId, false);

            await ClearCacheAsync();
        }

        public async Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            await SetSettingAsync(GetKey(keySelector), keySelector.Compile()(settings), storeId, clearCache);
        }

        public async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            if (overrideForStore || storeId == 0)
                await SaveSettingAsync(settings, keySelector, storeId, clearCache);
            else
                await DeleteSettingAsync(settings, keySelector, storeId);
        }

        public async Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new()
        {
            var key = GetKey(keySelector);
            return await _settingRepository.Table.AnyAsync(s => s.Name == key && s.StoreId == storeId);
        }

        public async Task DeleteSettingAsync<T>() where T : ISettings, new()
        {
            var prefix = typeof(T).Name.ToLowerInvariant() + ".";
            await _settingRepository.Table.Where(s => s.Name.StartsWith(prefix)).DeleteAsync();
            await ClearCacheAsync();
        }

        public async Task DeleteSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new()
        {
            var key = GetKey(keySelector);
            await _settingRepository.Table.Where(s => s.Name == key && s.StoreId == storeId).DeleteAsync();
            await ClearCacheAsync();
        }

        public async Task ClearCacheAsync()
        {
            await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);
        }
    }
}

namespace Nop.Services.Localization
{
    public interface ILocalizationService
    {
        /// <summary>The resource's text, or the key itself when there is none</summary>
        Task<string> GetResourceAsync(string resourceKey);
        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);
        Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null);

        Task DeleteLocaleResourcesAsync(IList<string> resourceNames, int? languageId = null);
    }

    /// <summary>
    /// Locale resources of the host's one language; names compare without case
    /// </summary>
    public class LocalizationService : ILocalizationService
    {
        private static readonly CacheKey _resourcesCacheKey = new("Nop.localestringresource.all");

        private readonly IRepository<LocaleStringResource> _resourceRepository;
        private readonly IStaticCacheManager _staticCacheManager;

        public LocalizationService(IRepository<LocaleStringResource> resourceRepository, IStaticCacheManager staticCacheManager)
        {
            _resourceRepository = resourceRepository;
            _staticCacheManager = staticCacheManager;
        }

        public async Task<string> GetResourceAsync(string resourceKey)
        {
            if (string.IsNullOrEmpty(resourceKey))
                return string.Empty;

            var resources = await _staticCacheManager.GetAsync(_resourcesCacheKey, async () =>
                (await _resourceRepository.GetAllAsync(q => q.Where(r => r.LanguageId == NopServicesDefaults.LanguageId)))
                .GroupBy(r => r.ResourceName.ToLowerInvariant()).ToDictionary(g => g.Key, g => g.First().ResourceValue));

            return resources.TryGetValue(resourceKey.Trim().ToLowerInvariant(), out var value) ? value : resourceKey;
        }

        public async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
        {
            // With no language given, only language 1 gets the resources here, unlike nopCommerce,
            // where a null language id adds or updates the resources for every language.
            var language = languageId ?? NopServicesDefaults.LanguageId;
            var existing = (await _resourceRepository.GetAllAsync(q => q.Where(r => r.LanguageId == language)))
                .GroupBy(r => r.ResourceName.ToLowerInvariant()).ToDictionary(g => g.Key, g => g.First());

            foreach (var (name, value) in resources)
            {
                if (!existing.TryGetValue(name.ToLowerInvariant(), out var resource))
                    await _resourceRepository.InsertAsync(new LocaleStringResource { LanguageId = language, ResourceName = name, ResourceValue = value });
                else if (resource.ResourceValue != value)
                {
                    resource.ResourceValue = value;
                    await _resourceRepository.UpdateAsync(resource);
                }
            }

            await _staticCacheManager.RemoveAsync(_resourcesCacheKey);
        }

        public async Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null)
        {
            await _resourceRepository.Table
                .Where(r => (languageId == null || r.LanguageId == languageId) && r.ResourceName.StartsWith(resourceNamePrefix))
                .DeleteAsync();
            await _staticCacheManager.RemoveAsync(_resourcesCacheKey);
        }

        public async Task DeleteLocaleResourcesAsync(IList<string> resourceNames, int? languageId = null)
        {
            await _resourceRepository.Table
                .Where(r => (languageId == null || r.LanguageId == languageId) && resourceNames.Contains(r.ResourceName))
                .DeleteAsync();
            await _staticCacheManager.RemoveAsync(_resourcesCacheKey);
        }
    }
}

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        Task InsertLogAsync(LogLevel logLevel, string shortMessage, string fullMessage = "", Customer customer = null);
        Task InformationAsync(string message, Exception exception = null, Customer customer = null);
        Task WarningAsync(string message, Exception exception = null, Customer customer = null);
        Task ErrorAsync(string message, Exception exception = null, Customer customer = null);
        /// <summary>The log, newest first</summary>
        Task<IList<Log>> GetAllLogsAsync();
    }

    /// <summary>
    /// Keeps log records in the database
    /// </summary>
    public class DefaultLogger : ILogger
    {
        private readonly IRepository<Log> _logRepository;

        public DefaultLogger(IRepository<Log> logRepository)
        {
            _logRepository = logRepository;
        }

        public async Task InsertLogAsync(LogLevel logLevel, string shortMessage, string fullMessage = "", Customer customer = null)
        {
            // The record gets no IP address, page URL or referrer URL here, unlike nopCommerce's
            // DefaultLogger, which fills these from the current web request.
            await _logRepository.InsertAsync(new Log
            {
                LogLevel = logLevel,
                ShortMessage = shortMessage,
                FullMessage = fullMessage,
                CustomerId = customer?.Id,
                CreatedOnUtc = DateTime.UtcNow
            });
        }

        public Task InformationAsync(string message, Exception exception = null, Customer customer = null)
        {
            return InsertLogAsync(LogLevel.Information, message, exception?.ToString() ?? "", customer);
        }

        public Task WarningAsync(string message, Exception exception = null, Customer customer = null)
        {
            return InsertLogAsync(LogLevel.Warning, message, exception?.ToString() ?? "", customer);
        }

        public Task ErrorAsync(string message, Exception exception = null, Customer customer = null)
        {
            return InsertLogAsync(LogLevel.Error, message, exception?.ToString() ?? "", customer);
        }

        /// <summary>
        /// Every log record is returned in one unpaged list here, newest id first. nopCommerce's
        /// logger instead takes date, message, level and paging filters and returns a paged list.
        /// </summary>
        public async Task<IList<Log>> GetAllLogsAsync()
        {
            return await _logRepository.GetAllAsync(q => q.OrderByDescending(l => l.Id));
        }
    }
}

namespace Nop.Services.Common
{
    public interface IGenericAttributeService
    {
        Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);
        Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
    }

    /// <summary>
    /// Values kept for an entity (by its type name and id) under a key
    /// </summary>
    public class GenericAttributeService : IGenericAttributeService
    {
        private readonly IRepository<GenericAttribute> _attributeRepository;

        public GenericAttributeService(IRepository<GenericAttribute> attributeRepository)
        {
            _attributeRepository = attributeRepository;
        }

        private Task<GenericAttribute> FindAsync(BaseEntity entity, string key, int storeId)
        {
            var keyGroup = entity.GetType().Name;
            return _attributeRepository.Table.FirstOrDefaultAsync(a =>
                a.EntityId == entity.Id && a.KeyGroup == keyGroup && a.Key == key && a.StoreId == storeId);
        }

        public async Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
        {
            if (entity == null)
                return defaultValue;

            var attribute = await FindAsync(entity, key, storeId);
            return string.IsNullOrEmpty(attribute?.Value) ? defaultValue : (TPropType)CommonHelper.To(attribute.Value, typeof(TPropType));
        }

        public async Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
        {
            ArgumentNullException.ThrowIfNull(entity);

            var text = CommonHelper.ToInvariantString(value);
            var attribute = await FindAsync(entity, key, storeId);
            if (attribute != null && string.IsNullOrEmpty(text))
                await _attributeRepository.DeleteAsync(attribute);
            else if (attribute != null)
            {
                attribute.Value = text;
                await _attributeRepository.UpdateAsync(attribute);
            }
            else if (!string.IsNullOrEmpty(text))
                await _attributeRepository.InsertAsync(new GenericAttribute
                {
                    EntityId = entity.Id,
                    KeyGroup = entity.GetType().Name,
                    Key = key,
                    Value = text,
                    StoreId = storeId
                });
        }
    }

    public interface IAddressService
    {
        Task<Address> GetAddressByIdAsync(int addressId);
    }

    public class AddressService : IAddressService
    {
        private readonly IRepository<Address> _addressRepository;

        public AddressService(IRepository<Address> addressRepository)
        {
            _addressRepository = addressRepository;
        }

        public Task<Address> GetAddressByIdAsync(int addressId)
        {
            return _addressRepository.GetByIdAsync(addressId);
        }
    }
}

namespace Nop.Services.Helpers
{
    public interface IDateTimeHelper
    {
        Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind);
    }

    /// <summary>
    /// The user's time zone is the server's
    /// </summary>
    public class DateTimeHelper : IDateTimeHelper
    {
        public Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind)
        {
            // The conversion goes to the server's local zone here, unlike nopCommerce's
            // DateTimeHelper, which uses the customer's chosen time zone or the store's default
            // one.
            return Task.FromResult(TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(dt, sourceDateTimeKind), TimeZoneInfo.Local));
        }
    }
}

namespace Nop.Services.Security
{
    public static class StandardPermission
    {
        public static class Configuration
        {
            public const string MANAGE_PAYMENT_METHODS = "Configuration.ManagePaymentMethods";
        }

        public static class Orders
        {
            public const string ORDERS_CREATE_EDIT_DELETE = "Orders.CreateEditDelete";
        }
    }

    public interface IPermissionService
    {
        Task<bool> AuthorizeAsync(string permissionSystemName);
        Task<bool> AuthorizeAsync(string permissionSystemName, Customer customer);
    }

    /// <summary>
    /// The host example has one customer, who is also its administrator: every permission is granted
    /// </summary>
    public class PermissionService : IPermissionService
    {
        /// <summary>
        /// Every permission name is granted here, for any customer or none, unlike nopCommerce's
        /// PermissionService, which checks the permission records mapped to the customer's roles.
        /// </summary>
        public Task<bool> AuthorizeAsync(string permissionSystemName)
        {
            return Task.FromResult(true);
        }

        public Task<bool> AuthorizeAsync(string permissionSystemName, Customer customer)
        {
            return Task.FromResult(true);
        }
    }
}

namespace Nop.Services.Messages
{
    public class NotifyData
    {
        public NotifyType Type { get; set; }
        public string Message { get; set; }
        public bool Encode { get; set; }
    }

    public interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true);
        void WarningNotification(string message, bool encode = true);
        void ErrorNotification(string message, bool encode = true);
        /// <summary>Takes the notifications kept for display (this request's and those carried over a redirect)</summary>
        IList<NotifyData> TakeNotifications();
    }

    /// <summary>
    /// Keeps notifications in TempData, so they survive a redirect
    /// </summary>
    public class NotificationService : INotificationService
    {
        private const string TempDataKey = "nop.notifications";

        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ITempDataDictionaryFactory _tempDataDictionaryFactory;

        public NotificationService(IHttpContextAccessor httpContextAccessor, ITempDataDictionaryFactory tempDataDictionaryFactory)
        {
            _httpContextAccessor = httpContextAccessor;
            _tempDataDictionaryFactory = tempDataDictionaryFactory;
        }

        private List<NotifyData> Read(ITempDataDictionary tempData)
        {
            return tempData[TempDataKey] is string json ? JsonConvert.DeserializeObject<List<NotifyData>>(json) : new List<NotifyData>();
        }

        private void Add(NotifyType type, string message, bool encode)
        {
            var tempData = _tempDataDictionaryFactory.GetTempData(_httpContextAccessor.HttpContext);
            var list = Read(tempData);
            list.Add(new NotifyData { Type = type, Message = message, Encode = encode });
            tempData[TempDataKey] = JsonConvert.SerializeObject(list);
        }

        public void SuccessNotification(string message, bool encode = true) => Add(NotifyType.Success, message, encode);

        public void WarningNotification(string message, bool encode = true) => Add(NotifyType.Warning, message, encode);

        public void ErrorNotification(string message, bool encode = true) => Add(NotifyType.Error, message, encode);

        public IList<NotifyData> TakeNotifications()
        {
            var tempData = _tempDataDictionaryFactory.GetTempData(_httpContextAccessor.HttpContext);
            var list = Read(tempData);
            tempData.Remove(TempDataKey);
            return list;
        }
    }
}

namespace Nop.Services.Events
{
    public interface IConsumer<in T>
    {
        Task HandleEventAsync(T eventMessage);
    }

    public interface IEventPublisher
    {
        Task PublishAsync<TEvent>(TEvent @event);
    }

    /// <summary>
    /// Creates every IConsumer of the event found in the loaded assemblies (arguments from the current scope)
    /// and awaits each; a failing consumer is logged and the others still run
    /// </summary>
    public class EventPublisher : IEventPublisher
    {
        private readonly IServiceProvider _serviceProvider;

        public EventPublisher(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public async Task PublishAsync<TEvent>(TEvent @event)
        {
            foreach (var consumerType in TypeFinder.FindClassesOf(typeof(IConsumer<TEvent>)).ToList())
            {
                try
                {
                    // Each publish builds a new consumer from the type found in the assemblies.
                    // nopCommerce's EventPublisher instead resolves all consumers registered in
                    // the dependency injection container.
                    var consumer = (IConsumer<TEvent>)ActivatorUtilities.CreateInstance(_serviceProvider, consumerType);
                    await consumer.HandleEventAsync(@event);
                }
                catch (Exception exception)
                {
                    await _serviceProvider.GetRequiredService<ILogger>().ErrorAsync(exception.Message, exception);
                }
            }
        }
    }
}
