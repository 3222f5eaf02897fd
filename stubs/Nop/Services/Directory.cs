// Stand-in of nopCommerce's Nop.Services customers, directory (countries, states, currencies), stores and
// catalog (price rounding and formatting), written from the plugin's calls.
using System.Globalization;
using LinqToDB;
using LinqToDB.Async;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Common;

namespace Nop.Services.Customers
{
    public interface ICustomerService
    {
        Task<Customer> GetCustomerByIdAsync(int customerId);
        Task<Address> GetCustomerBillingAddressAsync(Customer customer);
    }

    public class CustomerService : ICustomerService
    {
        private readonly IRepository<Customer> _customerRepository;
        private readonly IAddressService _addressService;

        public CustomerService(IRepository<Customer> customerRepository, IAddressService addressService)
        {
            _customerRepository = customerRepository;
            _addressService = addressService;
        }

        public Task<Customer> GetCustomerByIdAsync(int customerId)
        {
            return _customerRepository.GetByIdAsync(customerId);
        }

        public async Task<Address> GetCustomerBillingAddressAsync(Customer customer)
        {
            ArgumentNullException.ThrowIfNull(customer);
            return await _addressService.GetAddressByIdAsync(customer.BillingAddressId ?? 0);
        }
    }
}

namespace Nop.Services.Directory
{
    public interface ICountryService
    {
        Task<Country> GetCountryByIdAsync(int countryId);
        Task<Country> GetCountryByAddressAsync(Address address);
    }

    public class CountryService : ICountryService
    {
        private readonly IRepository<Country> _countryRepository;

        public CountryService(IRepository<Country> countryRepository)
        {
            _countryRepository = countryRepository;
        }

        public Task<Country> GetCountryByIdAsync(int countryId)
        {
            return _countryRepository.GetByIdAsync(countryId);
        }

        public Task<Country> GetCountryByAddressAsync(Address address)
        {
            return _countryRepository.GetByIdAsync(address?.CountryId);
        }
    }

    public interface IStateProvinceService
    {
        Task<StateProvince> GetStateProvinceByAddressAsync(Address address);
    }

    public class StateProvinceService : IStateProvinceService
    {
        private readonly IRepository<StateProvince> _stateProvinceRepository;

        public StateProvinceService(IRepository<StateProvince> stateProvinceRepository)
        {
            _stateProvinceRepository = stateProvinceRepository;
        }

        public Task<StateProvince> GetStateProvinceByAddressAsync(Address address)
        {
            return _stateProvinceRepository.GetByIdAsync(address?.StateProvinceId);
        }
    }

    public interface ICurrencyService
    {
        Task<Currency> GetCurrencyByIdAsync(int currencyId);
        Task<Currency> GetCurrencyByCodeAsync(string currencyCode);
        Task<IList<Currency>> GetAllCurrenciesAsync(bool showHidden = false);
    }

    public class CurrencyService : ICurrencyService
    {
        private readonly IRepository<Currency> _currencyRepository;

        public CurrencyService(IRepository<Currency> currencyRepository)
        {
            _currencyRepository = currencyRepository;
        }

        public Task<Currency> GetCurrencyByIdAsync(int currencyId)
        {
            return _currencyRepository.GetByIdAsync(currencyId);
        }

        public async Task<Currency> GetCurrencyByCodeAsync(string currencyCode)
        {
            if (string.IsNullOrWhiteSpace(currencyCode))
                return null;

            var code = currencyCode.Trim().ToUpperInvariant();
            return await _currencyRepository.Table.FirstOrDefaultAsync(c => c.CurrencyCode.ToUpper() == code);
        }

        public async Task<IList<Currency>> GetAllCurrenciesAsync(bool showHidden = false)
        {
            // Sorted by Id only in this stub, while nopCommerce sorts currencies by DisplayOrder,
            // then Id, and can also keep only those of a given store.
            return await _currencyRepository.GetAllAsync(q => q.Where(c => showHidden || c.Published).OrderBy(c => c.Id));
        }
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        Task<Store> GetStoreByIdAsync(int storeId);
        Task<IList<Store>> GetAllStoresAsync();
    }

    public class StoreService : IStoreService
    {
        private readonly IRepository<Store> _storeRepository;

        public StoreService(IRepository<Store> storeRepository)
        {
            _storeRepository = storeRepository;
        }

        public Task<Store> GetStoreByIdAsync(int storeId)
        {
            return _storeRepository.GetByIdAsync(storeId);
        }

        public async Task<IList<Store>> GetAllStoresAsync()
        {
            // Sorted by Id only, where nopCommerce sorts stores by DisplayOrder, then Id.
            return await _storeRepository.GetAllAsync(q => q.OrderBy(s => s.Id));
        }
    }

    public interface IStoreMappingService
    {
        Task<bool> AuthorizeAsync<TEntity>(TEntity entity) where TEntity : BaseEntity;
    }

    /// <summary>
    /// Nothing in the host is limited to some stores, so every entity is allowed in every store
    /// </summary>
    public class StoreMappingService : IStoreMappingService
    {
        /// <summary>
        /// Store mappings are ignored here; nopCommerce checks an entity that is limited to stores
        /// against the current store's mappings.
        /// </summary>
        public Task<bool> AuthorizeAsync<TEntity>(TEntity entity) where TEntity : BaseEntity
        {
            return Task.FromResult(entity != null);
        }
    }
}

namespace Nop.Services.Catalog
{
    public interface IPriceCalculationService
    {
        Task<decimal> RoundPriceAsync(decimal value, Currency currency = null);
    }

    /// <summary>
    /// Rounds to the currency's decimal digits (from its display culture; 2 without one)
    /// </summary>
    public class PriceCalculationService : IPriceCalculationService
    {
        internal static CultureInfo GetCulture(Currency currency)
        {
            return string.IsNullOrEmpty(currency?.DisplayLocale) ? null : CultureInfo.GetCultureInfo(currency.DisplayLocale);
        }

        public Task<decimal> RoundPriceAsync(decimal value, Currency currency = null)
        {
            var digits = GetCulture(currency)?.NumberFormat.CurrencyDecimalDigits ?? 2;
            // The currency's RoundingType is not used in this stub, nor is the primary store
            // currency when none is given; nopCommerce applies both.
            return Task.FromResult(Math.Round(value, digits, MidpointRounding.AwayFromZero));
        }
    }

    public interface IPriceFormatter
    {
        Task<string> FormatPriceAsync(decimal price, bool showCurrency, Currency targetCurrency);
    }

    /// <summary>
    /// Formats with the currency's display culture, else as the amount and the currency code
    /// </summary>
    public class PriceFormatter : IPriceFormatter
    {
        /// <summary>
        /// A currency's CustomFormatting is not used here, though nopCommerce formats with it
        /// before it tries the display locale.
        /// </summary>
        public Task<string> FormatPriceAsync(decimal price, bool showCurrency, Currency targetCurrency)
        {
            var culture = PriceCalculationService.GetCulture(targetCurrency);
            var text = culture == null
                ? price.ToString("N2", CultureInfo.InvariantCulture) + (showCurrency && targetCurrency != null ? " " + targetCurrency.CurrencyCode : "")
                : price.ToString(showCurrency ? "C" : "N", culture);

            return Task.FromResult(text);
        }
    }
}
