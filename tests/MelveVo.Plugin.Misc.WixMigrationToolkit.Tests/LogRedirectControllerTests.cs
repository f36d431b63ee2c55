/*
 * Drives the plugin's admin log and redirect pages end to end by sending real HTTP requests
 * through the shared host fixture and reading back HTML or JSON. Rows are seeded and checked
 * through services resolved from short-lived scopes of the same host, so the pages and the test
 * see one database. The redirect test is one ordered sequence: create, list, test a path, edit,
 * then delete, with every later step reusing the id that the list returned.
 */
using System.Net;
using System.Text.Json;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Data;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Tests;

/// <summary>
/// The log and redirect admin pages, driven over HTTP through the host (which also compiles their views)
/// </summary>
[Collection(HostCollection.Name)]
public class LogRedirectControllerTests
{
    /// <summary>
    /// Shared by every test in the collection, so the database is shared too; assertions filter by
    /// run id or search text rather than expecting empty tables.
    /// </summary>
    private readonly HostFixture _host;

    public LogRedirectControllerTests(HostFixture host)
    {
        _host = host;
    }

    /// <summary>
    /// Fails the test through EnsureSuccessStatusCode on any non-2xx reply before parsing, so a
    /// broken endpoint shows up as an HTTP error rather than a JSON parse error.
    /// </summary>
    private static async Task<JsonElement> PostForJsonAsync(HttpClient client, string url, Dictionary<string, string> form)
    {
        var response = await client.PostAsync(url, new FormUrlEncodedContent(form));
        response.EnsureSuccessStatusCode();
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    [Fact]
    public async Task LogListOpensAndListsALogLineOfTheRun()
    {
        // The scope is disposed before the client is created, and the later requests filter on run
        // id 4242 to find this row.
        await using (var scope = _host.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IRepository<MigrationLog>>().InsertAsync(new MigrationLog
            {
                RunId = 4242,
                StepType = MigrationStepType.Categories,
                LogLevel = MigrationLogLevel.Warning,
                EntityType = WixEntityType.Category,
                SourceKey = "cat-1",
                Message = "Category without a name",
                CreatedOnUtc = DateTime.UtcNow
            });
        var client = _host.CreateClient();

        // The list page echoes the runId query value back into a form field, which the value
        // attribute check confirms.
        var page = await client.GetAsync("/Admin/WixMigrationLog/List?runId=4242");
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        Assert.Contains("value=\"4242\"", await page.Content.ReadAsStringAsync());

        // Both ends of the date range are sent as today's date in yyyy-MM-dd form.
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        var list = await PostForJsonAsync(client, "/Admin/WixMigrationLog/LogList", new()
        {
            ["RunId"] = "4242", ["CreatedFrom"] = today, ["CreatedTo"] = today, ["Page"] = "1", ["PageSize"] = "15"
        });
        // Assert.Single fails if any other log line with run 4242 also matches the filter.
        var line = Assert.Single(list.GetProperty("Data").EnumerateArray());
        Assert.Equal("Category without a name", line.GetProperty("Message").GetString());
        // The grid returns the level as its integer enum value, hence the cast.
        Assert.Equal((int)MigrationLogLevel.Warning, line.GetProperty("LogLevelId").GetInt32());
        Assert.Equal("cat-1", line.GetProperty("SourceKey").GetString());
    }

    [Fact]
    public async Task RedirectIsAddedFoundTestedEditedAndDeleted()
    {
        int storeId;
        // The form needs a real store id, taken from the current store.
        await using (var scope = _host.CreateScope())
            storeId = (await scope.ServiceProvider.GetRequiredService<IStoreContext>().GetCurrentStoreAsync()).Id;
        var client = _host.CreateClient();
        // Plain GETs first, so the list and create views must render before any data is posted.
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/Admin/WixMigrationRedirect/List")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/Admin/WixMigrationRedirect/Create")).StatusCode);

