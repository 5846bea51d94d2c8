/*
 * Test fixture that gives each test its own store web host on a throwaway SQLite file, beside one
 * API server started lazily for the whole run. It wraps the HTTP steps that tests repeat:
 * installing, pointing the plugin at an API base, connecting, posting configure and dashboard
 * forms, adding to the cart and checking out. The helpers build on each other, so ConnectWithPlan
 * runs Connect, which runs Install and SetApi before posting connect. Database reads go through a
 * fresh DI scope on every call.
 */
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Data;
using Nop.Plugin.Misc.Fenrilor;
using Nop.Services.Configuration;

namespace Fenrilor.Tests;

/// <summary>A fresh store (stubs/Nop.Web, own database) beside the one Fenrilor API server (stubs/Fenrilor) of the run.</summary>
public sealed class Store : IDisposable
{
    /// <summary>
    /// Tests use this as an API base URL where calls fail, to reach the error paths and outbox
    /// retries.
    /// </summary>
    public const string Down = "http://127.0.0.1:9";
    /// <summary>
    /// Built once per run on first use. Port 0 lets the OS pick a free port, StartAsync is waited
    /// on synchronously because Lazy needs a plain value, and the first bound URL becomes Api.
    /// </summary>
    private static readonly Lazy<string> ApiUrl = new(() =>
    {
        var api = Program.Build(["--urls", "http://127.0.0.1:0"]);
        api.StartAsync().GetAwaiter().GetResult();
        return api.Urls.First();
    });

    public static string Api => ApiUrl.Value;
    public static readonly HttpClient ApiClient = new();

    /// <summary>
    /// A unique temp file per Store keeps test databases apart; Dispose deletes it.
    /// </summary>
    private readonly string _db = Path.Combine(Path.GetTempPath(), $"fenrilor-{Guid.NewGuid():N}.db");
    private readonly WebApplicationFactory<Nop.Web.Program> _factory;
    public readonly HttpClient Client;

    public Store()
    {
        _factory = new WebApplicationFactory<Nop.Web.Program>().WithWebHostBuilder(b => b.UseSetting("ConnectionString", "Data Source=" + _db));
        Client = _factory.CreateClient();
    }

    /// <summary>
    /// Each call opens and disposes its own scope, so scoped services such as repositories are
    /// fresh. Results must be fully materialised before returning, which is why Rows calls ToList.
    /// </summary>
    public T Db<T>(Func<IServiceProvider, T> query)
    {
        using var scope = _factory.Services.CreateScope();
        return query(scope.ServiceProvider);
    }

    public List<T> Rows<T>() where T : Nop.Core.BaseEntity => Db(sp => sp.GetRequiredService<IRepository<T>>().Table.ToList());

    public FenrilorSettings Settings => Db(sp => (FenrilorSettings)sp.GetRequiredService<ISettingService>().LoadSetting(typeof(FenrilorSettings)));

    public Task<string> Get(string url) => Client.GetStringAsync(url);

    public async Task<string> Post(string url, params (string Name, string Value)[] form)
    {
        var response = await Client.PostAsync(url, new FormUrlEncodedContent(form.Select(f => KeyValuePair.Create(f.Name, f.Value))));
        return await response.Content.ReadAsStringAsync();
    }

    public Task Install() => Post("/Admin/Plugin/Install", ("systemName", "Misc.Fenrilor"));

    public Task SetApi(string url) => Post("/Admin/Setting", ("name", "fenrilorsettings.apibaseurl"), ("value", url));

    /// <summary>Posts the Configure form with the named submit button.</summary>
    public async Task<string> Configure(string button, params (string, string)[] fields)
    {
        // The antiforgery token is scraped from the rendered form; if the pattern does not match,
        // an empty token is posted.
        var token = Regex.Match(await Get("/Admin/Fenrilor/Configure"), "__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)").Groups[1].Value;
        // The submit button's name is posted with an empty value to choose the action, ahead of
        // the token and the fields.
        return await Post("/Admin/Fenrilor/Configure", [(button, ""), ("__RequestVerificationToken", token), .. fields]);
    }

    public async Task<string> Connect()
    {
        await Install();
        await SetApi(Api);
        return await Configure("connect", ("Email", "admin@yourstore.com"));
    }

    /// <summary>Connected, with a plan on products 1 and 3: 10 percent off, every 4 weeks or every week.</summary>
    public async Task ConnectWithPlan()
    {
        await Connect();
        // The plan is created on the API server through the dashboard, and the sync that follows
        // pulls it into the store's config.
        await Dashboard("plan", ("name", "Coffee club"), ("products", "1,3"), ("discount_type", "percent"), ("discount_value", "10"), ("intervals", "4 weeks, 1 week"));
        await Configure("sync");
    }

    /// <summary>Where Configure → Open leads.</summary>
    public async Task<string> OpenLink()
    {
        // A separate client without automatic redirects lets the Location header be read; the call
        // fails if the response carries no Location.
        using var client = _factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        return (await client.GetAsync("/Admin/FenrilorAdmin/Open")).Headers.Location!.ToString();
    }

    /// <summary>The dashboard, or one of its forms posted.</summary>
    public async Task<string> Dashboard(string form = null, params (string Name, string Value)[] fields)
    {
        var link = await OpenLink();
        // The signed query of the app link is kept and only the path gains the form name, so posts
        // carry the same signature. These requests go through ApiClient because the dashboard is
        // served by the API server.
        var response = form is null ? await ApiClient.GetAsync(link)
            : await ApiClient.PostAsync(link.Replace("/api/nop/app?", $"/api/nop/app/{form}?"), new FormUrlEncodedContent(fields.Select(f => KeyValuePair.Create(f.Name, f.Value))));
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Scrapes the first product_attribute_ input id from the product page; int.Parse throws when
    /// the page has none, such as for a product outside every plan.
    /// </summary>
    public async Task<int> MappingId(int productId)
        => int.Parse(Regex.Match(await Get($"/product/{productId}"), "name=\"product_attribute_(\\d+)\"").Groups[1].Value);

    /// <summary>Adds the product to the cart, with the interval when given.</summary>
    public async Task<string> AddToCart(int productId, string interval, int quantity = 1)
    {
        var fields = new List<(string, string)> { ("quantity", quantity.ToString()) };
        // A null interval posts no attribute, which makes a one-time purchase.
        if (interval is not null)
            fields.Add(($"product_attribute_{await MappingId(productId)}", interval));
        return await Post($"/product/{productId}", fields.ToArray());
    }

    public Task<string> Checkout() => Post("/cart/checkout");

    public void Dispose()
    {
        _factory.Dispose();
        // Pooled SQLite connections keep the file open, so the pools are cleared after the host is
        // disposed and before the file is deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        File.Delete(_db);
    }
}
