/*
 * Unit tests for the plugin's pure helpers: request signing, the signed dashboard link, interval
 * parsing and discount pricing, plus one call to the shared API server that Store starts. The
 * signing tests pin or recompute HMAC-SHA256 hex digests, so any change to the canonical string or
 * its encoding makes them fail.
 */
using System.Security.Cryptography;
using System.Text;
using Nop.Plugin.Misc.Fenrilor.Services;
using Xunit;

namespace Fenrilor.Tests;

public class RulesTests
{
    [Fact]
    public void Sign_GivesTheHmacOfTheCanonicalString_WithAnEmptyBodyHashedAsNoBytes()
    {
        Assert.Equal("d7ed5ea40020ea2e1ceb4edf225c1975df0f02704ffb2d5d279f1096928b5a2f",
            FenrilorApiClient.Sign("secret", "1700000000", "POST", "/api/nop/events", "{\"a\":1}"));
        // An empty body and a null body must sign identically, so both calls are checked against
        // the same digest.
        const string empty = "2ec77e68f442055c4f14307bf7c1ffec7fd1c2fe7ab8fbec745c272f96dea4e7";
        Assert.Equal(empty, FenrilorApiClient.Sign("secret", "1700000000", "GET", "/api/nop/jobs", ""));
        Assert.Equal(empty, FenrilorApiClient.Sign("secret", "1700000000", "GET", "/api/nop/jobs", null));
    }

    [Fact]
    public async Task SendAsync_SignsThePathWithoutItsQuery_AndTheServerRefusesAWrongSecret()
    {
        var register = await Store.ApiClient.PostAsync(Store.Api + "/api/nop/register", new StringContent("{\"email\":\"a@b.c\"}"));
        var shop = System.Text.Json.Nodes.JsonNode.Parse(await register.Content.ReadAsStringAsync())!;
        var client = new FenrilorApiClient(new HttpClient());
        // The path carries a query string, and the API server still accepts the call, so the
        // signature matches what the server checks. A wrong secret must surface as an
        // InvalidOperationException whose message carries the 401 status.
        var config = await client.SendAsync(Store.Api, shop["shop_id"]!.ToString(), shop["secret"]!.ToString(), HttpMethod.Get, "/api/nop/config?since=5");
        Assert.NotNull(config!["portal_url"]);
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            client.SendAsync(Store.Api, shop["shop_id"]!.ToString(), "wrong", HttpMethod.Get, "/api/nop/config"));
        Assert.Contains("401", refused.Message);
    }

    [Fact]
    public void AppLink_IsSignedForTheUnescapedShopId_AndEscapesIt()
    {
        var link = new Uri(FenrilorApiClient.AppLink("http://api.test/", "a b&c", "secret"));
        var query = System.Web.HttpUtility.ParseQueryString(link.Query);
        Assert.Equal("/api/nop/app", link.AbsolutePath);
        Assert.Contains("shop=a%20b%26c", link.Query);
        // The expected signature is recomputed over "app", the raw shop id and the link's own ts,
        // joined by newlines. The shop id is therefore signed unescaped while the query carries it
        // escaped as a%20b%26c.
        var expected = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes("secret"), Encoding.UTF8.GetBytes($"app\na b&c\n{query["ts"]}")));
        Assert.Equal(expected.ToLowerInvariant(), query["sig"]);
    }

    /// <summary>
    /// A value is accepted either as a bare index or as an index in parentheses after a label, and
    /// a trailing space is dropped. A singular unit such as week, other text in parentheses, or an
    /// empty string gives null.
    /// </summary>
    [Theory]
    [InlineData("~4 weeks (every-4-weeks)", "every-4-weeks")]
    [InlineData("every-12-months ", "every-12-months")]
    [InlineData("every-1-week", null)]
    [InlineData("every-4-weeks (x)", null)]
    [InlineData("", null)]
    public void ParseInterval_TakesTheLabelOrTheBareIndex_WithAPluralUnit(string value, string expected)
        => Assert.Equal(expected, FenrilorService.ParseInterval(value));

    [Theory]
    [InlineData("percent", 20.0, 15.99)]
    [InlineData("percent", 12.5, 17.49)]
    [InlineData("fixed", 5.0, 14.99)]
    [InlineData("fixed", 25.0, 0.0)]
    [InlineData(null, null, 19.99)]
    public void Discounted_RoundsPercent_ClampsFixedAtZero_AndLeavesNoPlanAlone(string type, double? value, double expected)
    {
        // Worked values from 19.99: 20 percent gives 15.992, rounded to 15.99; 12.5 percent gives
        // 17.49125, rounded to 17.49; fixed 5 gives 14.99; fixed 25 would be -5.01 and is clamped
        // to 0; no plan keeps 19.99.
        var plan = type is null ? null : new FenrilorPlan(1, "p", new List<int>(), type, (decimal?)value, new List<FenrilorInterval>());
        Assert.Equal((decimal)expected, FenrilorService.Discounted(19.99m, plan));
    }
}
