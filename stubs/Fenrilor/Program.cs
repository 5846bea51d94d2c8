// Stand-in for the Fenrilor API server: a small working replacement, state in memory, that answers what
// the plugin's FenrilorApiClient sends. Signed calls are checked with FenrilorApiClient.Sign's canonical form.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Nop.Plugin.Misc.Fenrilor.Services;

namespace Fenrilor;

public record Plan(int Id, string Name, List<int> Products, string DiscountType, decimal DiscountValue, List<(string Unit, int Count)> Intervals);
public record Subscription(int Id, int OrderId, int OrderItemId, int ProductId, int Quantity, string Interval, string Email);
public record Job(int Id, Subscription Subscription, string DiscountType, decimal? DiscountValue, string Note)
{
    public JsonNode Answer { get; set; }
}

public class Shop
{
    public string Id, Secret, Email, Name;
    public JsonArray Products = new();
    public List<Plan> Plans = new();
    public List<Subscription> Subscriptions = new();
    public List<Job> Jobs = new();
    public List<string> Cancel = new();
    public Dictionary<string, JsonNode> Events = new();
}

public class Program
{
    private static readonly Dictionary<string, Shop> Shops = new();
    private static int _next;

    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();

        app.MapPost("/api/nop/register", async (HttpRequest request) =>
        {
            var body = JsonNode.Parse(await BodyAsync(request));
            var email = body?["email"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(email))
                return Results.BadRequest(new { error = "email is required" });
            lock (Shops)
            {
                var shop = new Shop { Id = "shop-" + ++_next, Secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant(), Email = email, Name = body?["store_name"]?.GetValue<string>() };
                Shops[shop.Id] = shop;
                return Results.Json(new { shop_id = shop.Id, secret = shop.Secret });
            }
        });

        app.MapGet("/api/nop/config", (HttpRequest request) => Signed(request, null, shop => Results.Json(new
        {
            plans = shop.Plans.Select(p => new
            {
                id = p.Id, name = p.Name, products = p.Products, discount_type = p.DiscountType, discount_value = p.DiscountValue,
                intervals = p.Intervals.Select(i => new { unit = i.Unit, count = i.Count, index = $"every-{i.Count}-{i.Unit}s" }),
            }),
            portal_url = $"{request.Scheme}://{request.Host}/portal/{Uri.EscapeDataString(shop.Id)}",
        })));

        app.MapPost("/api/nop/products", async (HttpRequest request) => Signed(request, await BodyAsync(request), (shop, body) =>
        {
            shop.Products = body["products"]!.AsArray();
            return Results.Json(new { received = shop.Products.Count });
        }));

        // each event kept once by id; the store's own order.placed starts a subscription for each subscribed item
        app.MapPost("/api/nop/events", async (HttpRequest request) => Signed(request, await BodyAsync(request), (shop, body) =>
        {
            var accepted = new List<string>();
            foreach (var e in body["events"]!.AsArray())
            {
                var id = e!["id"]!.GetValue<string>();
                accepted.Add(id);
                if (!shop.Events.TryAdd(id, e.DeepClone()) || e["type"]?.GetValue<string>() != "order.placed" || e["order"]!["fenrilor"]!.GetValue<bool>())
                    continue;
                var order = e["order"]!;
                foreach (var item in order["items"]!.AsArray().Where(i => i!["subscription"]?.GetValue<string>() is not null))
                    shop.Subscriptions.Add(new Subscription(shop.Subscriptions.Count + 1, order["id"]!.GetValue<int>(), item!["id"]!.GetValue<int>(),
                        item["product_id"]!.GetValue<int>(), item["quantity"]!.GetValue<int>(), item["subscription"]!.GetValue<string>(), order["email"]?.GetValue<string>()));
            }
            return Results.Json(new { accepted });
        }));

        app.MapGet("/api/nop/jobs", (HttpRequest request) => Signed(request, null, shop => Results.Json(new
        {
            jobs = shop.Jobs.Where(j => j.Answer is null).Select(j => new
            {
                job_id = j.Id, initial_order_id = j.Subscription.OrderId, initial_order_item_id = j.Subscription.OrderItemId,
                quantity = j.Subscription.Quantity, discount_type = j.DiscountType, discount_value = j.DiscountValue, note = j.Note,
            }),
            cancel = shop.Cancel,
        })));

