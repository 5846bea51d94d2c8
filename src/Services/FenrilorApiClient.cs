using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Nop.Plugin.Misc.Fenrilor.Services;

/// <summary>
/// HTTP client for the nop API. Requests are signed as
/// HMAC-SHA256(secret, "timestamp\nmethod\npath\nsha256(body)").
/// </summary>
public class FenrilorApiClient
{
    private readonly HttpClient _http;

    public FenrilorApiClient(HttpClient http)
    {
        _http = http;
        // The timeout and user agent are set on the injected client; HttpClient throws if these
        // are changed after it has sent a request.
        _http.Timeout = TimeSpan.FromSeconds(20);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"Fenrilor-nopCommerce/{FenrilorDefaults.PluginVersion}");
    }

    private static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();

    /// <summary>
    /// Signature over the canonical string. The body is the raw serialized payload; the
    /// timestamp is in seconds.
    /// </summary>
    public static string Sign(string secret, string timestamp, string method, string path, string body)
    {
        // A null body is hashed as the empty string, so bodyless calls sign the SHA-256 of no
        // bytes. The hash is lowercase hex, 64 characters.
        var bodyHash = Hex(SHA256.HashData(Encoding.UTF8.GetBytes(body ?? string.Empty)));
        // Example: "<ts>\nPOST\n/api/nop/orders\n<64 hex>", with the method in upper case and the
        // path without its query.
        var canonical = $"{timestamp}\n{method}\n{path}\n{bodyHash}";
        using var h = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        // The result is lowercase hex: 32 HMAC bytes give 64 characters.
        return Hex(h.ComputeHash(Encoding.UTF8.GetBytes(canonical)));
    }

    /// <summary>
    /// Signed link to the app screen.
    /// </summary>
    public static string AppLink(string baseUrl, string shopId, string secret)
    {
        var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        using var h = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        // This canonical form ("app", shop id, timestamp) differs from Sign's, so an app-link
        // signature and a request signature are not interchangeable.
        var sig = Hex(h.ComputeHash(Encoding.UTF8.GetBytes($"app\n{shopId}\n{ts}")));
        // The shop id is escaped in the URL but signed unescaped.
        return $"{baseUrl.TrimEnd('/')}/api/nop/app?shop={Uri.EscapeDataString(shopId)}&ts={ts}&sig={sig}";
    }

    /// <summary>
    /// First call of a fresh plugin: announce the store, get the shop id + signing secret back.
    /// Unsigned (POST /api/nop/register).
    /// </summary>
    public async Task<JsonNode> RegisterAsync(string baseUrl, object body, CancellationToken ct = default)
    {
        var json = JsonSerializer.Serialize(body);

        // TrimEnd lets a base URL with or without a trailing slash produce a single slash before
        // the path.
        using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl.TrimEnd('/') + "/api/nop/register");
        req.Content = new StringContent(json, Encoding.UTF8, "application/json");

        using var res = await _http.SendAsync(req, ct);
        var content = await res.Content.ReadAsStringAsync(ct);
        if (!res.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"fenrilor.dev answered {(int)res.StatusCode}: {content}");
        }

        // A successful register answer must carry JSON; an empty body makes Parse throw.
        return JsonNode.Parse(content);
    }

    /// <summary>
    /// Signed API request. path carries the query string too; with body null no content is sent
    /// and the empty body is signed. Returns null for an empty success body (204-style).
    /// </summary>
    public async Task<JsonNode> SendAsync(string baseUrl, string shopId, string secret,
        HttpMethod method, string path, object body = null, CancellationToken ct = default)
    {
        var json = body == null ? string.Empty : JsonSerializer.Serialize(body);
        // Unix seconds as a decimal string; the same value goes into the header and the signature.
        var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();

        using var req = new HttpRequestMessage(method, baseUrl.TrimEnd('/') + path);
        req.Headers.Add("X-Fenrilor-Shop", shopId);
        req.Headers.Add("X-Fenrilor-Timestamp", ts);
        // Only the path before '?' is signed, e.g. "/api/nop/orders?since=5" signs
        // "/api/nop/orders".
        req.Headers.Add("X-Fenrilor-Signature", Sign(secret, ts, method.Method, path.Split('?')[0], json));
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (body != null)
        {
            // Content is attached only for a non-null body, matching the empty string that was
            // signed.
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        }

        using var res = await _http.SendAsync(req, ct);
        var content = await res.Content.ReadAsStringAsync(ct);
        if (!res.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"fenrilor.dev answered {(int)res.StatusCode}: {content}");
        }

        // Callers get null for an empty success body and must handle it.
        return string.IsNullOrEmpty(content) ? null : JsonNode.Parse(content);
    }
}
