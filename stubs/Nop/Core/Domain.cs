// Stand-in of nopCommerce's Nop.Core.Domain entities and settings, written from the plugin's calls
// (only the fields that the plugin and the host example read or write).
using System.Xml.Linq;
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Catalog
{
    public class Product : BaseEntity
    {
        public string Name { get; set; }
        public decimal Price { get; set; }
        public bool IsRecurring { get; set; }
    }
}

namespace Nop.Core.Domain.Cms
{
    public class WidgetSettings : ISettings
    {
        public List<string> ActiveWidgetSystemNames { get; set; } = new();
    }
}

namespace Nop.Core.Domain.Common
{
    public class Address : BaseEntity
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public int? CountryId { get; set; }
        public int? StateProvinceId { get; set; }
        public string City { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string ZipPostalCode { get; set; }
        public string PhoneNumber { get; set; }
    }

    public class GenericAttribute : BaseEntity
    {
        public int EntityId { get; set; }
        public string KeyGroup { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }
}

namespace Nop.Core.Domain.Configuration
{
    public class Setting : BaseEntity
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }
}

namespace Nop.Core.Domain.Customers
{
    public class Customer : BaseEntity
    {
        public Guid CustomerGuid { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Phone { get; set; }
        public int? CurrencyId { get; set; }
        public int? BillingAddressId { get; set; }
    }
}

namespace Nop.Core.Domain.Directory
{
    public class Country : BaseEntity
    {
        public string Name { get; set; }
        public string TwoLetterIsoCode { get; set; }
    }

    public class StateProvince : BaseEntity
    {
        public int CountryId { get; set; }
        public string Name { get; set; }
        public string Abbreviation { get; set; }
    }

    public class Currency : BaseEntity
    {
        public string Name { get; set; }
        public string CurrencyCode { get; set; }
        public decimal Rate { get; set; }
        /// <summary>Culture used to format prices, e.g. en-GB</summary>
        public string DisplayLocale { get; set; }
        public bool Published { get; set; }
    }

    public class CurrencySettings : ISettings
    {
        public int PrimaryStoreCurrencyId { get; set; }
    }
}

namespace Nop.Core.Domain.Localization
{
    public class LocaleStringResource : BaseEntity
    {
        public int LanguageId { get; set; }
        public string ResourceName { get; set; }
        public string ResourceValue { get; set; }
    }
}

namespace Nop.Core.Domain.Logging
{
    /// <summary>
    /// Lacks a Fatal level, unlike nopCommerce's LogLevel, which also defines Fatal = 50 after
    /// Error.
    /// </summary>
    public enum LogLevel
    {
        Debug = 10,
        Information = 20,
        Warning = 30,
        Error = 40
    }

    public class Log : BaseEntity
    {
        public LogLevel LogLevel { get; set; }
        public string ShortMessage { get; set; }
        public string FullMessage { get; set; }
        public int? CustomerId { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }
}

namespace Nop.Core.Domain.Messages
{
    /// <summary>
    /// Kind of a message shown to the user after an action
    /// </summary>
    public enum NotifyType
    {
        Success,
        Error,
        Warning
    }
}

namespace Nop.Core.Domain.Orders
{
    public enum OrderStatus
    {
        Pending = 10,
        Processing = 20,
        Complete = 30,
        Cancelled = 40
    }

