// Stand-in for nopCommerce's services (Nop.Services): the interfaces and members the Fenrilor plugin and
// the stand-in store call, each implemented plainly over the store's database. Not nopCommerce's code.
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Stores;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Logging;
using Nop.Services.Orders;

namespace Nop.Services.Configuration
{
    public interface ISettingService
    {
        Task SaveSettingAsync<T>(T settings) where T : ISettings;
        Task DeleteSettingAsync<T>() where T : ISettings;
        object LoadSetting(Type type);
        Task SetSettingAsync(string name, string value);
    }

    /// <summary>Each settings property is one row named "typename.property" in lower case.</summary>
    public class SettingService : ISettingService
    {
        private readonly IRepository<Setting> _settings;

        public SettingService(IRepository<Setting> settings) => _settings = settings;

        private static string Key(Type type, PropertyInfo property) => $"{type.Name}.{property.Name}".ToLowerInvariant();

        public async Task SaveSettingAsync<T>(T settings) where T : ISettings
        {
            foreach (var property in settings.GetType().GetProperties())
            {
                var value = property.GetValue(settings) switch
                {
                    null => null,
                    DateTime d => d.ToString("o", CultureInfo.InvariantCulture),
                    List<string> list => string.Join(",", list),
                    var v => Convert.ToString(v, CultureInfo.InvariantCulture),
                };
                await SetSettingAsync(Key(settings.GetType(), property), value);
            }
        }

        public async Task DeleteSettingAsync<T>() where T : ISettings
        {
            var prefix = typeof(T).Name.ToLowerInvariant() + ".";
            foreach (var row in await _settings.GetAllAsync(q => q.Where(s => s.Name.StartsWith(prefix))))
                await _settings.DeleteAsync(row);
        }

        public object LoadSetting(Type type)
        {
            var settings = Activator.CreateInstance(type);
            var prefix = type.Name.ToLowerInvariant() + ".";
            var rows = _settings.Table.Where(s => s.Name.StartsWith(prefix)).ToDictionary(s => s.Name, s => s.Value);
            foreach (var property in type.GetProperties())
            {
                if (!rows.TryGetValue(Key(type, property), out var value))
                    continue;
                var target = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                property.SetValue(settings, string.IsNullOrEmpty(value) && target != typeof(List<string>) ? null
                    : target == typeof(List<string>) ? (value ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToList()
                    : target == typeof(DateTime) ? DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                    : Convert.ChangeType(value, target, CultureInfo.InvariantCulture));
            }
            return settings;
        }

        public async Task SetSettingAsync(string name, string value)
        {
            name = name.Trim().ToLowerInvariant();
            var row = await _settings.Table.FirstOrDefaultAsync(s => s.Name == name);
            if (row is null)
                await _settings.InsertAsync(new Setting { Name = name, Value = value });
            else
            {
                row.Value = value;
                await _settings.UpdateAsync(row);
            }
        }
    }
}

namespace Nop.Services.Localization
{
    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);
        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources);
        Task DeleteLocaleResourcesAsync(string resourceNamePrefix);
    }

    public class LocalizationService : ILocalizationService
    {
        private readonly IRepository<LocaleStringResource> _resources;

        public LocalizationService(IRepository<LocaleStringResource> resources) => _resources = resources;

        /// <summary>
        /// The name is matched exactly as given and for no particular language, while nopCommerce's
        /// service trims and lowers the key and looks it up for the current language. As there, a
        /// missing resource gives back the key itself.
        /// </summary>
        public async Task<string> GetResourceAsync(string resourceKey)
            => (await _resources.Table.FirstOrDefaultAsync(r => r.ResourceName == resourceKey))?.ResourceValue ?? resourceKey;

        public async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources)
        {
            foreach (var (name, value) in resources)
            {
                var row = await _resources.Table.FirstOrDefaultAsync(r => r.ResourceName == name);
                if (row is null)
                    await _resources.InsertAsync(new LocaleStringResource { ResourceName = name, ResourceValue = value });
                else
                {
                    row.ResourceValue = value;
                    await _resources.UpdateAsync(row);
                }
            }
        }

        public async Task DeleteLocaleResourcesAsync(string resourceNamePrefix)
        {
            foreach (var row in await _resources.GetAllAsync(q => q.Where(r => r.ResourceName.StartsWith(resourceNamePrefix))))
                await _resources.DeleteAsync(row);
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
        Task InsertTaskAsync(ScheduleTask task);
        Task DeleteTaskAsync(ScheduleTask task);
    }

    public class ScheduleTaskService : IScheduleTaskService
    {
        private readonly IRepository<ScheduleTask> _tasks;

        public ScheduleTaskService(IRepository<ScheduleTask> tasks) => _tasks = tasks;

        public Task<ScheduleTask> GetTaskByTypeAsync(string type) => _tasks.Table.FirstOrDefaultAsync(t => t.Type == type);

        public Task InsertTaskAsync(ScheduleTask task) => _tasks.InsertAsync(task);

        public Task DeleteTaskAsync(ScheduleTask task) => _tasks.DeleteAsync(task);
    }
}

