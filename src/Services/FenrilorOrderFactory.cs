/*
 * Builds a repeat order outside checkout from the first order and order item of a subscription.
 * CreateAsync checks in turn that the first order, the product, the customer, the stock and the
 * billing address still qualify, and on the first failure returns a FenrilorOrderResult with a
 * reason before anything is written. After that it saves address copies, the order, its custom
 * number, one item, an inventory change and a note. Prices come from the cart service's current
 * unit price reduced by FenrilorService.Discounted and then passed through the tax service, while
 * shipping is copied from the first order. The onCreated callback runs before the notifications,
 * the events and the status check.
 */
using System.Globalization;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Events;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Discounts;

namespace Nop.Plugin.Misc.Fenrilor.Services;

/// <summary>
/// Outcome of building a repeat order: the order, or null with the reason it was skipped.
/// </summary>
public record FenrilorOrderResult(Order Order, string Error);

/// <summary>
/// Creates a repeat order as a copy of the subscription's first order (same customer, addresses,
/// payment and shipping method) with the product at the current price minus the plan's discount.
/// The order gets its own custom number, an order item, a stock adjustment, a note, the order
/// placed notifications and events, and a status check.
/// </summary>
public class FenrilorOrderFactory
{
    private readonly IOrderService _orderService;
    private readonly IOrderProcessingService _orderProcessingService;
    private readonly IProductService _productService;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly ITaxService _taxService;
    private readonly ICustomerService _customerService;
    private readonly IAddressService _addressService;
    private readonly IStoreService _storeService;
    private readonly ICustomNumberFormatter _customNumberFormatter;
    private readonly IWorkflowMessageService _workflowMessageService;
    private readonly IEventPublisher _eventPublisher;

    public FenrilorOrderFactory(IOrderService orderService,
        IOrderProcessingService orderProcessingService,
        IProductService productService,
        IShoppingCartService shoppingCartService,
        ITaxService taxService,
        ICustomerService customerService,
        IAddressService addressService,
        IStoreService storeService,
        ICustomNumberFormatter customNumberFormatter,
        IWorkflowMessageService workflowMessageService,
        IEventPublisher eventPublisher)
    {
        _orderService = orderService;
        _orderProcessingService = orderProcessingService;
        _productService = productService;
        _shoppingCartService = shoppingCartService;
        _taxService = taxService;
        _customerService = customerService;
        _addressService = addressService;
        _storeService = storeService;
        _customNumberFormatter = customNumberFormatter;
        _workflowMessageService = workflowMessageService;
        _eventPublisher = eventPublisher;
    }