        app.MapPost("/api/nop/jobs/{id:int}", async (HttpRequest request, int id) => Signed(request, await BodyAsync(request), (shop, body) =>
        {
            if (shop.Jobs.FirstOrDefault(j => j.Id == id) is not { } job)
                return Results.NotFound(new { error = "no such job" });
            job.Answer = body;
            return Results.Json(new { ok = true });
        }));

        app.MapPost("/api/nop/cancels", async (HttpRequest request) => Signed(request, await BodyAsync(request), (shop, body) =>
        {
            var done = body["done"]!.AsArray().Select(d => d?.GetValue<string>()).ToHashSet();
            shop.Cancel.RemoveAll(done.Contains);
            return Results.Json(new { ok = true });
        }));

        app.MapGet("/api/nop/app", (HttpRequest request) => App(request, shop => Results.Content(Dashboard(shop, request.QueryString.Value, null), "text/html")));

        app.MapPost("/api/nop/app/{form}", (HttpRequest request, string form) => App(request, shop =>
        {
            var f = request.Form;
            var error = form switch { "plan" => AddPlan(shop, f), "deliver" => Deliver(shop, f), "cancel" => AskCancel(shop, f), _ => "unknown form" };
            return error is null
                ? Results.Redirect("/api/nop/app" + request.QueryString.Value)
                : Results.Content(Dashboard(shop, request.QueryString.Value, error), "text/html", null, 400);
        }));