namespace Nop.Services.Catalog
{
    public interface IProductService
    {
        Task<Product> GetProductByIdAsync(int productId);
        Task<IList<Product>> GetProductsByProductAttributeIdAsync(int productAttributeId);
        Task<IList<Product>> SearchProductsAsync(int pageIndex = 0, int pageSize = int.MaxValue, bool visibleIndividuallyOnly = false, bool showHidden = false);
        Task<int> GetTotalStockQuantityAsync(Product product);
        Task AdjustInventoryAsync(Product product, int quantityToChange, string attributesXml = "", string message = "");
    }

    public class ProductService : IProductService
    {
        private readonly IRepository<Product> _products;
        private readonly IRepository<ProductAttributeMapping> _mappings;
        private readonly ILogger _logger;

        public ProductService(IRepository<Product> products, IRepository<ProductAttributeMapping> mappings, ILogger logger)
        {
            _products = products;
            _mappings = mappings;
            _logger = logger;
        }

        public Task<Product> GetProductByIdAsync(int productId) => _products.GetByIdAsync(productId);

        public Task<IList<Product>> GetProductsByProductAttributeIdAsync(int productAttributeId)
            => _products.GetAllAsync(q => q.Where(p => _mappings.Table.Any(m => m.ProductId == p.Id && m.ProductAttributeId == productAttributeId)));

        /// <summary>
        /// visibleIndividuallyOnly is ignored, and a plain list comes back rather than
        /// nopCommerce's paged list.
        /// </summary>
        public Task<IList<Product>> SearchProductsAsync(int pageIndex = 0, int pageSize = int.MaxValue, bool visibleIndividuallyOnly = false, bool showHidden = false)
            => _products.GetAllAsync(q => q.Where(p => !p.Deleted && (showHidden || p.Published)).OrderBy(p => p.Id).Skip(pageIndex * pageSize).Take(pageSize));

        /// <summary>
        /// Always the product's own StockQuantity, whereas nopCommerce's service sums warehouse
        /// stock for products that use multiple warehouses.
        /// </summary>
        public Task<int> GetTotalStockQuantityAsync(Product product) => Task.FromResult(product.StockQuantity);

        /// <summary>
        /// Only ManageStock products change. Unlike nopCommerce, stock by attribute combination and
        /// by warehouse is not handled, no stock quantity history is written and no low-stock
        /// action runs. A change of -2 on stock 5 leaves 3, logged as "-2".
        /// </summary>
        public async Task AdjustInventoryAsync(Product product, int quantityToChange, string attributesXml = "", string message = "")
        {
            if (product.ManageInventoryMethodId != (int)ManageInventoryMethod.ManageStock)
                return;
            product.StockQuantity += quantityToChange;
            await _products.UpdateAsync(product);
            await _logger.InformationAsync($"Stock of {product.Name}: {quantityToChange:+0;-0} ({message})");
        }
    }

