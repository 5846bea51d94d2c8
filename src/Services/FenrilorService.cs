/*
 * Links a nopCommerce store to a remote subscription portal and keeps the two in step. Connecting
 * registers the store and saves the returned shop id and an encrypted secret in the plugin
 * settings. Every later portal request reads those settings and decrypts the secret again. The
 * portal's config JSON is cached in settings, and plans are parsed from it on demand. A hidden
 * text-box product attribute is mapped onto plan products so the chosen delivery interval travels
 * in cart and order attributes XML. Order events go to an outbox table, are sent at once with a
 * two-second budget and are retried in batches; SyncAsync then runs config, catalog, outbox and
 * portal jobs in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Plugin.Misc.Fenrilor.Domain;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Security;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Nop.Data;

namespace Nop.Plugin.Misc.Fenrilor.Services;

/// <summary>Connect, config sync, product/order push, webhooks, subscription orders, cancels.</summary>
public class FenrilorService
{
    private readonly FenrilorApiClient _api;
    private readonly FenrilorSettings _settings;
    private readonly ISettingService _settingService;
    private readonly IEncryptionService _encryption;
    /// <summary>
    /// Outbox rows hold the event type, the serialized order payload, an attempt count and the sent
    /// time; a row's Id doubles as the event id sent to the portal.
    /// </summary>
    private readonly IRepository<FenrilorOutboxItem> _outbox;
    /// <summary>
    /// Each record ties a portal job id to the local order created for it, which lets a repeated
    /// job be answered without creating a second order.
    /// </summary>
    private readonly IRepository<FenrilorJobRecord> _jobs;
    private readonly IProductService _productService;
    private readonly IProductAttributeService _attributeService;
    private readonly IProductAttributeParser _attributeParser;
    private readonly IOrderService _orderService;
    private readonly IOrderProcessingService _orderProcessingService;
    private readonly ICustomerService _customerService;
    private readonly IAddressService _addressService;
    private readonly ICurrencyService _currencyService;
    private readonly CurrencySettings _currencySettings;
    private readonly DateTimeSettings _dateTimeSettings;
    private readonly IStoreContext _storeContext;
    private readonly ILogger _logger;
    private readonly FenrilorOrderFactory _orderFactory;

    public FenrilorService(
        FenrilorApiClient api,
        FenrilorSettings settings,
        ISettingService settingService,
        IEncryptionService encryption,
        IRepository<FenrilorOutboxItem> outbox,
        IRepository<FenrilorJobRecord> jobs,
        IProductService productService,
        IProductAttributeService attributeService,
        IProductAttributeParser attributeParser,
        IOrderService orderService,
        IOrderProcessingService orderProcessingService,
        ICustomerService customerService,
        IAddressService addressService,
        ICurrencyService currencyService,
        CurrencySettings currencySettings,
        DateTimeSettings dateTimeSettings,
        IStoreContext storeContext,
        ILogger logger,
        FenrilorOrderFactory orderFactory)
    {
        _api = api;
        _settings = settings;
        _settingService = settingService;
        _encryption = encryption;
        _outbox = outbox;
        _jobs = jobs;
        _productService = productService;
        _attributeService = attributeService;
        _attributeParser = attributeParser;
        _orderService = orderService;
        _orderProcessingService = orderProcessingService;
        _customerService = customerService;
        _addressService = addressService;
        _currencyService = currencyService;
        _currencySettings = currencySettings;
        _dateTimeSettings = dateTimeSettings;
        _storeContext = storeContext;
        _logger = logger;
        _orderFactory = orderFactory;
    }

    /// <summary>
    /// Both the shop id and the encrypted secret must be non-empty; QueueAsync and SyncAsync return
    /// early and AppLink returns null while this is false.
    /// </summary>
    public bool IsConnected => !string.IsNullOrEmpty(_settings.ShopId) && !string.IsNullOrEmpty(_settings.SecretEncrypted);

    /// <summary>
    /// Decrypted on every read, so each portal call and app link decrypts the stored value afresh.
    /// </summary>
    private string Secret => _encryption.DecryptText(_settings.SecretEncrypted);

    /// <summary>
    /// Every portal request goes through here with the base URL, shop id and secret taken from the
    /// current settings object, so it needs the keys ConnectAsync stores.
    /// </summary>
    private Task<JsonNode> CallAsync(HttpMethod method, string path, object? body = null, CancellationToken ct = default)
        => _api.SendAsync(_settings.ApiBaseUrl, _settings.ShopId, Secret, method, path, body, ct);

    /// <summary>Sign-in link for the dashboard built from the saved keys — no signup round-trip.</summary>
    public string? AppLink()
        => IsConnected
            ? FenrilorApiClient.AppLink(_settings.ApiBaseUrl, _settings.ShopId!, Secret)
            : null;

    /// <summary>
    /// Falls back to "USD" when the configured primary currency id matches no currency.
    /// </summary>
    private async Task<string> PrimaryCurrencyAsync()
        => (await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId))?.CurrencyCode ?? "USD";

    /// <summary>The store time zone as an IANA id (nop stores Windows ids; Fenrilor wants IANA).</summary>
    private string StoreTimeZone()
    {
        // An empty setting falls back to the machine's local zone id.
        var id = _dateTimeSettings.DefaultStoreTimeZoneId;
        if (string.IsNullOrEmpty(id))
            id = TimeZoneInfo.Local.Id;
        // When conversion fails, for example because the id is already IANA or unknown, the id is
        // returned unchanged.
        return TimeZoneInfo.TryConvertWindowsIdToIanaId(id, out var iana) ? iana! : id;
    }

    /// <summary>Get keys from Fenrilor (claim flow) and sync the config + product catalog.</summary>
    public async Task ConnectAsync(string email)
    {
        var store = await _storeContext.GetCurrentStoreAsync();
        var reg = await _api.RegisterAsync(_settings.ApiBaseUrl, new
        {
            store_url = store.Url,
            store_name = store.Name,
            email,
            currency = await PrimaryCurrencyAsync(),
            timezone = StoreTimeZone(),
            nop_version = "5.00",
            plugin_version = FenrilorDefaults.PluginVersion,
        });
        // If the response lacks shop_id the setting becomes null and IsConnected turns false.
        _settings.ShopId = reg?["shop_id"]?.GetValue<string>();
        _settings.SecretEncrypted = _encryption.EncryptText(reg?["secret"]?.GetValue<string>());
        // Clearing the timestamp defeats the six-hour throttle, so the PushProductsAsync(force:
        // false) call below still sends the catalog.
        _settings.ProductsSentUtc = null;
        // Keys are persisted before the catalog push and config sync, so they remain saved even if
        // either of those calls throws; such exceptions reach the caller here, unlike in
        // SyncAsync.
        await _settingService.SaveSettingAsync(_settings);

        await PushProductsAsync(force: false);
        await SyncConfigAsync();
    }

    /// <summary>Subscription plans from the last config sync.</summary>
    public IList<FenrilorPlan> Plans()
    {
        // Returns an empty list before the first config sync; otherwise the cached JSON is parsed
        // again on each call.
        if (string.IsNullOrEmpty(_settings.ConfigJson))
            return new List<FenrilorPlan>();
        var cfg = JsonNode.Parse(_settings.ConfigJson);
        return (cfg?["plans"]?.AsArray() ?? new JsonArray()).Select(p =>
        {
            // An interval missing its count defaults to 1, and intervals without an index are
            // dropped.
            var intervals = (p?["intervals"]?.AsArray() ?? new JsonArray())
                .Select(i => new FenrilorInterval(i?["unit"]?.GetValue<string>(), i?["count"]?.GetValue<int>() ?? 1,
                    i?["index"]?.GetValue<string>()))
                .Where(i => !string.IsNullOrEmpty(i.Index)).ToList();
            // A missing plan id or product entry becomes 0; the discount value may stay null,
            // which Discounted treats as no discount.
            return new FenrilorPlan(p?["id"]?.GetValue<int>() ?? 0, p?["name"]?.GetValue<string>(),
                (p?["products"]?.AsArray() ?? new JsonArray()).Select(x => x?.GetValue<int>() ?? 0).ToList(),
                p?["discount_type"]?.GetValue<string>(), p?["discount_value"]?.GetValue<decimal?>(), intervals);
        }).ToList();
    }

    /// <summary>
    /// Null before the first config sync or when the config has no portal_url.
    /// </summary>
    public string? PortalUrl() => string.IsNullOrEmpty(_settings.ConfigJson) ? null
        : JsonNode.Parse(_settings.ConfigJson)?["portal_url"]?.GetValue<string>();

    /// <summary>
    /// When a product is listed in several plans, the first plan in config order wins.
    /// </summary>
    public FenrilorPlan? PlanFor(int productId) => Plans().FirstOrDefault(p => p.Products.Contains(productId));

    /// <summary>The hidden product attribute that carries the chosen interval through the cart/order — created once.</summary>
    public async Task<int> EnsureAttributeAsync()
    {
        // A stored id is reused only while the attribute still exists; if it is gone, a new
        // attribute is created and its id replaces the old one.
        if (_settings.ProductAttributeId > 0 &&
            (await _attributeService.GetProductAttributeByIdAsync(_settings.ProductAttributeId)) is not null)
            return _settings.ProductAttributeId;

        var attribute = new ProductAttribute
        {
            Name = FenrilorDefaults.AttributeName,
            Description = "Fenrilor: the delivery frequency of a subscription (filled in by the product page).",
        };
        // Inserting assigns the Id, which is saved to settings so later calls reuse this
        // attribute.
        await _attributeService.InsertProductAttributeAsync(attribute);
        _settings.ProductAttributeId = attribute.Id;
        await _settingService.SaveSettingAsync(_settings);
        return attribute.Id;
    }

    /// <summary>
    /// Null until the attribute exists; otherwise the product's first mapping that points at the
    /// attribute.
    /// </summary>
    public async Task<ProductAttributeMapping?> MappingAsync(int productId)
    {
        if (_settings.ProductAttributeId <= 0)
            return null;
        var mappings = await _attributeService.GetProductAttributeMappingsByProductIdAsync(productId);
        return mappings.FirstOrDefault(m => m.ProductAttributeId == _settings.ProductAttributeId);
    }

    /// <summary>The chosen interval index from a cart/order attributes XML, or null.</summary>
    public async Task<string?> SubscriptionValueAsync(int productId, string? attributesXml)
    {
        // No mapping or no attributes XML means the line is not a subscription.
        var mapping = await MappingAsync(productId);
        if (mapping is null || string.IsNullOrEmpty(attributesXml))
            return null;
        // Takes the first entered value for the mapping, trims it, and keeps only the interval
        // index from any surrounding label.
        return ParseInterval(_attributeParser.ParseValues(attributesXml, mapping.Id).FirstOrDefault()?.Trim());
    }

    /// <summary>An interval index out of a label like "~4 weeks (every-4-weeks)" or a bare "every-4-weeks".</summary>
    public static string? ParseInterval(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return null;
        // The index must end the text, optionally followed by ")" and spaces, and either start the
        // text or follow "(". "~4 weeks (every-4-weeks)" yields "every-4-weeks". "every-1-week"
        // fails because the unit must be plural. "every-1000-days" fails because counts are
        // limited to one to three digits.
        var m = Regex.Match(value, @"(?:^|\()(every-\d{1,3}-(?:day|week|month|year)s)\)?\s*$");
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>Pull the config from the portal and map the hidden product attribute onto every product of a plan
    /// (and off every product no longer in one).</summary>
    public async Task SyncConfigAsync()
    {
        // The config is saved before any mapping work, so the cached plans update even if a later
        // step throws.
        var cfg = await CallAsync(HttpMethod.Get, "/api/nop/config");
        _settings.ConfigJson = cfg?.ToJsonString();
        await _settingService.SaveSettingAsync(_settings);

        var attributeId = await EnsureAttributeAsync();

        // The union of all plan products; a product in two plans is handled once.
        var wanted = Plans().SelectMany(p => p.Products).ToHashSet();
        foreach (var productId in wanted)
        {
            // Skips products that are already mapped and plan ids that match no product in the
            // store.
            if (await MappingAsync(productId) is not null || await _productService.GetProductByIdAsync(productId) is null)
                continue;
            // The text box is optional and has a display order of 999; the product page fills in
            // its value.
            await _attributeService.InsertProductAttributeMappingAsync(new ProductAttributeMapping
            {
                ProductId = productId,
                ProductAttributeId = attributeId,
                AttributeControlType = AttributeControlType.TextBox,
                IsRequired = false,
                TextPrompt = "Subscription",
                DisplayOrder = 999,
            });
        }
        // removed from every plan → drop its now-pointless mapping
        var existing = await _productService.GetProductsByProductAttributeIdAsync(attributeId);
        // Products that carry the attribute but appear in no plan lose their mapping.
        foreach (var p in existing)
            if (!wanted.Contains(p.Id) && await MappingAsync(p.Id) is { } m)
                await _attributeService.DeleteProductAttributeMappingAsync(m);
    }

    /// <summary>The subscription price for a plan from a product price (the plan's discount, clamped at 0).</summary>
    public static decimal Discounted(decimal price, FenrilorPlan? plan)
    {
        // No discount value, or an unrecognised discount type, leaves the price unchanged.
        if (plan?.DiscountValue is null)
            return price;
        // Percent: price 20 at 15 gives 20 * 85 / 100 = 17.00. Fixed: price 20 minus 25 gives -5,
        // and Math.Max lifts that to 0.
        return plan.DiscountType switch
        {
            "percent" => Math.Round(price * (100 - plan.DiscountValue.Value) / 100, 2),
            "fixed" => Math.Max(0, Math.Round(price - plan.DiscountValue.Value, 2)),
            _ => price,
        };
    }

    /// <summary>The whole catalog (id, name, sku, price, published) → Fenrilor, at most every 6 hours unless forced.</summary>
    public async Task PushProductsAsync(bool force = false)
    {
        // Skips the push when the last one was under six hours ago; for example, a push at 09:00
        // blocks calls until 15:00. A null timestamp always sends.
        if (!force && _settings.ProductsSentUtc is { } sent && sent > DateTime.UtcNow.AddHours(-6))
            return;

        // One page of up to 5000 products is sent, including hidden ones and those not visible
        // individually.
        var products = await _productService.SearchProductsAsync(0, 5000, visibleIndividuallyOnly: false, showHidden: true);
        await CallAsync(HttpMethod.Post, "/api/nop/products", new
        {
            products = products.Select(p => new
            {
                id = p.Id,
                name = p.Name,
                sku = p.Sku,
                price = p.Price,
                published = p.Published,
            }),
        });
        // Stamped only after the call succeeds, so a failed push is retried on the next call.
        _settings.ProductsSentUtc = DateTime.UtcNow;
        await _settingService.SaveSettingAsync(_settings);
    }

    /// <summary>The event payload: one order with its billing contact and line items.</summary>
    public async Task<object> OrderPayloadAsync(Order order)
    {
        var customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);
        var billing = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
        var items = new List<object>();
        // One entry per order item; sku is null when the product no longer exists.
        foreach (var item in await _orderService.GetOrderItemsAsync(order.Id))
        {
            var product = await _productService.GetProductByIdAsync(item.ProductId);
            items.Add(new
            {
                id = item.Id,
                product_id = item.ProductId,
                sku = product?.Sku,
                quantity = item.Quantity,
                unit_price_incl_tax = item.UnitPriceInclTax,
                unit_price_excl_tax = item.UnitPriceExclTax,
                // the chosen interval (e.g. "every-4-weeks") — null when the product wasn't a subscription
                subscription = await SubscriptionValueAsync(item.ProductId, item.AttributesXml),
            });
        }
        // Email prefers the billing address over the customer record. The name is trimmed so a
        // missing first or last name leaves no stray space. created_utc uses the round-trip "o"
        // format.
        return new
        {
            id = order.Id,
            customer_id = order.CustomerId,
            email = billing?.Email ?? customer?.Email,
            name = billing is null ? null : (billing.FirstName + " " + billing.LastName).Trim(),
            phone = billing?.PhoneNumber,
            currency = order.CustomerCurrencyCode,
            created_utc = order.CreatedOnUtc.ToString("o"),
            payment_method = order.PaymentMethodSystemName,
            // true only for an order THIS store asked Fenrilor to create
            fenrilor = await IsOurOrderAsync(order.Id),
            items,
        };
    }

    /// <summary>
    /// True when any job record points at the order, which happens once ProcessJobsAsync's factory
    /// callback has stored it.
    /// </summary>
    public async Task<bool> IsOurOrderAsync(int orderId)
        => await _jobs.Table.AnyAsync(j => j.OrderId == orderId);

    /// <summary>A webhook: queue it and try immediately with a short budget — the outbox task is the safety net.</summary>
    public async Task QueueAsync(string type, Order order)
    {
        // Nothing is queued while disconnected, so those events are never sent.
        if (!IsConnected)
            return;
        // The payload is serialized now, so later retries send the order as it was when queued.
        var item = new FenrilorOutboxItem
        {
            EventType = type,
            PayloadJson = JsonSerializer.Serialize(await OrderPayloadAsync(order)),
            CreatedOnUtc = DateTime.UtcNow,
        };
        // The insert comes first so the row has the Id used as its event id.
        await _outbox.InsertAsync(item, false);
        try
        {
            // After two seconds the send is cancelled; the exception is swallowed below and the
            // row stays unsent for FlushOutboxAsync.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await FlushAsync(new[] { item }, cts.Token);
        }
        catch
        {
            // unsent rows are retried by the outbox task
        }
    }

    public async Task FlushOutboxAsync()
    {
        // Picks up to 100 of the oldest unsent rows with fewer than 50 attempts; once a row
        // reaches 50 attempts it is never selected again.
        var items = await _outbox.GetAllAsync(q => q.Where(x => x.SentOnUtc == null && x.Attempts < 50).OrderBy(x => x.Id).Take(100));
        if (items.Any())
            await FlushAsync(items, CancellationToken.None);
    }

    private async Task FlushAsync(IList<FenrilorOutboxItem> items, CancellationToken ct)
    {
        // Attempts are counted before sending, so a failed or timed-out send still counts.
        foreach (var item in items)
            item.Attempts++;
        // Each event id is the row Id as text, which is what the portal returns in accepted.
        var events = items.Select(x => new
        {
            id = x.Id.ToString(),
            type = x.EventType,
            order = JsonNode.Parse(x.PayloadJson),
        }).ToList();
        try
        {
            var resp = await CallAsync(HttpMethod.Post, "/api/nop/events", new { events }, ct);
            // Only ids the portal lists as accepted are marked sent; the rest stay queued for
            // retry.
            var accepted = (resp?["accepted"]?.AsArray() ?? new JsonArray()).Select(a => a?.GetValue<string>()).ToHashSet();
            foreach (var item in items.Where(x => accepted.Contains(x.Id.ToString())))
                item.SentOnUtc = DateTime.UtcNow;
        }
        finally
        {
            // Runs even when the call throws, so attempt counts and sent times are saved; the
            // exception still propagates to QueueAsync or SyncAsync.
            foreach (var item in items)
                await _outbox.UpdateAsync(item, false);
        }
    }

    /// <summary>Answer the portal's order jobs and run the cancellations.</summary>
    public async Task ProcessJobsAsync()
    {
        // One response carries both the job list and the cancel list.
        var jobs = await CallAsync(HttpMethod.Get, "/api/nop/jobs");

        foreach (var job in jobs?["jobs"]?.AsArray() ?? new JsonArray())
        {
            // Jobs with a missing or non-positive id are skipped without a reply.
            var jobId = job?["job_id"]?.GetValue<int>() ?? 0;
            if (jobId <= 0)
                continue;
            // A stored record means the job was already handled, so the same order id and its
            // current paid state are reported instead of creating another order.
            if ((await _jobs.Table.FirstOrDefaultAsync(j => j.JobId == jobId)) is { } record)
            {
                /// <summary>
                /// paid is false when the recorded order no longer exists.
                /// </summary>
                var paid = await _orderService.GetOrderByIdAsync(record.OrderId) is { } order
                    && order.PaymentStatus == Nop.Core.Domain.Payments.PaymentStatus.Paid;
                await CallAsync(HttpMethod.Post, $"/api/nop/jobs/{jobId}", new { order_id = record.OrderId, paid });
                continue;
            }
            // A throwaway plan that carries only the job's discount fields; its id is 0 and it has
            // no products or intervals.
            var plan = new FenrilorPlan(0, null, new List<int>(), job?["discount_type"]?.GetValue<string>(),
                job?["discount_value"]?.GetValue<decimal?>(), new List<FenrilorInterval>());
            // Missing ids default to 0 and quantity to 1; the callback stores the job-to-order
            // record for the created order.
            var created = await _orderFactory.CreateAsync(job?["initial_order_id"]?.GetValue<int>() ?? 0,
                job?["initial_order_item_id"]?.GetValue<int>() ?? 0,
                job?["quantity"]?.GetValue<int>() ?? 1, plan,
                job?["note"]?.GetValue<string>() ?? "Fenrilor subscription",
                order => _jobs.InsertAsync(new FenrilorJobRecord
                {
                    JobId = jobId,
                    OrderId = order.Id,
                    CreatedOnUtc = DateTime.UtcNow,
                }, false));
            // Reports either the new order's id and paid state or the factory's error text.
            await CallAsync(HttpMethod.Post, $"/api/nop/jobs/{jobId}",
                created.Error is null
                    ? (object)new { order_id = created.Order!.Id, paid = created.Order.PaymentStatus == Nop.Core.Domain.Payments.PaymentStatus.Paid }
                    : new { error = created.Error });
        }

        // cancels: the order's own store cancels it when it can
        var cancelled = new List<string?>();
        // Cancel entries are order ids sent as strings.
        foreach (var entry in jobs?["cancel"]?.AsArray() ?? new JsonArray())
        {
            // Unparsable entries become 0 and skip the order lookup.
            var orderId = int.TryParse(entry?.GetValue<string>(), out var id) ? id : 0;
            var order = orderId > 0 ? await _orderService.GetOrderByIdAsync(orderId) : null;
            // Cancels only orders that exist and that the order processing service allows to be
            // cancelled.
            if (order is not null && _orderProcessingService.CanCancelOrder(order))
                await _orderProcessingService.CancelOrderAsync(order, true);
            // Every entry is reported back as done, whether or not an order was cancelled here.
            cancelled.Add(entry?.GetValue<string>());
        }
        // The acknowledgement is sent only when the portal asked for at least one cancel.
        if (cancelled.Any())
            await CallAsync(HttpMethod.Post, "/api/nop/cancels", new { done = cancelled });
    }

    /// <summary>Scheduled task + "close" reconciliation: catalog, config, outbox, jobs.</summary>
    public async Task SyncAsync()
    {
        if (!IsConnected)
            return;
        // Steps run in this order, and the first one that throws stops the rest.
        try
        {
            await SyncConfigAsync();
            await PushProductsAsync();
            await FlushOutboxAsync();
            await ProcessJobsAsync();
            // The pull time is set and the error cleared only after all four steps complete.
            _settings.LastPullUtc = DateTime.UtcNow;
            _settings.LastError = null;
        }
        catch (Exception ex)
        {
            // The message is cut to 500 characters; for example, an 800-character message keeps
            // its first 500.
            _settings.LastError = ex.Message.Length > 500 ? ex.Message[..500] : ex.Message;
            await _logger.WarningAsync("Fenrilor: sync failed: " + _settings.LastError, ex);
        }
        // Saved on both paths, so a success clears LastError and a failure keeps the new message.
        await _settingService.SaveSettingAsync(_settings);
    }
}
