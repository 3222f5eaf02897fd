// Stand-in of nopCommerce's Nop.Core (base entity, work/store context, web helper, exception),
// Nop.Core.Caching, Nop.Core.Configuration and Nop.Core.Http, written from the plugin's calls.
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using LinqToDB;
using LinqToDB.Async;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Vendors;
using Nop.Core.Http;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Directory;

namespace Nop.Core
{
    public abstract class BaseEntity
    {
        public int Id { get; set; }
    }

    public class NopException : Exception
    {
        public NopException(string message) : base(message)
        {
        }

        public NopException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Converts setting and attribute values to and from invariant strings (lists as comma-separated values)
    /// </summary>
    internal static class CommonHelper
    {
        public static object To(string value, Type type)
        {
            if (typeof(IList<string>).IsAssignableFrom(type))
                return (value ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            if (value == null)
                return type.IsValueType ? Activator.CreateInstance(type) : null;

            return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(value);
        }

        public static string ToInvariantString(object value)
        {
            if (value is IEnumerable list and not string)
                return string.Join(",", list.Cast<object>());

            return value == null ? null : TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value);
        }
    }

    public interface IWorkContext
    {
        Task<Customer> GetCurrentCustomerAsync();
        Task<Currency> GetWorkingCurrencyAsync();
        Task<Vendor> GetCurrentVendorAsync();
    }

    /// <summary>
    /// The current customer is the one named by the customer cookie (its GUID), else the first customer,
    /// whose cookie is then set; there are no vendors
    /// </summary>
    public class WorkContext : IWorkContext
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IRepository<Customer> _customerRepository;
        private readonly ICurrencyService _currencyService;
        private readonly CurrencySettings _currencySettings;
        private Customer _customer;

        public WorkContext(IHttpContextAccessor httpContextAccessor, IRepository<Customer> customerRepository,
            ICurrencyService currencyService, CurrencySettings currencySettings)
        {
            _httpContextAccessor = httpContextAccessor;
            _customerRepository = customerRepository;
            _currencyService = currencyService;
            _currencySettings = currencySettings;
        }

        public async Task<Customer> GetCurrentCustomerAsync()
        {
            if (_customer != null)
                return _customer;

            var cookieName = NopCookieDefaults.Prefix + NopCookieDefaults.CustomerCookie;
            var context = _httpContextAccessor.HttpContext;
            if (Guid.TryParse(context?.Request.Cookies[cookieName], out var guid))
                _customer = await _customerRepository.Table.FirstOrDefaultAsync(c => c.CustomerGuid == guid);

            if (_customer == null)
            {
                // Without a matching cookie, this stub takes the customer with the lowest Id and
                // sets that customer's cookie. nopCommerce first tries the signed-in customer and
                // otherwise creates a new guest.
                _customer = await _customerRepository.Table.OrderBy(c => c.Id).FirstOrDefaultAsync();
                if (_customer != null && context != null && !context.Response.HasStarted)
                    context.Response.Cookies.Append(cookieName, _customer.CustomerGuid.ToString(),
                        new CookieOptions { HttpOnly = true, IsEssential = true, Expires = DateTimeOffset.UtcNow.AddYears(1) });
            }

            return _customer;
        }

        public async Task<Currency> GetWorkingCurrencyAsync()
        {
            var customer = await GetCurrentCustomerAsync();
            // This stub ignores the admin area, the working language's currency and store limits.
            // It takes the customer's currency when that currency is published, else the primary
            // store currency.
            var currency = await _currencyService.GetCurrencyByIdAsync(customer?.CurrencyId ?? 0);
            if (currency is { Published: true })
                return currency;

            return await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
        }

        public Task<Vendor> GetCurrentVendorAsync()
        {
            // This stub always gives null, whereas nopCommerce returns the vendor linked to the
            // current customer when there is one.
            return Task.FromResult<Vendor>(null);
        }
    }

    public interface IStoreContext
    {
        Task<Store> GetCurrentStoreAsync();
        Task<int> GetActiveStoreScopeConfigurationAsync();
    }

    /// <summary>
    /// The current store is the first store. The admin's store scope is 0 (all stores) with one store,
    /// else the customer's generic attribute "AdminAreaStoreScopeConfiguration"
    /// </summary>
    public class StoreContext : IStoreContext
    {
        public const string StoreScopeAttribute = "AdminAreaStoreScopeConfiguration";

        private readonly IRepository<Store> _storeRepository;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly IServiceProvider _serviceProvider;

        public StoreContext(IRepository<Store> storeRepository, IGenericAttributeService genericAttributeService,
            IServiceProvider serviceProvider)
        {
            _storeRepository = storeRepository;
            _genericAttributeService = genericAttributeService;
            _serviceProvider = serviceProvider;
        }

        public async Task<Store> GetCurrentStoreAsync()
        {
            // This stub always takes the store with the lowest Id. nopCommerce picks the store
            // whose hosts match the request's host and falls back to the first store only when
            // none matches.
            return await _storeRepository.Table.OrderBy(s => s.Id).FirstOrDefaultAsync();
        }