    public interface IProductAttributeService
    {
        Task<ProductAttribute> GetProductAttributeByIdAsync(int productAttributeId);
        Task InsertProductAttributeAsync(ProductAttribute productAttribute);
        Task DeleteProductAttributeAsync(ProductAttribute productAttribute);
        Task<IList<ProductAttributeMapping>> GetProductAttributeMappingsByProductIdAsync(int productId);
        Task InsertProductAttributeMappingAsync(ProductAttributeMapping mapping);
        Task DeleteProductAttributeMappingAsync(ProductAttributeMapping mapping);
    }

    public class ProductAttributeService : IProductAttributeService
    {
        private readonly IRepository<ProductAttribute> _attributes;
        private readonly IRepository<ProductAttributeMapping> _mappings;

        public ProductAttributeService(IRepository<ProductAttribute> attributes, IRepository<ProductAttributeMapping> mappings)
        {
            _attributes = attributes;
            _mappings = mappings;
        }

        public Task<ProductAttribute> GetProductAttributeByIdAsync(int productAttributeId) => _attributes.GetByIdAsync(productAttributeId);

        public Task InsertProductAttributeAsync(ProductAttribute productAttribute) => _attributes.InsertAsync(productAttribute);

        /// <summary>The attribute goes with its mappings.</summary>
        public async Task DeleteProductAttributeAsync(ProductAttribute productAttribute)
        {
            foreach (var mapping in await _mappings.GetAllAsync(q => q.Where(m => m.ProductAttributeId == productAttribute.Id)))
                await _mappings.DeleteAsync(mapping);
            await _attributes.DeleteAsync(productAttribute);
        }

        public Task<IList<ProductAttributeMapping>> GetProductAttributeMappingsByProductIdAsync(int productId)
            => _mappings.GetAllAsync(q => q.Where(m => m.ProductId == productId).OrderBy(m => m.DisplayOrder));

        public Task InsertProductAttributeMappingAsync(ProductAttributeMapping mapping) => _mappings.InsertAsync(mapping);

        public Task DeleteProductAttributeMappingAsync(ProductAttributeMapping mapping) => _mappings.DeleteAsync(mapping);
    }

    /// <summary>Attributes XML: &lt;Attributes&gt;&lt;ProductAttribute ID="mapping"&gt;&lt;ProductAttributeValue&gt;&lt;Value&gt;…</summary>
    public interface IProductAttributeParser
    {
        IList<string> ParseValues(string attributesXml, int productAttributeMappingId);
        string AddProductAttribute(string attributesXml, ProductAttributeMapping mapping, string value);
    }

    public class ProductAttributeParser : IProductAttributeParser
    {
        private static XElement Root(string xml) => string.IsNullOrEmpty(xml) ? new XElement("Attributes") : XElement.Parse(xml);

        public IList<string> ParseValues(string attributesXml, int productAttributeMappingId)
            => Root(attributesXml).Elements("ProductAttribute")
                .Where(a => (string)a.Attribute("ID") == productAttributeMappingId.ToString())
                .Elements("ProductAttributeValue").Select(v => (string)v.Element("Value")).ToList();

        /// <summary>
        /// nopCommerce's parser adds the value under an existing element for the same mapping, but
        /// this one always appends a new ProductAttribute element. ParseValues reads all of them,
        /// so a mapping added twice gives two values.
        /// </summary>
        public string AddProductAttribute(string attributesXml, ProductAttributeMapping mapping, string value)
        {
            var root = Root(attributesXml);
            root.Add(new XElement("ProductAttribute", new XAttribute("ID", mapping.Id),
                new XElement("ProductAttributeValue", new XElement("Value", value))));
            return root.ToString(SaveOptions.DisableFormatting);
        }
    }
}

namespace Nop.Services.Orders
{
    public interface IOrderService
    {
        Task<Order> GetOrderByIdAsync(int orderId);
        Task<OrderItem> GetOrderItemByIdAsync(int orderItemId);
        Task<IList<OrderItem>> GetOrderItemsAsync(int orderId);
        Task InsertOrderAsync(Order order);
        Task UpdateOrderAsync(Order order);
        Task InsertOrderItemAsync(OrderItem orderItem);
        Task InsertOrderNoteAsync(OrderNote orderNote);
    }

