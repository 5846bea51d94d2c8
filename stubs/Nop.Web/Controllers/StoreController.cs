// Stand-in for the nopCommerce store's pages: catalog, product page, cart and checkout, account page, and
// the admin's Local plugins, settings and orders. Plain pages; not nopCommerce's code.
using FluentMigrator;
using FluentMigrator.Runner;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Plugins;
using Nop.Core.Domain.Shipping;
using Nop.Core.Events;
using Nop.Data;
using Nop.Data.Migrations;
using Nop.Services.Catalog;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Web.Models.Catalog;

namespace Nop.Web.Controllers;

public record CartLine(ShoppingCartItem Item, Product Product, decimal UnitPrice);
public record OrderLine(Order Order, IList<(OrderItem Item, Product Product)> Items, IList<OrderNote> Notes);

public class StoreController : Controller
{
    private readonly IRepository<Product> _products;
    private readonly IRepository<ShoppingCartItem> _cart;
    private readonly IRepository<Order> _orders;
    private readonly IRepository<OrderNote> _notes;
    private readonly IRepository<Setting> _settings;
    private readonly IRepository<InstalledPlugin> _installed;
    private readonly IProductAttributeService _attributeService;
    private readonly IProductAttributeParser _attributeParser;
    private readonly IProductService _productService;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly IOrderService _orderService;
    private readonly IOrderProcessingService _orderProcessingService;
    private readonly ICustomNumberFormatter _customNumberFormatter;
    private readonly IEventPublisher _eventPublisher;
    private readonly IWorkContext _workContext;
    private readonly IStoreContext _storeContext;
    private readonly INotificationService _notifications;
    private readonly IList<PluginDescriptor> _plugins;

    public StoreController(IRepository<Product> products, IRepository<ShoppingCartItem> cart, IRepository<Order> orders,
        IRepository<OrderNote> notes, IRepository<Setting> settings, IRepository<InstalledPlugin> installed,
        IProductAttributeService attributeService, IProductAttributeParser attributeParser, IProductService productService,
        IShoppingCartService shoppingCartService, IOrderService orderService, IOrderProcessingService orderProcessingService,
        ICustomNumberFormatter customNumberFormatter, IEventPublisher eventPublisher, IWorkContext workContext,
        IStoreContext storeContext, INotificationService notifications, IList<PluginDescriptor> plugins)
    {
        _products = products;
        _cart = cart;
        _orders = orders;
        _notes = notes;
        _settings = settings;
        _installed = installed;
        _attributeService = attributeService;
        _attributeParser = attributeParser;
        _productService = productService;
        _shoppingCartService = shoppingCartService;
        _orderService = orderService;
        _orderProcessingService = orderProcessingService;
        _customNumberFormatter = customNumberFormatter;
        _eventPublisher = eventPublisher;
        _workContext = workContext;
        _storeContext = storeContext;
        _notifications = notifications;
        _plugins = plugins;
    }

    [HttpGet("/")]
    public async Task<IActionResult> Index() => View(await _productService.SearchProductsAsync());

    [HttpGet("/product/{id:int}")]
    public async Task<IActionResult> Product(int id)
        => await _productService.GetProductByIdAsync(id) is { Published: true } product ? View(product) : NotFound();

    /// <summary>Add to cart: each posted product_attribute_{mappingId} goes into the item's AttributesXml.</summary>
    [HttpPost("/product/{id:int}")]
    public async Task<IActionResult> AddToCart(int id, int quantity = 1)
    {
        string xml = null;
        foreach (var mapping in await _attributeService.GetProductAttributeMappingsByProductIdAsync(id))
            if (Request.Form["product_attribute_" + mapping.Id].ToString() is { Length: > 0 } value)
                xml = _attributeParser.AddProductAttribute(xml, mapping, value);
        var customer = await _workContext.GetCurrentCustomerAsync();
        // Each post inserts a new cart row, with no stock or other warnings checked, so adding the
        // same product twice gives two lines; nopCommerce's IShoppingCartService.AddToCartAsync
        // checks the item's warnings first and raises the quantity of an identical item already in
        // the cart.
        await _cart.InsertAsync(new ShoppingCartItem
        {
            ProductId = id, CustomerId = customer.Id, StoreId = (await _storeContext.GetCurrentStoreAsync()).Id,
            ShoppingCartType = ShoppingCartType.ShoppingCart, Quantity = Math.Max(1, quantity), AttributesXml = xml
        });
        return Redirect("/cart");
    }