        public async Task<int> GetActiveStoreScopeConfigurationAsync()
        {
            if (await _storeRepository.Table.CountAsync() < 2)
                return 0;

            //the work context needs the settings of the current store, so it is taken when asked for
            var customer = await ((IWorkContext)_serviceProvider.GetService(typeof(IWorkContext))).GetCurrentCustomerAsync();
            var storeId = await _genericAttributeService.GetAttributeAsync<int>(customer, StoreScopeAttribute);
            return await _storeRepository.Table.AnyAsync(s => s.Id == storeId) ? storeId : 0;
        }
    }

    public interface IWebHelper
    {
        string GetStoreLocation(bool? useSsl = null);
        string GetCurrentIpAddress();
        string GetCurrentRequestProtocol();
    }

    public class WebHelper : IWebHelper
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IStoreContext _storeContext;

        public WebHelper(IHttpContextAccessor httpContextAccessor, IStoreContext storeContext)
        {
            _httpContextAccessor = httpContextAccessor;
            _storeContext = storeContext;
        }

        /// <summary>
        /// The store's base URL with a trailing slash: from the current request, else the store's URL
        /// </summary>
        public string GetStoreLocation(bool? useSsl = null)
        {
            var request = _httpContextAccessor.HttpContext?.Request;
            var location = request != null
                ? $"{(useSsl == null ? request.Scheme : useSsl.Value ? "https" : "http")}://{request.Host}{request.PathBase}"
                : _storeContext.GetCurrentStoreAsync().GetAwaiter().GetResult()?.Url ?? "";

            return location.TrimEnd('/') + "/";
        }

        public string GetCurrentIpAddress()
        {
            // The remote address is returned as it is, whereas nopCommerce's web helper turns the
            // IPv6 loopback address into 127.0.0.1.
            return _httpContextAccessor.HttpContext?.Connection.RemoteIpAddress?.ToString() ?? "";
        }

        public string GetCurrentRequestProtocol()
        {
            return _httpContextAccessor.HttpContext?.Request.IsHttps == true ? Uri.UriSchemeHttps : Uri.UriSchemeHttp;
        }
    }
}

namespace Nop.Core.Caching
{
    public class CacheKey
    {
        /// <summary>Default cache time in minutes</summary>
        public const int DefaultCacheTime = 60;

        public CacheKey(string key, params string[] prefixes)
        {
            Key = key;
            Prefixes = prefixes?.ToList() ?? new List<string>();
        }

        public string Key { get; protected set; }

        public List<string> Prefixes { get; }

        /// <summary>Cache time in minutes; 0 or less means the value is not kept</summary>
        public int CacheTime { get; set; } = DefaultCacheTime;
    }

    public interface IStaticCacheManager
    {
        Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire);
        Task<T> GetAsync<T>(CacheKey key, Func<T> acquire);
        Task<T> GetAsync<T>(CacheKey key, T defaultValue = default);
        Task SetAsync(CacheKey key, object data);
        Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);
        Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters);
        Task ClearAsync();
        CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);
    }

    /// <summary>
    /// Process memory cache
    /// </summary>
    public class MemoryCacheManager : IStaticCacheManager, IDisposable
    {
        private readonly MemoryCache _cache = new(new MemoryCacheOptions());

        private static string Format(string key, object[] parameters)
        {
            return parameters?.Length > 0
                ? string.Format(CultureInfo.InvariantCulture, key, parameters.Select(p => p is BaseEntity e ? e.Id : p).ToArray())
                : key;
        }

        public CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters)
        {
            return new CacheKey(Format(cacheKey.Key, cacheKeyParameters), cacheKey.Prefixes.Select(p => Format(p, cacheKeyParameters)).ToArray())
            {
                CacheTime = cacheKey.CacheTime
            };
        }

        public async Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire)
        {
            if (_cache.TryGetValue(key.Key, out var value))
                return (T)value;

            var result = await acquire();
            if (result != null)
                await SetAsync(key, result);

            return result;
        }

        public Task<T> GetAsync<T>(CacheKey key, Func<T> acquire)
        {
            return GetAsync(key, () => Task.FromResult(acquire()));
        }

        public Task<T> GetAsync<T>(CacheKey key, T defaultValue = default)
        {
            return Task.FromResult(_cache.TryGetValue(key.Key, out var value) ? (T)value : defaultValue);
        }

        public Task SetAsync(CacheKey key, object data)
        {
            if (key.CacheTime > 0 && data != null)
                _cache.Set(key.Key, data, TimeSpan.FromMinutes(key.CacheTime));

            return Task.CompletedTask;
        }

        public Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
        {
            _cache.Remove(Format(cacheKey.Key, cacheKeyParameters));
            return Task.CompletedTask;
        }

        public Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters)
        {
            prefix = Format(prefix, prefixParameters);
            foreach (var key in _cache.Keys.OfType<string>().Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList())
                _cache.Remove(key);

            return Task.CompletedTask;
        }

        public Task ClearAsync()
        {
            _cache.Clear();
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _cache.Dispose();
        }
    }
}

namespace Nop.Core.Configuration
{
    /// <summary>
    /// Marks a class whose properties are settings (see ISettingService)
    /// </summary>
    public interface ISettings
    {
    }
}

namespace Nop.Core.Http
{
    public static class NopHttpDefaults
    {
        /// <summary>Name of the HttpClient that the host configures</summary>
        public static string DefaultHttpClient => "default";
    }

    public static class NopCookieDefaults
    {
        public static string Prefix => ".Nop";

        public static string CustomerCookie => ".Customer";
    }
}
