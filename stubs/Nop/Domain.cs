// Stand-in for nopCommerce's domain classes, settings and events: only the members that the Fenrilor
// plugin and the stand-in store use. Each entity is one table named after its class. Not nopCommerce's code.
using Nop.Core.Configuration;
using Nop.Core.Domain.Discounts;
using Nop.Core.Events;

namespace Nop.Core.Domain.Catalog
{
    /// <summary>
    /// Only two of nopCommerce's attribute control types are declared here. The others, such as
    /// RadioList and Checkboxes, are absent.
    /// </summary>
    public enum AttributeControlType { DropdownList = 1, TextBox = 4 }
    /// <summary>
    /// nopCommerce also has ManageStockByAttributes (2) here, and AllowQtyBelow0AndNotifyCustomer
    /// (2) for BackorderMode below. Both are absent from this stub.
    /// </summary>
    public enum ManageInventoryMethod { DontManageStock = 0, ManageStock = 1 }
    public enum BackorderMode { NoBackorders = 0, AllowQtyBelow0 = 1 }

    public class Product : BaseEntity
    {
        public string Name { get; set; }
        public string Sku { get; set; }
        public decimal Price { get; set; }
        public decimal ProductCost { get; set; }
        public decimal Weight { get; set; }
        public bool Published { get; set; }
        public bool Deleted { get; set; }
        public bool IsShipEnabled { get; set; }
        public int ManageInventoryMethodId { get; set; }
        public int BackorderModeId { get; set; }
        public int StockQuantity { get; set; }
    }

    public class ProductAttribute : BaseEntity
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }

    public class ProductAttributeMapping : BaseEntity
    {
        public int ProductId { get; set; }
        public int ProductAttributeId { get; set; }
        public AttributeControlType AttributeControlType { get; set; }
        public bool IsRequired { get; set; }
        public string TextPrompt { get; set; }
        public int DisplayOrder { get; set; }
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
        public string PhoneNumber { get; set; }
        public string Address1 { get; set; }
        public string City { get; set; }
    }
}

namespace Nop.Core.Domain.Configuration
{
    public class Setting : BaseEntity
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}

namespace Nop.Core.Domain.Customers
{
    public class Customer : BaseEntity
    {
        public string Email { get; set; }
        public bool Active { get; set; }
        public bool Deleted { get; set; }
        public int? BillingAddressId { get; set; }
    }
}

namespace Nop.Core.Domain.Directory
{
    public class Currency : BaseEntity
    {
        public string Name { get; set; }
        public string CurrencyCode { get; set; }
    }

    public class CurrencySettings : ISettings
    {
        public int PrimaryStoreCurrencyId { get; set; }
    }
}

namespace Nop.Core.Domain.Discounts
{
    public class Discount : BaseEntity
    {
        public string Name { get; set; }
    }
}

namespace Nop.Core.Domain.Localization
{
    public class LocaleStringResource : BaseEntity
    {
        public string ResourceName { get; set; }
        public string ResourceValue { get; set; }
    }
}

namespace Nop.Core.Domain.Logging
{
    public class Log : BaseEntity
    {
        public string LogLevel { get; set; }
        public string ShortMessage { get; set; }
        public string FullMessage { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }
}

namespace Nop.Core.Domain.Orders
{
    public enum OrderStatus { Pending = 10, Processing = 20, Complete = 30, Cancelled = 40 }
    public enum ShoppingCartType { ShoppingCart = 1, Wishlist = 2 }