    private async Task<IList<CartLine>> CartAsync()
    {
        var customer = await _workContext.GetCurrentCustomerAsync();
        var lines = new List<CartLine>();
        foreach (var item in await _cart.GetAllAsync(q => q.Where(i => i.CustomerId == customer.Id)))
            lines.Add(new CartLine(item, await _productService.GetProductByIdAsync(item.ProductId), (await _shoppingCartService.GetUnitPriceAsync(item, true)).unitPrice));
        return lines;
    }

    [HttpGet("/cart")]
    public async Task<IActionResult> Cart() => View(await CartAsync());

    /// <summary>Places the order: the cart's items at their unit prices, the customer's billing address, stock taken.</summary>
    [HttpPost("/cart/checkout")]
    public async Task<IActionResult> Checkout()
    {
        var lines = await CartAsync();
        if (!lines.Any())
            return Redirect("/cart");
        var customer = await _workContext.GetCurrentCustomerAsync();
        var total = lines.Sum(l => Math.Round(l.UnitPrice * l.Item.Quantity, 2));
        // The order total is only the sum of the rounded line prices, entered as both incl. and
        // excl. tax, with no tax, shipping cost, discount or payment processing added;
        // nopCommerce's order placement works all of these out before the order is saved.
        var order = new Order
        {
            OrderGuid = Guid.NewGuid(), StoreId = lines[0].Item.StoreId, CustomerId = customer.Id, BillingAddressId = customer.BillingAddressId ?? 0,
            ShippingAddressId = customer.BillingAddressId, OrderSubtotalInclTax = total, OrderSubtotalExclTax = total, OrderTotal = total,
            CustomerCurrencyCode = "USD", CurrencyRate = 1, OrderStatus = OrderStatus.Pending, PaymentStatus = PaymentStatus.Pending,
            ShippingStatus = ShippingStatus.NotYetShipped, PaymentMethodSystemName = "Payments.CheckMoneyOrder", ShippingMethod = "Ground",
            CustomerIp = HttpContext.Connection.RemoteIpAddress?.ToString(), CreatedOnUtc = DateTime.UtcNow
        };
        await _orderService.InsertOrderAsync(order);
        order.CustomOrderNumber = _customNumberFormatter.GenerateOrderCustomNumber(order);
        await _orderService.UpdateOrderAsync(order);
        foreach (var (item, product, unit) in lines)
        {
            await _orderService.InsertOrderItemAsync(new OrderItem
            {
                OrderItemGuid = Guid.NewGuid(), OrderId = order.Id, ProductId = item.ProductId, Quantity = item.Quantity,
                UnitPriceInclTax = unit, UnitPriceExclTax = unit, PriceInclTax = Math.Round(unit * item.Quantity, 2),
                PriceExclTax = Math.Round(unit * item.Quantity, 2), OriginalProductCost = product.ProductCost, AttributesXml = item.AttributesXml
            });
            await _productService.AdjustInventoryAsync(product, -item.Quantity, item.AttributesXml, $"order #{order.Id}");
            await _cart.DeleteAsync(item);
        }
        await _eventPublisher.PublishAsync(new OrderPlacedEvent(order));
        _notifications.SuccessNotification($"Order #{order.CustomOrderNumber} placed.");
        return Redirect("/cart");
    }

    [HttpGet("/customer/info")]
    public async Task<IActionResult> Account() => View(await _workContext.GetCurrentCustomerAsync());

