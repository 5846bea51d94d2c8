/*
 * End-to-end tests that drive a fresh store and the shared API server through the Store fixture.
 * They cover install and uninstall, connecting and syncing, storefront pricing, order webhooks
 * with their outbox, and repeat orders built from subscription deliveries. Each test creates and
 * disposes its own Store, so database rows never carry over between tests. Server-side changes are
 * made through Dashboard posts and reach the store only when a sync runs, either through
 * Configure("sync") or the scheduled task.
 */
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Data;
using Nop.Plugin.Misc.Fenrilor.Domain;
using Nop.Services.Configuration;
using Nop.Services.Security;
using Xunit;

namespace Fenrilor.Tests;

public class AdminTests
{
    [Fact]
    public async Task Install_MakesTablesSettingsWidgetTaskAndResources_OnceWhenInstalledTwice()
    {
        using var store = new Store();
        await store.Install();
        // The second install must add no duplicate widget name or schedule task; the Assert.Single
        // checks below would fail otherwise.
        await store.Install();
        Assert.Empty(store.Rows<FenrilorOutboxItem>());
        Assert.Empty(store.Rows<FenrilorJobRecord>());
        Assert.Equal("https://fenrilor.dev", store.Settings.ApiBaseUrl);
        // The default API base is set, and a null ShopId means no connection has been made yet.
        Assert.Null(store.Settings.ShopId);
        Assert.Single(store.Db(sp => sp.GetRequiredService<WidgetSettings>().ActiveWidgetSystemNames), "Misc.Fenrilor");
        var task = Assert.Single(store.Rows<ScheduleTask>());
        Assert.Equal(("Fenrilor: repeat orders", 120, true), (task.Name, task.Seconds, task.Enabled));
        Assert.Contains(store.Rows<LocaleStringResource>(), r => r.ResourceName == "Plugins.Misc.Fenrilor.SyncNow");
    }

    [Fact]
    public async Task Uninstall_RemovesWidgetTaskAttributeWithItsMappingsSettingsResourcesAndTables()
    {
        using var store = new Store();
        await store.ConnectWithPlan();
        Assert.NotEmpty(store.Rows<ProductAttributeMapping>());
        Assert.Contains("Install", await store.Post("/Admin/Plugin/Uninstall", ("systemName", "Misc.Fenrilor")));
        Assert.Empty(store.Rows<ProductAttribute>());
        Assert.Empty(store.Rows<ProductAttributeMapping>());
        Assert.Empty(store.Rows<ScheduleTask>());
        Assert.Empty(store.Rows<LocaleStringResource>());
        Assert.DoesNotContain("fenrilorsettings.", await store.Get("/Admin/Setting"));
        Assert.Empty(store.Db(sp => sp.GetRequiredService<WidgetSettings>().ActiveWidgetSystemNames));
        // Reading the outbox table throws once the table has been dropped, so ThrowsAny stands for
        // the table being gone.
        Assert.ThrowsAny<Exception>(() => store.Rows<FenrilorOutboxItem>());
    }

    [Fact]
    public async Task Connect_KeepsTheKeysPushesTheCatalogAndPullsTheConfig_ARefusedConnectStaysUnconnected()
    {
        using var store = new Store();
        await store.Install();
        await store.SetApi(Store.Api);
        // An empty email is answered with 400. The page shows the error and still offers the
        // connect button, meaning no connection was kept.
        var refused = await store.Configure("connect", ("Email", ""));
        Assert.Contains("notification error\">Could not connect to Fenrilor: fenrilor.dev answered 400", refused);
        Assert.Contains("name=\"connect\"", refused);

        Assert.Contains("Connected to Fenrilor.", await store.Connect());
        var settings = store.Settings;
        Assert.StartsWith("shop-", settings.ShopId);
        // The secret is kept encrypted: decrypted it has 64 characters, and the stored text must
        // not contain it in plain form.
        var secret = store.Db(sp => sp.GetRequiredService<IEncryptionService>().DecryptText(settings.SecretEncrypted));
        Assert.Equal(64, secret.Length);
        Assert.DoesNotContain(secret, settings.SecretEncrypted);
        Assert.Contains("\"plans\":[]", settings.ConfigJson);
        // A positive attribute id shows that connecting created the product attribute used for
        // intervals, and the dashboard listing a product by name and SKU shows the catalog was
        // pushed.
        Assert.True(settings.ProductAttributeId > 0);
        Assert.Contains("Espresso cups (CUP-2)", await store.Dashboard());
    }