    public class OrderService : IOrderService
    {
        private readonly IRepository<Order> _orders;
        private readonly IRepository<OrderItem> _items;
        private readonly IRepository<OrderNote> _notes;

        public OrderService(IRepository<Order> orders, IRepository<OrderItem> items, IRepository<OrderNote> notes)
        {
            _orders = orders;
            _items = items;
            _notes = notes;
        }

        public Task<Order> GetOrderByIdAsync(int orderId) => _orders.GetByIdAsync(orderId);
        public Task<OrderItem> GetOrderItemByIdAsync(int orderItemId) => _items.GetByIdAsync(orderItemId);
        public Task<IList<OrderItem>> GetOrderItemsAsync(int orderId) => _items.GetAllAsync(q => q.Where(i => i.OrderId == orderId));
        public Task InsertOrderAsync(Order order) => _orders.InsertAsync(order);
        public Task UpdateOrderAsync(Order order) => _orders.UpdateAsync(order);
        public Task InsertOrderItemAsync(OrderItem orderItem) => _items.InsertAsync(orderItem);
        public Task InsertOrderNoteAsync(OrderNote orderNote) => _notes.InsertAsync(orderNote);
    }

    public interface IOrderProcessingService
    {
        bool CanCancelOrder(Order order);
        Task CancelOrderAsync(Order order, bool notifyCustomer);
        Task CheckOrderStatusAsync(Order order);
        Task MarkOrderAsPaidAsync(Order order);
    }

    public class OrderProcessingService : IOrderProcessingService
    {
        private readonly IOrderService _orderService;
        private readonly IProductService _productService;
        private readonly IEventPublisher _eventPublisher;

        public OrderProcessingService(IOrderService orderService, IProductService productService, IEventPublisher eventPublisher)
        {
            _orderService = orderService;
            _productService = productService;
            _eventPublisher = eventPublisher;
        }

        /// <summary>
        /// nopCommerce returns early when the status does not change, but this saves and publishes
        /// OrderStatusChangedEvent even when the new status equals the old one.
        /// </summary>
        private async Task SetStatusAsync(Order order, OrderStatus status)
        {
            var previous = order.OrderStatus;
            order.OrderStatus = status;
            await _orderService.UpdateOrderAsync(order);
            await _eventPublisher.PublishAsync(new OrderStatusChangedEvent(order, previous));
        }

        public bool CanCancelOrder(Order order) => order.OrderStatus != OrderStatus.Cancelled;

        /// <summary>Cancelled, with the items' stock given back.</summary>
        public async Task CancelOrderAsync(Order order, bool notifyCustomer)
        {
            // No CanCancelOrder check is made, so cancelling an already cancelled order hands the
            // stock back again, where nopCommerce throws. notifyCustomer is ignored and no order
            // note is added.
            foreach (var item in await _orderService.GetOrderItemsAsync(order.Id))
                if (await _productService.GetProductByIdAsync(item.ProductId) is { } product)
                    await _productService.AdjustInventoryAsync(product, item.Quantity, item.AttributesXml, $"order #{order.Id} cancelled");
            await SetStatusAsync(order, OrderStatus.Cancelled);
        }

        /// <summary>A paid pending order moves on to processing.</summary>
        public async Task CheckOrderStatusAsync(Order order)
        {
            // nopCommerce also accepts an authorized payment here and moves paid orders that are
            // shipped or delivered to Complete. Only the paid-and-pending case is handled in this
            // stub.
            if (order.OrderStatus == OrderStatus.Pending && order.PaymentStatus == PaymentStatus.Paid)
                await SetStatusAsync(order, OrderStatus.Processing);
        }

        public async Task MarkOrderAsPaidAsync(Order order)
        {
            // Unlike nopCommerce, there is no check that the order may be marked paid, no paid
            // date and no order note. OrderPaidEvent is also published before
            // CheckOrderStatusAsync, where nopCommerce checks the status first, so a consumer of
            // it here still sees a Pending order as Pending.
            order.PaymentStatus = PaymentStatus.Paid;
            await _orderService.UpdateOrderAsync(order);
            await _eventPublisher.PublishAsync(new OrderPaidEvent(order));
            await CheckOrderStatusAsync(order);
        }
    }