    public class Order : BaseEntity
    {
        public Guid OrderGuid { get; set; }
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public int BillingAddressId { get; set; }
        public OrderStatus OrderStatus { get; set; }
        public Nop.Core.Domain.Payments.PaymentStatus PaymentStatus { get; set; }
        public string PaymentMethodSystemName { get; set; }
        public string CustomerCurrencyCode { get; set; }
        public decimal CurrencyRate { get; set; }
        public decimal OrderTotal { get; set; }
        public decimal RefundedAmount { get; set; }
        public decimal PaymentMethodAdditionalFeeInclTax { get; set; }
        public string CustomOrderNumber { get; set; }
        public string AuthorizationTransactionId { get; set; }
        public string AuthorizationTransactionCode { get; set; }
        public string AuthorizationTransactionResult { get; set; }
        public string CaptureTransactionId { get; set; }
        public string CaptureTransactionResult { get; set; }
        public string CustomValuesXml { get; set; }
        public DateTime? PaidDateUtc { get; set; }
        public bool Deleted { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class OrderNote : BaseEntity
    {
        public int OrderId { get; set; }
        public string Note { get; set; }
        public bool DisplayToCustomer { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class OrderPlacedEvent
    {
        public OrderPlacedEvent(Order order)
        {
            Order = order;
        }

        public Order Order { get; }
    }

    public enum ShoppingCartType
    {
        ShoppingCart = 1,
        Wishlist = 2
    }

    public class ShoppingCartItem : BaseEntity
    {
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public int ProductId { get; set; }
        public int Quantity { get; set; }
        public ShoppingCartType ShoppingCartType { get; set; }
    }

    public class ShoppingCartSettings : ISettings
    {
        public bool RoundPricesDuringCalculation { get; set; }
    }

    /// <summary>
    /// Where a custom value of an order is shown
    /// </summary>
    public enum CustomValueDisplayLocation
    {
        Payment = 0,
        Checkout = 1,
        Order = 2
    }

    /// <summary>
    /// A named value that a payment method keeps with the order
    /// </summary>
    public class CustomValue
    {
        public CustomValue(string name, string value, CustomValueDisplayLocation displayLocation = CustomValueDisplayLocation.Payment,
            bool displayToCustomer = false, int? displayOrder = null)
        {
            Name = name;
            Value = value;
            DisplayLocation = displayLocation;
            DisplayToCustomer = displayToCustomer;
            DisplayOrder = displayOrder;
        }

        public string Name { get; }
        public string Value { get; set; }
        public CustomValueDisplayLocation DisplayLocation { get; set; }
        public bool DisplayToCustomer { get; set; }
        public int? DisplayOrder { get; set; }
    }

    /// <summary>
    /// Custom values by name; kept on the order as XML (Order.CustomValuesXml)
    /// </summary>
    public class CustomValues : Dictionary<string, CustomValue>
    {
        public void Add(CustomValue value)
        {
            this[value.Name] = value;
        }

        public void FillByXml(string xml, bool displayToCustomerOnly = false)
        {
            if (string.IsNullOrWhiteSpace(xml))
                return;

            foreach (var element in XElement.Parse(xml).Elements("CustomValue"))
            {
                var value = new CustomValue((string)element.Attribute("Name"), (string)element.Attribute("Value"),
                    (CustomValueDisplayLocation)((int?)element.Attribute("DisplayLocation") ?? 0),
                    (bool?)element.Attribute("DisplayToCustomer") ?? false, (int?)element.Attribute("DisplayOrder"));
                if (!displayToCustomerOnly || value.DisplayToCustomer)
                    Add(value);
            }
        }

        public string SerializeToXml()
        {
            if (Count == 0)
                return null;

            return new XElement("CustomValues", Values.Select(v => new XElement("CustomValue",
                new XAttribute("Name", v.Name ?? ""), new XAttribute("Value", v.Value ?? ""),
                new XAttribute("DisplayLocation", (int)v.DisplayLocation), new XAttribute("DisplayToCustomer", v.DisplayToCustomer),
                v.DisplayOrder.HasValue ? new XAttribute("DisplayOrder", v.DisplayOrder.Value) : null))).ToString(SaveOptions.DisableFormatting);
        }
    }
}

namespace Nop.Core.Domain.Payments
{
    public enum PaymentStatus
    {
        Pending = 10,
        Authorized = 20,
        Paid = 30,
        PartiallyRefunded = 35,
        Refunded = 40,
        Voided = 50
    }

    public class PaymentSettings : ISettings
    {
        public List<string> ActivePaymentMethodSystemNames { get; set; } = new();
        public bool AllowRePostingPayments { get; set; }
        public bool SkipPaymentInfoStepForRedirectionPaymentMethods { get; set; }
    }
}

namespace Nop.Core.Domain.ScheduleTasks
{
    public class ScheduleTask : BaseEntity
    {
        public string Name { get; set; }
        public int Seconds { get; set; }
        /// <summary>Full name of the IScheduleTask class (optionally with ", assembly")</summary>
        public string Type { get; set; }
        public bool Enabled { get; set; }
        public bool StopOnError { get; set; }
        public DateTime? LastStartUtc { get; set; }
        public DateTime? LastEndUtc { get; set; }
        public DateTime? LastSuccessUtc { get; set; }
    }
}

namespace Nop.Core.Domain.Shipping
{
    /// <summary>
    /// The plugin only imports this namespace; nothing of it is used
    /// </summary>
    internal static class ShippingNamespace
    {
    }
}

namespace Nop.Core.Domain.Stores
{
    public class Store : BaseEntity
    {
        public string Name { get; set; }
        /// <summary>Store URL with a trailing slash, used where there is no request</summary>
        public string Url { get; set; }
    }
}

namespace Nop.Core.Domain.Vendors
{
    public class Vendor : BaseEntity
    {
        public string Name { get; set; }
    }
}