    [Fact]
    public async Task SyncNow_StoresAndShowsTheErrorWhenTheServerIsDown_ThenMapsANewPlansProductsOnly()
    {
        using var store = new Store();
        await store.Connect();
        // With the base set to Down the sync fails. The first word of LastError must then appear
        // in the error notification on the page.
        await store.SetApi(Store.Down);
        var failed = await store.Configure("sync");
        Assert.NotNull(store.Settings.LastError);
        Assert.Contains("notification error\">" + store.Settings.LastError.Split(' ')[0], failed);

        await store.SetApi(Store.Api);
        // The plan covers only product 2, so after the sync exactly one mapping exists, and it is
        // for that product; a successful sync also clears LastError.
        await store.Dashboard("plan", ("name", "Tea"), ("products", "2"), ("discount_type", "fixed"), ("discount_value", "1"), ("intervals", "1 month"));
        Assert.Contains("Synchronised with Fenrilor.", await store.Configure("sync"));
        Assert.Null(store.Settings.LastError);
        Assert.Equal(2, Assert.Single(store.Rows<ProductAttributeMapping>()).ProductId);
    }

    [Fact]
    public async Task Open_RedirectsToALinkTheServerAccepts_OrBackToConfigureWhenUnconnected()
    {
        using var store = new Store();
        await store.Install();
        // Without a connection, Open redirects back to the Configure page.
        Assert.Equal("/Admin/Fenrilor/Configure", await store.OpenLink());
        await store.Connect();
        // The API server must accept the redirect target as it is and show the shop id.
        var dashboard = await Store.ApiClient.GetAsync(await store.OpenLink());
        Assert.True(dashboard.IsSuccessStatusCode);
        Assert.Contains(store.Settings.ShopId, await dashboard.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task TheScheduledTask_RunsTheSyncWhenItsSecondsHavePassed()
    {
        using var store = new Store();
        await store.Connect();
        var runner = store.Db(sp => sp.GetRequiredService<Nop.Web.ScheduleTaskRunner>());
        // The task runs every 120 seconds: at +60 it is not due and LastPullUtc stays null after
        // connecting, while at +121 it is due and the sync sets LastPullUtc.
        await runner.RunDueTasksAsync(DateTime.UtcNow.AddSeconds(60));
        Assert.Null(store.Settings.LastPullUtc);
        await runner.RunDueTasksAsync(DateTime.UtcNow.AddSeconds(121));
        Assert.NotNull(store.Settings.LastPullUtc);
    }
}

public class StorefrontTests
{
    [Fact]
    public async Task ProductPage_ShowsTheBlockForAPlanProductOnly_AndNothingUnconnected()
    {
        using var store = new Store();
        await store.Install();
        // With the plugin installed but not connected, the product page has no subscription block.
        Assert.DoesNotContain("fenrilor-subscription", await store.Get("/product/1"));
        await store.ConnectWithPlan();
        var page = await store.Get("/product/1");
        Assert.Contains("Save 10% on every delivery", page);
        Assert.Contains("value=\"every-4-weeks\" /> Every 4 weeks", page);
        // A one-week interval renders as every-1-weeks, with the plural unit that ParseInterval
        // requires.
        Assert.Contains("value=\"every-1-weeks\" /> Every week", page);
        // Product 2 is outside the plan, so it gets no block.
        Assert.DoesNotContain("fenrilor-subscription", await store.Get("/product/2"));
    }

    [Fact]
    public async Task AccountPage_LinksToThePortal()
    {
        using var store = new Store();
        await store.Connect();
        Assert.Contains($"<a href=\"{Store.Api}/portal/{store.Settings.ShopId}\">My subscriptions</a>", await store.Get("/customer/info"));
    }

    [Fact]
    public async Task Cart_PricesAPlanIntervalAtTheDiscount_AndOneTimeOrStaleIntervalsAtTheRegularPrice()
    {
        using var store = new Store();
        await store.ConnectWithPlan();
        // Three cart lines at a regular price of 20.00: the plan interval is 10 percent off,
        // giving 18.00; no interval keeps 20.00; every-2-months is not one of the plan's
        // intervals, so it also keeps 20.00. The prices are matched in the order the lines were
        // added.
        await store.AddToCart(1, "every-4-weeks");
        await store.AddToCart(1, null);
        var cart = await store.AddToCart(1, "every-2-months");
        Assert.Equal(new[] { "18.00", "20.00", "20.00" },
            System.Text.RegularExpressions.Regex.Matches(cart, "unit-price\">([^<]+)").Select(m => m.Groups[1].Value));
    }

    [Fact]
    public async Task OrderWebhooks_AreSentAndMarked_AndRetriedByTheNextSyncWhenTheServerWasDown()
    {
        using var store = new Store();
        await store.ConnectWithPlan();
        await store.AddToCart(1, "every-4-weeks", 2);
        Assert.Contains("Order #1 placed.", await store.Checkout());
        // The placed and paid events go out while the server is up; after switching to Down, the
        // cancelled event stays unsent with one attempt.
        await store.Post("/Admin/Order/1/paid");
        await store.SetApi(Store.Down);
        await store.Post("/Admin/Order/1/cancel");
        var outbox = store.Rows<FenrilorOutboxItem>();
        Assert.Equal(new[] { "order.placed", "order.paid", "order.cancelled" }, outbox.Select(o => o.EventType));
        Assert.All(outbox.Take(2), o => Assert.NotNull(o.SentOnUtc));
        Assert.Equal((null, 1), (outbox[2].SentOnUtc, outbox[2].Attempts));

        await store.SetApi(Store.Api);
        // The sync retries pending outbox items, so all three end up sent and appear on the
        // dashboard.
        await store.Configure("sync");
        Assert.All(store.Rows<FenrilorOutboxItem>(), o => Assert.NotNull(o.SentOnUtc));
        var dashboard = await store.Dashboard();
        Assert.Contains("#1: order #1, product 1 × 2, every-4-weeks", dashboard);
        Assert.Contains("order.paid order #1", dashboard);
        Assert.Contains("order.cancelled order #1", dashboard);
    }
}

public class RepeatOrderTests
{
    [Fact]
    public async Task ADeliveredSubscription_BecomesARepeatOrderAtThePlansDiscount_AndIsAnswered()
    {
        using var store = new Store();
        await store.ConnectWithPlan();
        await store.AddToCart(1, "every-4-weeks", 2);
        await store.Checkout();
        // Delivering on the dashboard creates a job, and the sync turns that job into a repeat
        // order in the store.
        await store.Dashboard("deliver", ("subscription", "1"));
        await store.Configure("sync");

        var repeat = store.Rows<Order>()[1];
        // Two units at 18.00 give 36.00; the discount is 2 × (20.00 − 18.00) = 4.00.
        Assert.Equal(36.00m, repeat.OrderTotal);
        var item = Assert.Single(store.Rows<OrderItem>(), i => i.OrderId == repeat.Id);
        Assert.Equal((18.00m, 2, 4.00m), (item.UnitPriceInclTax, item.Quantity, item.DiscountAmountInclTax));
        // The repeat order gets its own billing address row, with the same last name as the
        // original.
        Assert.NotEqual(store.Rows<Order>()[0].BillingAddressId, repeat.BillingAddressId);
        Assert.Equal("Smith", store.Rows<Address>().Single(a => a.Id == repeat.BillingAddressId).LastName);
        // From 100 in stock (as the cancellation test shows), the checkout and the repeat order
        // each take 2, leaving 96.
        Assert.Equal(96, store.Rows<Product>()[0].StockQuantity);
        Assert.Equal("Fenrilor subscription #1: delivery 1", Assert.Single(store.Rows<OrderNote>()).Note);
        Assert.Equal(repeat.Id, Assert.Single(store.Rows<FenrilorJobRecord>()).OrderId);
        var dashboard = await store.Dashboard();
        // The answer to the job carries the new order id and paid false, shown with HTML-encoded
        // quotes.
        Assert.Contains($"delivery 1: {{&quot;order_id&quot;:{repeat.Id},&quot;paid&quot;:false}}", dashboard);
        Assert.Contains($"order.placed order #{repeat.Id} (repeat)", dashboard);
    }

    [Fact]
    public async Task ARepeatedJobIsAnsweredAgainWithoutASecondOrder_AndSkippedJobsAreAnsweredWithTheirReason()
    {
        using var store = new Store();
        await store.ConnectWithPlan();
        await store.AddToCart(1, "every-4-weeks");
        await store.AddToCart(3, "every-1-weeks", 2);
        await store.Checkout();
        // job 1 was answered before (its record is there) and comes again
        await store.Db(sp => sp.GetRequiredService<IRepository<FenrilorJobRecord>>().InsertAsync(new FenrilorJobRecord { JobId = 1, OrderId = 1 }));
        await store.Dashboard("deliver", ("subscription", "1"));
        // Subscription 2 is product 3 with a quantity of 2, which is expected to be refused for
        // lack of stock, so only the checkout order exists afterwards.
        await store.Dashboard("deliver", ("subscription", "2"));
        await store.Configure("sync");
        var dashboard = await store.Dashboard();
        Assert.Contains("delivery 1: {&quot;order_id&quot;:1,&quot;paid&quot;:false}", dashboard);
        Assert.Contains("{&quot;error&quot;:&quot;not enough stock of Espresso cups&quot;}", dashboard);
        Assert.Single(store.Rows<Order>());

        // After product 1 is unpublished, the next delivery is skipped, and the answer gives the
        // reason instead of placing an order.
        await store.Db(sp => sp.GetRequiredService<IRepository<Product>>().UpdateAsync(store.Rows<Product>()[0].With(p => p.Published = false)));
        await store.Dashboard("deliver", ("subscription", "1"));
        await store.Configure("sync");
        Assert.Contains("the product is no longer for sale in the store", await store.Dashboard());
        Assert.Single(store.Rows<Order>());
    }

    [Fact]
    public async Task RequestedCancellations_CancelTheOrder_AndEveryEntryIsReportedDone()
    {
        using var store = new Store();
        await store.ConnectWithPlan();
        await store.AddToCart(1, null);
        await store.Checkout();
        await store.Dashboard("cancel", ("order_id", "1"));
        // Order 99 does not exist; the cancellation list must still come back empty, so every
        // entry is reported done.
        await store.Dashboard("cancel", ("order_id", "99"));
        await store.Configure("sync");
        Assert.Equal(OrderStatus.Cancelled, store.Rows<Order>()[0].OrderStatus);
        // Cancelling the one-unit order returns its stock, bringing it back to 100.
        Assert.Equal(100, store.Rows<Product>()[0].StockQuantity);
        var dashboard = await store.Dashboard();
        Assert.Contains("order.cancelled order #1", dashboard);
        Assert.Contains("<h2>Cancellations asked</h2><p></p>", dashboard);
    }
}

static class Extensions
{
    /// <summary>
    /// Applies the change to the same instance and returns it, so an entity can be changed inside
    /// an expression such as the UpdateAsync argument.
    /// </summary>
    public static T With<T>(this T value, Action<T> change)
    {
        change(value);
        return value;
    }
}