    public interface IShoppingCartService
    {
        Task<(decimal unitPrice, decimal discountAmount, List<Discount> appliedDiscounts)> GetUnitPriceAsync(Product product,
            Customer customer, Store store, ShoppingCartType shoppingCartType, int quantity, string attributesXml,
            decimal customerEnteredPrice, DateTime? rentalStartDate, DateTime? rentalEndDate, bool includeDiscounts);

        Task<(decimal unitPrice, decimal discountAmount, List<Discount> appliedDiscounts)> GetUnitPriceAsync(ShoppingCartItem shoppingCartItem, bool includeDiscounts);
    }

    /// <summary>No discounts are set up: a product's unit price is its price.</summary>
    public class ShoppingCartService : IShoppingCartService
    {
        private readonly IProductService _productService;
        private readonly IEventPublisher _eventPublisher;

        public ShoppingCartService(IProductService productService, IEventPublisher eventPublisher)
        {
            _productService = productService;
            _eventPublisher = eventPublisher;
        }

        /// <summary>
        /// Only the product's Price is returned: quantity, attributes, customer-entered price and
        /// rental dates are ignored. nopCommerce adds attribute adjustments, tier prices and
        /// discounts.
        /// </summary>
        public Task<(decimal unitPrice, decimal discountAmount, List<Discount> appliedDiscounts)> GetUnitPriceAsync(Product product,
            Customer customer, Store store, ShoppingCartType shoppingCartType, int quantity, string attributesXml,
            decimal customerEnteredPrice, DateTime? rentalStartDate, DateTime? rentalEndDate, bool includeDiscounts)
            => Task.FromResult((product.Price, 0m, new List<Discount>()));

        /// <summary>A consumer of GetShoppingCartItemUnitPriceEvent that stops processing gives the price.</summary>
        public async Task<(decimal unitPrice, decimal discountAmount, List<Discount> appliedDiscounts)> GetUnitPriceAsync(ShoppingCartItem shoppingCartItem, bool includeDiscounts)
        {
            var e = new GetShoppingCartItemUnitPriceEvent(shoppingCartItem, includeDiscounts);
            await _eventPublisher.PublishAsync(e);
            if (e.StopProcessing)
                return (e.UnitPrice, e.DiscountAmount, e.AppliedDiscounts);
            var product = await _productService.GetProductByIdAsync(shoppingCartItem.ProductId);
            return await GetUnitPriceAsync(product, null, null, shoppingCartItem.ShoppingCartType, shoppingCartItem.Quantity,
                shoppingCartItem.AttributesXml, shoppingCartItem.CustomerEnteredPrice, null, null, includeDiscounts);
        }
    }

    public interface ICustomNumberFormatter
    {
        string GenerateOrderCustomNumber(Order order);
    }

    public class CustomNumberFormatter : ICustomNumberFormatter
    {
        /// <summary>
        /// Always the order id, whereas nopCommerce's formatter fills in the custom order number
        /// mask from the order settings.
        /// </summary>
        public string GenerateOrderCustomNumber(Order order) => order.Id.ToString();
    }
}

namespace Nop.Services.Customers
{
    public interface ICustomerService
    {
        Task<Customer> GetCustomerByIdAsync(int customerId);
    }

    /// <summary>Sign-in is not rebuilt: the current customer is the store's one admin, the first customer.</summary>
    public class CustomerService : ICustomerService, IWorkContext
    {
        private readonly IRepository<Customer> _customers;

        public CustomerService(IRepository<Customer> customers) => _customers = customers;

        public Task<Customer> GetCustomerByIdAsync(int customerId) => _customers.GetByIdAsync(customerId);

        /// <summary>
        /// Gives null when no customer is active, whereas nopCommerce's work context creates a
        /// guest customer instead.
        /// </summary>
        public Task<Customer> GetCurrentCustomerAsync() => _customers.Table.OrderBy(c => c.Id).FirstOrDefaultAsync(c => c.Active);
    }
}

