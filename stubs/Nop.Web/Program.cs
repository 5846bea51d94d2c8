// Stand-in for the nopCommerce store that hosts the Fenrilor plugin: it loads the plugin from
// Plugins/Misc.Fenrilor, registers the stand-in services, runs the schedule tasks and serves plain pages.
// Not nopCommerce's code.
using System.Reflection;
using System.Text.Json;
using FluentMigrator;
using FluentMigrator.Runner;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Plugins;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Data.Extensions;
using Nop.Services.Configuration;
using Nop.Services.Events;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.Web;

public record PluginDescriptor(string Group, string FriendlyName, string SystemName, string Version, string FileName, string Description)
{
    public Assembly Assembly { get; init; }
    public Type PluginType { get; init; }
}

public class Program
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var root = builder.Environment.ContentRootPath;
        Directory.CreateDirectory(Path.Combine(root, "App_Data"));
        builder.Configuration["ConnectionString"] ??= "Data Source=" + Path.Combine(root, "App_Data", "nop.db");
        var services = builder.Services;

        // the plugins: Plugins/*/plugin.json and the assembly its FileName names
        var plugins = Directory.GetFiles(Path.Combine(root, "Plugins"), "plugin.json", SearchOption.AllDirectories).Select(file =>
        {
            var descriptor = JsonSerializer.Deserialize<PluginDescriptor>(File.ReadAllText(file));
            var assembly = Assembly.Load(Path.GetFileNameWithoutExtension(descriptor.FileName));
            return descriptor with { Assembly = assembly, PluginType = assembly.GetTypes().First(t => typeof(IPlugin).IsAssignableFrom(t) && !t.IsAbstract) };
        }).ToList();
        services.AddSingleton<IList<PluginDescriptor>>(plugins);

        // the stand-in services, each for its interfaces
        var nop = typeof(BaseEntity).Assembly;
        // Every concrete class in the Nop.Services namespaces and the routing namespace is
        // registered here by reflection, scoped, under each of its own non-generic interfaces;
        // nopCommerce instead registers its services one by one in its startup classes.
        foreach (var type in nop.GetTypes().Where(t => t.IsClass && !t.IsAbstract && (t.Namespace?.StartsWith("Nop.Services") == true || t.Namespace == "Nop.Web.Framework.Mvc.Routing")))
            foreach (var contract in type.GetInterfaces().Where(i => i.Assembly == nop && !i.IsGenericType))
                services.AddScoped(contract, type);
        services.AddScoped<NopDataConnection>();
        services.AddScoped(typeof(IRepository<>), typeof(EntityRepository<>));
        services.AddFluentMigratorCore().ConfigureRunner(r => r.AddSQLite().WithGlobalConnectionString(builder.Configuration["ConnectionString"]));
        services.AddHttpContextAccessor();
        var mvc = services.AddControllersWithViews().AddRazorRuntimeCompilation();

        var pluginTypes = plugins.SelectMany(p => p.Assembly.GetTypes()).Where(t => t.IsClass && !t.IsAbstract).ToList();
        foreach (var type in nop.GetTypes().Concat(pluginTypes).Where(t => typeof(ISettings).IsAssignableFrom(t) && t.IsClass))
            services.AddScoped(type, sp => sp.GetRequiredService<ISettingService>().LoadSetting(type));
        foreach (var plugin in plugins)
        {
            mvc.AddApplicationPart(plugin.Assembly);
            services.AddScoped(plugin.PluginType);
        }
        foreach (var type in pluginTypes)
        {
            foreach (var consumer in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
                services.AddScoped(consumer, type);
            if (typeof(IScheduleTask).IsAssignableFrom(type))
                services.AddScoped(type);
        }
        // Startups are looked for only among the plugins' types here, whereas nopCommerce finds
        // INopStartup implementations in all its loaded assemblies, its own included, before
        // ordering them by Order.
        var startups = pluginTypes.Where(typeof(INopStartup).IsAssignableFrom).Select(t => (INopStartup)Activator.CreateInstance(t)).OrderBy(s => s.Order).ToList();
        foreach (var startup in startups)
            startup.ConfigureServices(services, builder.Configuration);
        services.AddScoped<WidgetZones>();
        services.AddSingleton<ScheduleTaskRunner>();
        services.AddHostedService(sp => sp.GetRequiredService<ScheduleTaskRunner>());

        var app = builder.Build();
        using (var scope = app.Services.CreateScope())
        {
            scope.ServiceProvider.GetRequiredService<IMigrationRunner>().Up(new HostSchema());
            SeedAsync(scope.ServiceProvider, builder.Configuration["urls"]?.Split(';')[0] ?? "http://localhost:5000").GetAwaiter().GetResult();
        }
        app.UseRouting();
        foreach (var startup in startups)
            startup.Configure(app);
        foreach (var routes in pluginTypes.Where(typeof(IRouteProvider).IsAssignableFrom).Select(t => (IRouteProvider)Activator.CreateInstance(t)).OrderByDescending(r => r.Priority))
            routes.RegisterRoutes(app);
        app.MapControllerRoute("areaRoute", "{area:exists}/{controller}/{action}");
        app.MapControllers();
        return app;
    }

    /// <summary>First start: one store, USD, the admin customer with a billing address, three products.</summary>
    private static async Task SeedAsync(IServiceProvider services, string url)
    {
        var stores = services.GetRequiredService<IRepository<Store>>();
        // The store is seeded at once whenever the store table is empty, with no install step;
        // nopCommerce instead sends a site whose database is not yet installed to its installation
        // page.
        if (stores.Table.Any())
            return;
        await stores.InsertAsync(new Store { Name = "Your store name", Url = url.TrimEnd('/') + "/" });
        var usd = new Currency { Name = "US Dollar", CurrencyCode = "USD" };
        await services.GetRequiredService<IRepository<Currency>>().InsertAsync(usd);
        await services.GetRequiredService<ISettingService>().SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = usd.Id });
        var address = new Address { FirstName = "John", LastName = "Smith", Email = "admin@yourstore.com", PhoneNumber = "12345678", Address1 = "21 West 52nd Street", City = "New York" };
        await services.GetRequiredService<IRepository<Address>>().InsertAsync(address);
        await services.GetRequiredService<IRepository<Customer>>().InsertAsync(new Customer { Email = "admin@yourstore.com", Active = true, BillingAddressId = address.Id });
        var products = services.GetRequiredService<IRepository<Product>>();
        foreach (var (name, sku, price, stock) in new[] { ("Coffee beans 1 kg", "COF-1", 20m, 100), ("Green tea 250 g", "TEA-1", 8.5m, 100), ("Espresso cups", "CUP-2", 24m, 2) })
            await products.InsertAsync(new Product
            {
                Name = name, Sku = sku, Price = price, ProductCost = price / 2, Weight = 1, Published = true, IsShipEnabled = true,
                ManageInventoryMethodId = (int)ManageInventoryMethod.ManageStock, StockQuantity = stock
            });
    }
}