    public class Order : BaseEntity
    {
        public Guid OrderGuid { get; set; }
        public string CustomOrderNumber { get; set; }
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public int CustomerLanguageId { get; set; }
        public int CustomerTaxDisplayType { get; set; }
        public string CustomerIp { get; set; }
        public decimal OrderSubtotalInclTax { get; set; }
        public decimal OrderSubtotalExclTax { get; set; }
        public decimal OrderSubTotalDiscountInclTax { get; set; }
        public decimal OrderSubTotalDiscountExclTax { get; set; }
        public decimal OrderShippingInclTax { get; set; }
        public decimal OrderShippingExclTax { get; set; }
        public decimal PaymentMethodAdditionalFeeInclTax { get; set; }
        public decimal PaymentMethodAdditionalFeeExclTax { get; set; }
        public string TaxRates { get; set; }
        public decimal OrderTax { get; set; }
        public decimal OrderDiscount { get; set; }
        public decimal OrderTotal { get; set; }
        public decimal RefundedAmount { get; set; }
        public string CheckoutAttributeDescription { get; set; }
        public string CheckoutAttributesXml { get; set; }
        public string CustomerCurrencyCode { get; set; }
        public decimal CurrencyRate { get; set; }
        public int AffiliateId { get; set; }
        public OrderStatus OrderStatus { get; set; }
        public Payments.PaymentStatus PaymentStatus { get; set; }
        public Shipping.ShippingStatus ShippingStatus { get; set; }
        public string PaymentMethodSystemName { get; set; }
        public bool PickupInStore { get; set; }
        public string ShippingMethod { get; set; }
        public string ShippingRateComputationMethodSystemName { get; set; }
        public string CustomValuesXml { get; set; }
        public string VatNumber { get; set; }
        public int BillingAddressId { get; set; }
        public int? ShippingAddressId { get; set; }
        public int? PickupAddressId { get; set; }
        public bool Deleted { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class OrderItem : BaseEntity
    {
        public Guid OrderItemGuid { get; set; }
        public int OrderId { get; set; }
        public int ProductId { get; set; }
        public int Quantity { get; set; }
        public decimal UnitPriceInclTax { get; set; }
        public decimal UnitPriceExclTax { get; set; }
        public decimal PriceInclTax { get; set; }
        public decimal PriceExclTax { get; set; }
        public decimal DiscountAmountInclTax { get; set; }
        public decimal DiscountAmountExclTax { get; set; }
        public decimal OriginalProductCost { get; set; }
        public string AttributeDescription { get; set; }
        public string AttributesXml { get; set; }
        public int DownloadCount { get; set; }
        public bool IsDownloadActivated { get; set; }
        public int? LicenseDownloadId { get; set; }
        public decimal? ItemWeight { get; set; }
    }

    public class OrderNote : BaseEntity
    {
        public int OrderId { get; set; }
        public string Note { get; set; }
        public bool DisplayToCustomer { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class ShoppingCartItem : BaseEntity
    {
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public int ProductId { get; set; }
        public ShoppingCartType ShoppingCartType { get; set; }
        public int Quantity { get; set; }
        public string AttributesXml { get; set; }
        public decimal CustomerEnteredPrice { get; set; }
        public DateTime? RentalStartDateUtc { get; set; }
        public DateTime? RentalEndDateUtc { get; set; }
    }

    public class OrderSettings : ISettings
    {
        public bool AutoCancelEnabled { get; set; }
        public int AutoCancelDelay { get; set; }
    }

    public record OrderPlacedEvent(Order Order);
    public record OrderPaidEvent(Order Order);
    public record OrderStatusChangedEvent(Order Order, OrderStatus PreviousOrderStatus);

    /// <summary>Asks for a cart item's unit price; a consumer that sets StopProcessing answers it.</summary>
    public class GetShoppingCartItemUnitPriceEvent : IStopProcessingEvent
    {
        public GetShoppingCartItemUnitPriceEvent(ShoppingCartItem item, bool includeDiscounts)
        {
            ShoppingCartItem = item;
            IncludeDiscounts = includeDiscounts;
        }

        public ShoppingCartItem ShoppingCartItem { get; }
        public bool IncludeDiscounts { get; }
        public decimal UnitPrice { get; set; }
        public decimal DiscountAmount { get; set; }
        public List<Discount> AppliedDiscounts { get; set; } = new();
        public bool StopProcessing { get; set; }
    }
}

namespace Nop.Core.Domain.Payments
{
    /// <summary>
    /// Only Pending and Paid are declared. nopCommerce also has Authorized, PartiallyRefunded,
    /// Refunded and Voided.
    /// </summary>
    public enum PaymentStatus { Pending = 10, Paid = 30 }
}

namespace Nop.Core.Domain.Plugins
{
    /// <summary>A plugin the store has installed (kept across restarts).</summary>
    public class InstalledPlugin : BaseEntity
    {
        public string SystemName { get; set; }
    }
}

namespace Nop.Core.Domain.ScheduleTasks
{
    public class ScheduleTask : BaseEntity
    {
        public string Name { get; set; }
        public int Seconds { get; set; }
        public string Type { get; set; }
        public bool Enabled { get; set; }
        public bool StopOnError { get; set; }
        public DateTime? LastEnabledUtc { get; set; }
        public DateTime? LastStartUtc { get; set; }
    }
}

namespace Nop.Core.Domain.Shipping
{
    /// <summary>
    /// Only the first two of nopCommerce's shipping statuses are declared. PartiallyShipped,
    /// Shipped and Delivered are absent.
    /// </summary>
    public enum ShippingStatus { ShippingNotRequired = 10, NotYetShipped = 20 }
}

namespace Nop.Core.Domain.Stores
{
    public class Store : BaseEntity
    {
        public string Name { get; set; }
        public string Url { get; set; }
    }
}

namespace Nop.Services.Helpers
{
    public class DateTimeSettings : ISettings
    {
        public string DefaultStoreTimeZoneId { get; set; }
    }
}