namespace Nop.Services.Common
{
    public interface IAddressService
    {
        Task<Address> GetAddressByIdAsync(int addressId);
        Address CloneAddress(Address address);
        Task InsertAddressAsync(Address address);
    }

    public class AddressService : IAddressService
    {
        private readonly IRepository<Address> _addresses;

        public AddressService(IRepository<Address> addresses) => _addresses = addresses;

        public Task<Address> GetAddressByIdAsync(int addressId) => _addresses.GetByIdAsync(addressId);

        /// <summary>A copy without an id, to be inserted as its own row.</summary>
        public Address CloneAddress(Address address)
        {
            var copy = (Address)address.GetType().GetMethod(nameof(MemberwiseClone), BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(address, null);
            copy.Id = 0;
            return copy;
        }

        public Task InsertAddressAsync(Address address) => _addresses.InsertAsync(address);
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        Task<Store> GetStoreByIdAsync(int storeId);
    }

    /// <summary>One store: the current store is the first.</summary>
    public class StoreService : IStoreService, IStoreContext
    {
        private readonly IRepository<Store> _stores;

        public StoreService(IRepository<Store> stores) => _stores = stores;

        public Task<Store> GetStoreByIdAsync(int storeId) => _stores.GetByIdAsync(storeId);

        public Task<Store> GetCurrentStoreAsync() => _stores.Table.OrderBy(s => s.Id).FirstOrDefaultAsync(s => true);
    }
}

namespace Nop.Services.Directory
{
    public interface ICurrencyService
    {
        Task<Currency> GetCurrencyByIdAsync(int currencyId);
    }

    public class CurrencyService : ICurrencyService
    {
        private readonly IRepository<Currency> _currencies;

        public CurrencyService(IRepository<Currency> currencies) => _currencies = currencies;

        public Task<Currency> GetCurrencyByIdAsync(int currencyId) => _currencies.GetByIdAsync(currencyId);
    }
}

namespace Nop.Services.Tax
{
    public interface ITaxService
    {
        Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, decimal price, bool includingTax, Customer customer);
    }

    /// <summary>No tax is set up: the price stands, at a rate of 0.</summary>
    public class TaxService : ITaxService
    {
        public Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, decimal price, bool includingTax, Customer customer)
            => Task.FromResult((price, 0m));
    }
}

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        Task InformationAsync(string message, Exception exception = null);
        Task WarningAsync(string message, Exception exception = null);
    }

    public class DefaultLogger : ILogger
    {
        private readonly IRepository<Log> _logs;

        public DefaultLogger(IRepository<Log> logs) => _logs = logs;

        private Task InsertAsync(string level, string message, Exception exception)
            => _logs.InsertAsync(new Log { LogLevel = level, ShortMessage = message, FullMessage = exception?.ToString(), CreatedOnUtc = DateTime.UtcNow });

        public Task InformationAsync(string message, Exception exception = null) => InsertAsync("Information", message, exception);
        public Task WarningAsync(string message, Exception exception = null) => InsertAsync("Warning", message, exception);
    }
}

namespace Nop.Services.Messages
{
    public interface IWorkflowMessageService
    {
        Task SendOrderPlacedStoreOwnerNotificationAsync(Order order, int languageId);
        Task SendOrderPlacedCustomerNotificationAsync(Order order, int languageId);
    }

    /// <summary>No mail is set up: the messages are logged.</summary>
    public class WorkflowMessageService : IWorkflowMessageService
    {
        private readonly ILogger _logger;

        public WorkflowMessageService(ILogger logger) => _logger = logger;

        public Task SendOrderPlacedStoreOwnerNotificationAsync(Order order, int languageId)
            => _logger.InformationAsync($"Message to the store owner: order #{order.CustomOrderNumber} placed");

        public Task SendOrderPlacedCustomerNotificationAsync(Order order, int languageId)
            => _logger.InformationAsync($"Message to customer {order.CustomerId}: order #{order.CustomOrderNumber} placed");
    }

    public interface INotificationService
    {
        void SuccessNotification(string message);
        void ErrorNotification(string message);
    }