/// <summary>The store's own tables, made like the plugin's.</summary>
public class HostSchema : Migration
{
    public override void Up()
    {
        this.CreateTableIfNotExists<Setting>();
        this.CreateTableIfNotExists<LocaleStringResource>();
        this.CreateTableIfNotExists<ScheduleTask>();
        this.CreateTableIfNotExists<InstalledPlugin>();
        this.CreateTableIfNotExists<Log>();
        this.CreateTableIfNotExists<Store>();
        this.CreateTableIfNotExists<Currency>();
        this.CreateTableIfNotExists<Address>();
        this.CreateTableIfNotExists<Customer>();
        this.CreateTableIfNotExists<Product>();
        this.CreateTableIfNotExists<ProductAttribute>();
        this.CreateTableIfNotExists<ProductAttributeMapping>();
        this.CreateTableIfNotExists<ShoppingCartItem>();
        this.CreateTableIfNotExists<Order>();
        this.CreateTableIfNotExists<OrderItem>();
        this.CreateTableIfNotExists<OrderNote>();
    }

    public override void Down() { }
}

/// <summary>Runs each enabled schedule task when its Seconds have passed, in a scope of its own.</summary>
public class ScheduleTaskRunner : BackgroundService
{
    private readonly IServiceScopeFactory _scopes;

    public ScheduleTaskRunner(IServiceScopeFactory scopes) => _scopes = scopes;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            await RunDueTasksAsync(DateTime.UtcNow);
            await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
        }
    }

    public async Task RunDueTasksAsync(DateTime utcNow)
    {
        using var scope = _scopes.CreateScope();
        var tasks = scope.ServiceProvider.GetRequiredService<IRepository<ScheduleTask>>();
        foreach (var task in await tasks.GetAllAsync(q => q.Where(t => t.Enabled)))
        {
            if ((task.LastStartUtc ?? task.LastEnabledUtc ?? utcNow) > utcNow.AddSeconds(-task.Seconds))
                continue;
            task.LastStartUtc = utcNow;
            await tasks.UpdateAsync(task);
            using var taskScope = _scopes.CreateScope();
            try
            {
                await ((IScheduleTask)taskScope.ServiceProvider.GetRequiredService(Type.GetType(task.Type, true)!)).ExecuteAsync();
            }
            catch (Exception ex)
            {
                // A failing task is only logged as a warning here and stays enabled; nopCommerce's
                // runner logs an error and disables the task when its StopOnError flag is set.
                await scope.ServiceProvider.GetRequiredService<Nop.Services.Logging.ILogger>().WarningAsync($"Task {task.Name} failed: {ex.Message}", ex);
            }
        }
    }
}