        // The source path is posted in mixed case, while the lookup below expects
        // "/old-shop/tea-pot", so the stored path comes back lower-cased.
        var added = await client.PostAsync("/Admin/WixMigrationRedirect/Create", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["StoreId"] = storeId.ToString(), ["SourcePath"] = "/old-shop/Tea-Pot", ["TargetUrl"] = "/tea-pot",
            ["StatusCode"] = "0", ["IsActive"] = "true"
        }));
        Assert.Contains("The redirect has been added.", await added.Content.ReadAsStringAsync());

        var list = await PostForJsonAsync(client, "/Admin/WixMigrationRedirect/RedirectList", new()
        {
            ["SearchText"] = "tea-pot", ["Page"] = "1", ["PageSize"] = "15"
        });
        // The search text can match other rows, so the predicate narrows to this source path and
        // Single fails on zero or several matches.
        var row = Assert.Single(list.GetProperty("Data").EnumerateArray(), item => item.GetProperty("SourcePath").GetString() == "/old-shop/tea-pot");
        var id = row.GetProperty("Id").GetInt32();
        // A redirect added through this form is listed with the Manual kind.
        Assert.Equal((int)RedirectKind.Manual, row.GetProperty("KindId").GetInt32());

        // The path is tested with a trailing slash and still resolves to this redirect's id and
        // target.
        var test = await PostForJsonAsync(client, "/Admin/WixMigrationRedirect/TestPath", new() { ["TestPath"] = "/old-shop/tea-pot/" });
        Assert.True(test.GetProperty("Found").GetBoolean());
        Assert.Equal("/tea-pot", test.GetProperty("TargetUrl").GetString());
        Assert.Equal(id, test.GetProperty("RedirectId").GetInt32());

        Assert.Contains("/old-shop/tea-pot", await client.GetStringAsync($"/Admin/WixMigrationRedirect/Edit/{id}"));
        // The edit repeats the whole form, including Id and StoreId, changing only the target and
        // the status code to 302.
        var edited = await client.PostAsync($"/Admin/WixMigrationRedirect/Edit/{id}", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["Id"] = id.ToString(), ["StoreId"] = storeId.ToString(), ["SourcePath"] = "/old-shop/tea-pot", ["TargetUrl"] = "/teapots",
            ["StatusCode"] = "302", ["IsActive"] = "true"
        }));
        Assert.Contains("The redirect has been updated.", await edited.Content.ReadAsStringAsync());
        // Checked through the service in a fresh scope, so the stored values are read rather than
        // the page text.
        await using (var scope = _host.CreateScope())
        {
            var redirect = await scope.ServiceProvider.GetRequiredService<MigrationRedirectService>().GetByIdAsync(id);
            Assert.Equal(("/teapots", 302), (redirect.TargetUrl, redirect.StatusCode));
        }

        // The id travels in the route, so the form body is empty.
        var deleted = await client.PostAsync($"/Admin/WixMigrationRedirect/Delete/{id}", new FormUrlEncodedContent([]));
        Assert.Contains("The redirect has been deleted.", await deleted.Content.ReadAsStringAsync());
        // After deletion GetByIdAsync returns null for the id.
        await using (var scope = _host.CreateScope())
            Assert.Null(await scope.ServiceProvider.GetRequiredService<MigrationRedirectService>().GetByIdAsync(id));
    }

    [Fact]
    public async Task RedirectWithoutSourcePathIsRefusedWithItsMessage()
    {
        var client = _host.CreateClient();

        // An empty source path is posted with a hard-coded store id of 1.
        var response = await client.PostAsync("/Admin/WixMigrationRedirect/Create", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["StoreId"] = "1", ["SourcePath"] = "", ["TargetUrl"] = "/somewhere", ["StatusCode"] = "0", ["IsActive"] = "true"
        }));

        // A refused form still answers 200, redisplaying the page with the validation message.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var html = await response.Content.ReadAsStringAsync();
        Assert.Contains("The source path is required.", html);
        Assert.DoesNotContain("The redirect has been added.", html);
        await using var scope = _host.CreateScope();
        // Confirms nothing was stored: no redirect found by "somewhere" targets "/somewhere".
        Assert.DoesNotContain(await scope.ServiceProvider.GetRequiredService<MigrationRedirectService>().SearchAsync(searchText: "somewhere"),
            redirect => redirect.TargetUrl == "/somewhere");
    }
}