    /// <summary>Kept in TempData as "notifications.success" / "notifications.error" until a page shows them.</summary>
    public class NotificationService : INotificationService
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ITempDataDictionaryFactory _tempDataFactory;

        public NotificationService(IHttpContextAccessor httpContextAccessor, ITempDataDictionaryFactory tempDataFactory)
        {
            _httpContextAccessor = httpContextAccessor;
            _tempDataFactory = tempDataFactory;
        }

        private void Add(string type, string message)
        {
            var tempData = _tempDataFactory.GetTempData(_httpContextAccessor.HttpContext);
            var key = "notifications." + type;
            tempData[key] = tempData.Peek(key) is string previous ? previous + "\n" + message : message;
        }

        public void SuccessNotification(string message) => Add("success", message);
        public void ErrorNotification(string message) => Add("error", message);
    }
}

namespace Nop.Services.Security
{
    public interface IEncryptionService
    {
        string EncryptText(string plainText);
        string DecryptText(string cipherText);
    }

    /// <summary>AES with a key from the store's configuration (EncryptionKey); the IV leads the cipher text.</summary>
    public class EncryptionService : IEncryptionService
    {
        private readonly byte[] _key;

        /// <summary>
        /// AES is keyed with the SHA-256 of the configured key and uses a fresh IV on each call.
        /// nopCommerce's service uses TripleDES with the security settings' key, so text encrypted
        /// by one cannot be read by the other.
        /// </summary>
        public EncryptionService(IConfiguration configuration)
            => _key = SHA256.HashData(Encoding.UTF8.GetBytes(configuration["EncryptionKey"] ?? string.Empty));

        public string EncryptText(string plainText)
        {
            using var aes = Aes.Create();
            aes.Key = _key;
            var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText ?? string.Empty), aes.IV);
            return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
        }

        public string DecryptText(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText))
                return string.Empty;
            var bytes = Convert.FromBase64String(cipherText);
            using var aes = Aes.Create();
            aes.Key = _key;
            return Encoding.UTF8.GetString(aes.DecryptCbc(bytes[16..], bytes[..16]));
        }
    }

    public static class StandardPermission
    {
        public static class Configuration
        {
            public const string MANAGE_PLUGINS = "Configuration.ManagePlugins";
        }
    }
}

namespace Nop.Services.Events
{
    public interface IConsumer<in T>
    {
        Task HandleEventAsync(T eventMessage);
    }

    /// <summary>Hands an event to each consumer of the current scope; a consumer that sets StopProcessing is the last.</summary>
    public class EventPublisher : IEventPublisher
    {
        private readonly IServiceProvider _serviceProvider;

        public EventPublisher(IServiceProvider serviceProvider) => _serviceProvider = serviceProvider;

        /// <summary>
        /// A consumer's exception is not caught here and ends the publishing, where nopCommerce's
        /// publisher logs it and moves on to the next consumer. Consumers come from the service
        /// provider in registration order.
        /// </summary>
        public async Task PublishAsync<TEvent>(TEvent @event)
        {
            foreach (var consumer in _serviceProvider.GetServices<IConsumer<TEvent>>())
            {
                await consumer.HandleEventAsync(@event);
                if (@event is IStopProcessingEvent { StopProcessing: true })
                    break;
            }
        }
    }
}

namespace Nop.Services.Plugins
{
    public interface IPlugin
    {
        string GetConfigurationPageUrl();
        Task InstallAsync();
        Task UninstallAsync();
    }

    public interface IMiscPlugin : IPlugin { }

    public abstract class BasePlugin : IPlugin
    {
        public virtual string GetConfigurationPageUrl() => null;
        public virtual Task InstallAsync() => Task.CompletedTask;
        public virtual Task UninstallAsync() => Task.CompletedTask;
    }
}

namespace Nop.Services.Cms
{
    public interface IWidgetPlugin : Plugins.IPlugin
    {
        bool HideInWidgetList { get; }
        Task<IList<string>> GetWidgetZonesAsync();
        Type GetWidgetViewComponent(string widgetZone);
    }
}