    /// <summary>
    /// quantity is the number of units in this repeat, note becomes a private order note, and
    /// onCreated receives the saved order before any message or event goes out.
    /// </summary>
    public async Task<FenrilorOrderResult> CreateAsync(int initialOrderId, int initialOrderItemId, int quantity,
        FenrilorPlan plan, string note, Func<Order, Task> onCreated)
    {
        var first = await _orderService.GetOrderByIdAsync(initialOrderId);
        var firstItem = await _orderService.GetOrderItemByIdAsync(initialOrderItemId);
        // A first order flagged as deleted is treated the same as a missing one.
        if (first == null || first.Deleted || firstItem == null)
        {
            return new FenrilorOrderResult(null, "the first order of the subscription no longer exists");
        }

        var product = await _productService.GetProductByIdAsync(firstItem.ProductId);
        // An unpublished product counts as no longer for sale, even if it still exists.
        if (product == null || product.Deleted || !product.Published)
        {
            return new FenrilorOrderResult(null, "the product is no longer for sale in the store");
        }

        var customer = await _customerService.GetCustomerByIdAsync(first.CustomerId);
        if (customer == null || customer.Deleted || !customer.Active)
        {
            return new FenrilorOrderResult(null, "the customer account is no longer active");
        }

        // Pricing uses the first order's store, not the store of the current request.
        var store = await _storeService.GetStoreByIdAsync(first.StoreId);

        // no stock and no backorder: skip
        if (product.ManageInventoryMethodId == (int)ManageInventoryMethod.ManageStock
            && product.BackorderModeId == (int)BackorderMode.NoBackorders
            && await _productService.GetTotalStockQuantityAsync(product) < quantity)
        {
            // The check only applies when inventory is tracked and backorders are off; for
            // example, total stock 2 and quantity 3 skip the order with nothing written.
            return new FenrilorOrderResult(null, $"not enough stock of {product.Name}");
        }

        // the current unit price with discounts; the plan discount is applied on top
        var (listPrice, _, _) = await _shoppingCartService.GetUnitPriceAsync(
            product, customer, store, ShoppingCartType.ShoppingCart, quantity,
            firstItem.AttributesXml, 0, null, null, true);
        // The regular price includes store discounts (the last argument is true), has no
        // customer-entered price and no rental dates; the plan discount is then taken from that
        // price.
        var unit = FenrilorService.Discounted(listPrice, plan);

        // prices including and excluding tax, for the discounted and the undiscounted price
        var (unitIncl, taxRate) = await _taxService.GetProductPriceAsync(product, unit, true, customer);
        // The undiscounted prices, with and without tax, are needed only to record the item's
        // discount amount.
        var (unitExcl, _) = await _taxService.GetProductPriceAsync(product, unit, false, customer);
        var (listIncl, _) = await _taxService.GetProductPriceAsync(product, listPrice, true, customer);
        var (listExcl, _) = await _taxService.GetProductPriceAsync(product, listPrice, false, customer);
        // Rounding happens after multiplying by quantity; for example, 3.333 × 3 = 9.999 becomes
        // 10.00.
        var lineIncl = Math.Round(unitIncl * quantity, 2);
        var lineExcl = Math.Round(unitExcl * quantity, 2);

        // shipping is kept as on the first order
        var shipIncl = first.OrderShippingInclTax;
        // Shipping is not recomputed, so it stays the same whatever the quantity or weight.
        var shipExcl = first.OrderShippingExclTax;

        // the total is the line plus the shipping
        var tax = lineIncl - lineExcl + (shipIncl - shipExcl);
        // Tax is the gap between the amounts with and without tax on the line and on shipping; for
        // example, a line of 10.70/10.00 with shipping of 5.35/5.00 gives a tax of 1.05 and a
        // total of 16.05, with no payment fee or checkout attributes added.
        var total = lineIncl + shipIncl;

        // own copies of the addresses: a later edit of the first order's addresses must not
        // change the repeats
        var billing = await _addressService.GetAddressByIdAsync(first.BillingAddressId);
        // Returning here still leaves nothing written, because the first insert follows this
        // check.
        if (billing == null)
        {
            return new FenrilorOrderResult(null, "the first order has no billing address");
        }

        // The clone is saved as a new row, and the order points to the copy's id.
        var billingCopy = _addressService.CloneAddress(billing);
        await _addressService.InsertAddressAsync(billingCopy);

        int? shippingAddressId = null;
        // A missing shipping address leaves the id null instead of failing; for a product that
        // needs no shipping, the id is dropped anyway.
        if (first.ShippingAddressId.HasValue
            && await _addressService.GetAddressByIdAsync(first.ShippingAddressId.Value) is { } shipping)
        {
            var copy = _addressService.CloneAddress(shipping);
            await _addressService.InsertAddressAsync(copy);
            shippingAddressId = copy.Id;
        }

        // The subtotal is the single line only. The order is Paid only at a zero total and Pending
        // otherwise, and TaxRates holds "rate:amount" only when the tax is positive.
        var order = new Order
        {
            StoreId = first.StoreId,
            OrderGuid = Guid.NewGuid(),
            CustomerId = first.CustomerId,
            CustomerLanguageId = first.CustomerLanguageId,
            CustomerTaxDisplayType = first.CustomerTaxDisplayType,
            CustomerIp = first.CustomerIp,
            OrderSubtotalInclTax = lineIncl,
            OrderSubtotalExclTax = lineExcl,
            OrderSubTotalDiscountInclTax = 0,
            OrderSubTotalDiscountExclTax = 0,
            OrderShippingInclTax = shipIncl,
            OrderShippingExclTax = shipExcl,
            PaymentMethodAdditionalFeeInclTax = 0,
            PaymentMethodAdditionalFeeExclTax = 0,
            TaxRates = tax > 0
                ? taxRate.ToString(CultureInfo.InvariantCulture) + ":" + tax.ToString(CultureInfo.InvariantCulture) + ";   "
                : string.Empty,
            OrderTax = tax,
            OrderTotal = total,
            RefundedAmount = decimal.Zero,
            OrderDiscount = 0,
            CheckoutAttributeDescription = string.Empty,
            CheckoutAttributesXml = string.Empty,
            CustomerCurrencyCode = first.CustomerCurrencyCode,
            CurrencyRate = first.CurrencyRate,
            AffiliateId = first.AffiliateId,
            OrderStatus = OrderStatus.Pending,
            PaymentMethodSystemName = first.PaymentMethodSystemName,
            PaymentStatus = total == 0 ? PaymentStatus.Paid : PaymentStatus.Pending,
            PickupInStore = first.PickupInStore,
            ShippingStatus = product.IsShipEnabled ? ShippingStatus.NotYetShipped : ShippingStatus.ShippingNotRequired,
            ShippingMethod = first.ShippingMethod,
            ShippingRateComputationMethodSystemName = first.ShippingRateComputationMethodSystemName,
            CustomValuesXml = string.Empty,
            VatNumber = first.VatNumber,
            CreatedOnUtc = DateTime.UtcNow,
            CustomOrderNumber = string.Empty,
            BillingAddressId = billingCopy.Id,
            ShippingAddressId = product.IsShipEnabled ? shippingAddressId : null,
            PickupAddressId = first.PickupAddressId
        };

        // The order must be inserted first, because its Id is needed by the number formatter, the
        // item, the inventory message and the note.
        await _orderService.InsertOrderAsync(order);

        // same number generator as checkout
        order.CustomOrderNumber = _customNumberFormatter.GenerateOrderCustomNumber(order);
        // The custom number is set after the insert and stored with a second write.
        await _orderService.UpdateOrderAsync(order);

        // product and attributes copied from the first order; the plan discount
        // (list - unit, never below zero) is recorded as the item's discount
        await _orderService.InsertOrderItemAsync(new OrderItem
        {
            OrderItemGuid = Guid.NewGuid(),
            OrderId = order.Id,
            ProductId = product.Id,
            UnitPriceInclTax = unitIncl,
            UnitPriceExclTax = unitExcl,
            PriceInclTax = lineIncl,
            PriceExclTax = lineExcl,
            OriginalProductCost = product.ProductCost,
            AttributeDescription = firstItem.AttributeDescription,
            AttributesXml = firstItem.AttributesXml,
            Quantity = quantity,
            DiscountAmountInclTax = Math.Max(0, Math.Round((listIncl - unitIncl) * quantity, 2)),
            DiscountAmountExclTax = Math.Max(0, Math.Round((listExcl - unitExcl) * quantity, 2)),
            DownloadCount = 0,
            IsDownloadActivated = false,
            LicenseDownloadId = 0,
            ItemWeight = product.Weight * quantity
        });

        // the order is not placed through checkout, so the stock is adjusted here
        await _productService.AdjustInventoryAsync(product, -quantity, firstItem.AttributesXml,
            $"Fenrilor: repeat order #{order.Id}");

        // The note stays hidden from the customer.
        await _orderService.InsertOrderNoteAsync(new OrderNote
        {
            OrderId = order.Id,
            Note = note,
            DisplayToCustomer = false,
            CreatedOnUtc = DateTime.UtcNow
        });

        // The callback runs once the order, item, stock change and note are saved; if it throws,
        // the messages, events and status check are not reached, while the rows already written
        // stay.
        await onCreated(order);

        // store owner notification and the customer's order confirmation, in the customer's language
        await _workflowMessageService.SendOrderPlacedStoreOwnerNotificationAsync(order, first.CustomerLanguageId);
        // Both messages use the first order's language, not the customer's current one.
        await _workflowMessageService.SendOrderPlacedCustomerNotificationAsync(order, first.CustomerLanguageId);
        // Publishing this event also reaches EventConsumers, which queues "order.placed" for the
        // repeat order.
        await _eventPublisher.PublishAsync(new OrderPlacedEvent(order));

        // The order status is left to nopCommerce's order processing, which works from the payment
        // and shipping statuses set above.
        await _orderProcessingService.CheckOrderStatusAsync(order);

        // Paid was set only for a zero total, so only such orders raise OrderPaidEvent here, which
        // EventConsumers queues as "order.paid".
        if (order.PaymentStatus == PaymentStatus.Paid)
        {
            await _eventPublisher.PublishAsync(new OrderPaidEvent(order));
        }
        // On success the error is null.
        return new FenrilorOrderResult(order, null);
    }
}