    [HttpGet("/Admin/Plugin")]
    public async Task<IActionResult> Plugins()
    {
        var installed = (await _installed.GetAllAsync()).Select(p => p.SystemName).ToList();
        return View(_plugins.Select(p => (p, installed.Contains(p.SystemName),
            installed.Contains(p.SystemName) ? ((IPlugin)HttpContext.RequestServices.GetRequiredService(p.PluginType)).GetConfigurationPageUrl() : null)).ToList());
    }

    /// <summary>Install: the plugin's Installation migrations up, then InstallAsync; Uninstall the other way round.</summary>
    [HttpPost("/Admin/Plugin/{command}")]
    public async Task<IActionResult> PluginCommand(string systemName, string command)
    {
        var descriptor = _plugins.First(p => p.SystemName == systemName);
        var plugin = (IPlugin)HttpContext.RequestServices.GetRequiredService(descriptor.PluginType);
        var runner = HttpContext.RequestServices.GetRequiredService<IMigrationRunner>();
        var migrations = descriptor.Assembly.GetTypes()
            .Where(t => t.GetCustomAttributes(typeof(NopMigrationAttribute), false) is [NopMigrationAttribute { TargetMigrationProcess: MigrationProcessType.Installation }])
            .OrderBy(t => ((NopMigrationAttribute)t.GetCustomAttributes(typeof(NopMigrationAttribute), false)[0]).Version)
            .Select(t => (IMigration)Activator.CreateInstance(t)).ToList();
        var installed = await _installed.GetAllAsync(q => q.Where(p => p.SystemName == systemName));
        // Install and uninstall run here within the request, migrations included; in nopCommerce
        // the admin's request only marks the plugin, and the work is done when the application
        // next restarts.
        if (command == "Install")
        {
            migrations.ForEach(runner.Up);
            await plugin.InstallAsync();
            if (!installed.Any())
                await _installed.InsertAsync(new InstalledPlugin { SystemName = systemName });
        }
        else
        {
            await plugin.UninstallAsync();
            migrations.AsEnumerable().Reverse().ToList().ForEach(runner.Down);
            foreach (var row in installed)
                await _installed.DeleteAsync(row);
        }
        _notifications.SuccessNotification($"{descriptor.FriendlyName}: {command.ToLowerInvariant()}ed.");
        return Redirect("/Admin/Plugin");
    }

    [HttpGet("/Admin/Setting")]
    public async Task<IActionResult> Settings() => View(await _settings.GetAllAsync(q => q.OrderBy(s => s.Name)));

    [HttpPost("/Admin/Setting")]
    public async Task<IActionResult> SetSetting(string name, string value, [FromServices] Nop.Services.Configuration.ISettingService settingService)
    {
        await settingService.SetSettingAsync(name, value ?? string.Empty);
        _notifications.SuccessNotification($"{name} set.");
        return Redirect("/Admin/Setting");
    }

    [HttpGet("/Admin/Order")]
    public async Task<IActionResult> Orders()
    {
        var lines = new List<OrderLine>();
        foreach (var order in await _orders.GetAllAsync(q => q.OrderByDescending(o => o.Id)))
        {
            var items = new List<(OrderItem, Product)>();
            foreach (var item in await _orderService.GetOrderItemsAsync(order.Id))
                items.Add((item, await _productService.GetProductByIdAsync(item.ProductId)));
            lines.Add(new OrderLine(order, items, await _notes.GetAllAsync(q => q.Where(n => n.OrderId == order.Id))));
        }
        return View(lines);
    }

    [HttpPost("/Admin/Order/{id:int}/{command}")]
    public async Task<IActionResult> OrderCommand(int id, string command)
    {
        var order = await _orderService.GetOrderByIdAsync(id);
        if (command == "paid" && order.PaymentStatus != PaymentStatus.Paid)
            await _orderProcessingService.MarkOrderAsPaidAsync(order);
        if (command == "cancel" && _orderProcessingService.CanCancelOrder(order))
            await _orderProcessingService.CancelOrderAsync(order, true);
        return Redirect("/Admin/Order");
    }
}