        app.MapGet("/portal/{shopId}", (string shopId) => Shops.TryGetValue(shopId, out var shop)
            ? Results.Content($"<h1>{E(shop.Name)}: your subscriptions</h1><ul>{string.Concat(shop.Subscriptions.Select(s =>
                $"<li>Subscription #{s.Id}: product {s.ProductId} × {s.Quantity}, {s.Interval} (first order #{s.OrderId})</li>"))}</ul>", "text/html")
            : Results.NotFound());
        return app;
    }

    private static string E(object value) => WebUtility.HtmlEncode(value?.ToString());

    private static async Task<string> BodyAsync(HttpRequest request) => await new StreamReader(request.Body).ReadToEndAsync();

    private static IResult Signed(HttpRequest request, string body, Func<Shop, JsonNode, IResult> handle)
    {
        var h = request.Headers;
        if (!Shops.TryGetValue(h["X-Fenrilor-Shop"].ToString(), out var shop) || !long.TryParse(h["X-Fenrilor-Timestamp"], out var ts)
            || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - ts) > 300
            || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(h["X-Fenrilor-Signature"].ToString()),
                Encoding.UTF8.GetBytes(FenrilorApiClient.Sign(shop.Secret, ts.ToString(), request.Method, request.Path, body ?? string.Empty))))
            return Results.Json(new { error = "bad signature" }, statusCode: 401);
        lock (shop)
            return handle(shop, string.IsNullOrEmpty(body) ? null : JsonNode.Parse(body));
    }

    private static IResult Signed(HttpRequest request, string body, Func<Shop, IResult> handle) => Signed(request, body, (shop, _) => handle(shop));

    /// <summary>The dashboard and its forms: shop, ts and sig as FenrilorApiClient.AppLink makes them (an hour long).</summary>
    private static IResult App(HttpRequest request, Func<Shop, IResult> handle)
    {
        var q = request.Query;
        if (!Shops.TryGetValue(q["shop"].ToString(), out var shop) || !long.TryParse(q["ts"], out var ts)
            || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - ts) > 3600
            || Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(shop.Secret), Encoding.UTF8.GetBytes($"app\n{shop.Id}\n{ts}"))).ToLowerInvariant() != q["sig"])
            return Results.Content("This link is not valid.", "text/plain", null, 401);
        lock (shop)
            return handle(shop);
    }

    /// <summary>A plan: name, product ids, percent|fixed discount and intervals such as "4 weeks, 1 month".</summary>
    private static string AddPlan(Shop shop, IFormCollection f)
    {
        var products = f["products"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(p => int.TryParse(p, out var id) ? id : 0).Where(id => id > 0).ToList();
        if (!products.Any())
            return "a plan needs at least one product";
        var intervals = new List<(string, int)>();
        foreach (var text in f["intervals"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var unit = parts.Length == 2 ? parts[1].TrimEnd('s') : null;
            if (!int.TryParse(parts[0], out var count) || count < 1 || unit is not ("day" or "week" or "month" or "year"))
                return $"unknown interval \"{text}\": use a count and day, week, month or year";
            intervals.Add((unit, count));
        }
        var type = f["discount_type"] == "fixed" ? "fixed" : "percent";
        shop.Plans.Add(new Plan(shop.Plans.Count + 1, f["name"], products, type, decimal.TryParse(f["discount_value"], System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0, intervals));
        return null;
    }

    /// <summary>Deliver now: a new job from the subscription's first order and item, at its plan's discount.</summary>
    private static string Deliver(Shop shop, IFormCollection f)
    {
        if (shop.Subscriptions.FirstOrDefault(s => s.Id.ToString() == f["subscription"]) is not { } sub)
            return "no such subscription";
        var plan = shop.Plans.FirstOrDefault(p => p.Products.Contains(sub.ProductId));
        shop.Jobs.Add(new Job(shop.Jobs.Count + 1, sub, plan?.DiscountType, plan?.DiscountValue, $"Fenrilor subscription #{sub.Id}: delivery {shop.Jobs.Count(j => j.Subscription == sub) + 1}"));
        return null;
    }

    private static string AskCancel(Shop shop, IFormCollection f)
    {
        if (!int.TryParse(f["order_id"], out var orderId))
            return "an order id is needed";
        shop.Cancel.Add(orderId.ToString());
        return null;
    }

    private static string Dashboard(Shop shop, string query, string error)
    {
        string Form(string name, string fields, string button) => $"<form method=\"post\" action=\"/api/nop/app/{name}{E(query)}\">{fields}<button type=\"submit\">{button}</button></form>";
        var html = new StringBuilder($"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Fenrilor</title></head><body><h1>Fenrilor: {E(shop.Name)} ({E(shop.Id)})</h1>");
        if (error is not null)
            html.Append($"<p class=\"error\">{E(error)}</p>");
        html.Append("<h2>Products</h2><ul>");
        foreach (var p in shop.Products)
            html.Append($"<li>#{p!["id"]} {E(p["name"])} ({E(p["sku"])}) {p["price"]}{(p["published"]!.GetValue<bool>() ? "" : " unpublished")}</li>");
        html.Append("</ul><h2>Plans</h2><ul>");
        foreach (var p in shop.Plans)
            html.Append($"<li>{E(p.Name)}: products {string.Join(", ", p.Products)}, {p.DiscountValue} {p.DiscountType}, every {string.Join(" / ", p.Intervals.Select(i => $"{i.Count} {i.Unit}s"))}</li>");
        html.Append("</ul>").Append(Form("plan", "<input name=\"name\" placeholder=\"name\"> <input name=\"products\" placeholder=\"product ids: 1,2\"> <select name=\"discount_type\"><option>percent</option><option>fixed</option></select> <input name=\"discount_value\" placeholder=\"10\"> <input name=\"intervals\" placeholder=\"4 weeks, 1 month\"> ", "Add plan"));
        html.Append("<h2>Subscriptions</h2><ul>");
        foreach (var s in shop.Subscriptions)
            html.Append($"<li>#{s.Id}: order #{s.OrderId}, product {s.ProductId} × {s.Quantity}, {E(s.Interval)}, {E(s.Email)} ").Append(Form("deliver", $"<input type=\"hidden\" name=\"subscription\" value=\"{s.Id}\">", "Deliver now")).Append("</li>");
        html.Append("</ul><h2>Jobs</h2><ul>");
        foreach (var j in shop.Jobs)
            html.Append($"<li>Job #{j.Id}: subscription #{j.Subscription.Id}, {E(j.Note)}: {E(j.Answer?.ToJsonString() ?? "waiting")}</li>");
        html.Append($"</ul><h2>Cancellations asked</h2><p>{string.Join(", ", shop.Cancel)}</p>").Append(Form("cancel", "<input name=\"order_id\" placeholder=\"order id\"> ", "Ask to cancel"));
        html.Append("<h2>Events</h2><ul>");
        foreach (var (id, e) in shop.Events)
            html.Append($"<li>{E(id)}: {E(e!["type"])} order #{e["order"]?["id"]}{(e["order"]?["fenrilor"]?.GetValue<bool>() == true ? " (repeat)" : "")}</li>");
        return html.Append("</ul></body></html>").ToString();
    }
}
