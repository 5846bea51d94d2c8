/*
 * Connects nopCommerce order events and cart pricing to FenrilorService. Placed and paid orders,
 * and orders whose status changes to Cancelled, are passed to QueueAsync under an event name. Cart
 * unit prices are recomputed for items that carry a subscription value on one of the plan's
 * intervals: the handler gets the interval and plan from FenrilorService, reprices the item
 * through the cart service, applies Discounted and then ends further price processing.
 */
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Customers;
using Nop.Services.Events;
using Nop.Services.Orders;
using Nop.Services.Stores;

namespace Nop.Plugin.Misc.Fenrilor.Services;

/// <summary>
/// Forwards placed, paid and cancelled orders to the queue and prices subscription cart items
/// with the plan's discount.
/// </summary>
public class EventConsumers :
    IConsumer<OrderPlacedEvent>,
    IConsumer<OrderPaidEvent>,
    IConsumer<OrderStatusChangedEvent>,
    IConsumer<GetShoppingCartItemUnitPriceEvent>
{
    private readonly FenrilorService _fenrilor;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly IProductService _productService;
    private readonly ICustomerService _customerService;
    private readonly IStoreService _storeService;

    public EventConsumers(FenrilorService fenrilor,
        IShoppingCartService shoppingCartService,
        IProductService productService,
        ICustomerService customerService,
        IStoreService storeService)
    {
        _fenrilor = fenrilor;
        _shoppingCartService = shoppingCartService;
        _productService = productService;
        _customerService = customerService;
        _storeService = storeService;
    }

    public Task HandleEventAsync(OrderPlacedEvent e)
        => _fenrilor.QueueAsync("order.placed", e.Order);

    public Task HandleEventAsync(OrderPaidEvent e)
        => _fenrilor.QueueAsync("order.paid", e.Order);

    /// <summary>
    /// Only a change to Cancelled is forwarded; every other status change queues nothing.
    /// </summary>
    public async Task HandleEventAsync(OrderStatusChangedEvent e)
    {
        if (e.Order.OrderStatus == OrderStatus.Cancelled)
        {
            await _fenrilor.QueueAsync("order.cancelled", e.Order);
        }
    }

    /// <summary>
    /// A cart item with one of the plugin's subscription-value attribute values is priced with
    /// the plan's discount on top of the regular unit price. Anything else is left untouched.
    /// </summary>
    public async Task HandleEventAsync(GetShoppingCartItemUnitPriceEvent e)
    {
        var item = e.ShoppingCartItem;
        var interval = await _fenrilor.SubscriptionValueAsync(item.ProductId, item.AttributesXml);
        // A null interval means the item's attributes carry no subscription value, so the price
        // set by other handlers stands.
        if (interval == null)
        {
            return;
        }

        // only intervals the product's plan offers
        var plan = _fenrilor.PlanFor(item.ProductId);
        // A missing plan or an interval the plan does not list leaves the regular price; for
        // example, a plan offering indexes 1 and 2 and an item carrying 3 makes All true and
        // returns here.
        if (plan == null || plan.Intervals.All(i => i.Index != interval))
        {
            return;
        }

        var product = await _productService.GetProductByIdAsync(item.ProductId);
        var customer = await _customerService.GetCustomerByIdAsync(item.CustomerId);
        var store = await _storeService.GetStoreByIdAsync(item.StoreId);

        // The regular unit price is recomputed with the item's own values and e.IncludeDiscounts,
        // so store discounts are applied before the plan discount is taken off.
        var (listPrice, discount, appliedDiscounts) = await _shoppingCartService.GetUnitPriceAsync(
            product, customer, store, item.ShoppingCartType, item.Quantity, item.AttributesXml,
            item.CustomerEnteredPrice, item.RentalStartDateUtc, item.RentalEndDateUtc, e.IncludeDiscounts);

        e.UnitPrice = FenrilorService.Discounted(listPrice, plan);
        e.DiscountAmount = discount;
        e.AppliedDiscounts = appliedDiscounts;
        // The discounted price, the store discount amount and the applied discounts are handed
        // back together, and processing of the event stops here.
        e.StopProcessing = true;
    }
}
