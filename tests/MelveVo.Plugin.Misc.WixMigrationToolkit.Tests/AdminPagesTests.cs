/*
 * Drives the plugin's admin pages through the shared test host's HTTP client, much as a browser
 * would. It reads a page's form fields with regular expressions, changes some of them and posts
 * them back. It then checks both the HTML or JSON answer and what reached the store. Test data is
 * created directly through the plugin's services in a scope of the host, so the pages have
 * something to show without a Wix site, and settings are read back the same way after each post.
 * Redirects are not followed, so the tests can assert the redirect responses themselves.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Tests;

/// <summary>
/// Shares one HostFixture, and so one host and database, with the other test classes of the
/// collection; xUnit runs those classes one after another rather than in parallel.
/// </summary>
[Collection(HostCollection.Name)]
public class AdminPagesTests
{
    private readonly HostFixture _host;
    private readonly HttpClient _client;

    public AdminPagesTests(HostFixture host)
    {
        _host = host;
        _client = host.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
    }

    /// <summary>
    /// The values that a browser submits for the first form of a page
    /// </summary>
    private static Dictionary<string, string> ReadForm(string html)
    {
        // Inputs are read first, then selects and textareas, which overwrite an input of the same
        // name. An input without a name is left out, and so is a checkbox whose tag lacks
        // "checked", as a browser leaves out an unchecked box.
        var form = new Dictionary<string, string>();
        foreach (Match input in Regex.Matches(html, "<input[^>]*>"))
        {
            var name = Regex.Match(input.Value, "name=\"([^\"]+)\"").Groups[1].Value;
            var value = WebUtility.HtmlDecode(Regex.Match(input.Value, "value=\"([^\"]*)\"").Groups[1].Value);
            if (name.Length == 0 || input.Value.Contains("type=\"checkbox\"") && !input.Value.Contains("checked"))
                continue;
            // For a repeated name the first value stays unless a later one is "true". This handles
            // the pair that ASP.NET Core writes for a bool: a checkbox with value true and a
            // hidden input with value false. A checked box gives "true", while an unchecked box is
            // dropped and leaves the hidden "false".
            if (!form.ContainsKey(name) || value == "true")
                form[name] = value;
        }
        // The option may carry selected before or after its value. Only one alternative's group
        // matches and the other is empty, so joining both groups gives the value. A select with no
        // selected option posts an empty string.
        foreach (Match select in Regex.Matches(html, "<select[^>]*name=\"([^\"]+)\"[^>]*>(.*?)</select>", RegexOptions.Singleline))
            form[select.Groups[1].Value] = Regex.Match(select.Groups[2].Value, "<option[^>]*selected[^>]*value=\"([^\"]*)\"|<option[^>]*value=\"([^\"]*)\"[^>]*selected")
                is { Success: true } selected ? selected.Groups[1].Value + selected.Groups[2].Value : "";
        // Textarea content is trimmed, so leading or trailing white space in a stored value is not
        // posted back.
        foreach (Match area in Regex.Matches(html, "<textarea[^>]*name=\"([^\"]+)\"[^>]*>(.*?)</textarea>", RegexOptions.Singleline))
            form[area.Groups[1].Value] = WebUtility.HtmlDecode(area.Groups[2].Value.Trim());
        return form;
    }

    private async Task<JsonElement> PostJsonAsync(string url, Dictionary<string, string> form = null)
    {
        // A null form posts an empty body. The status is asserted before parsing, so a failed
        // request shows up as a wrong status rather than a JSON parse error.
        var response = await _client.PostAsync(url, new FormUrlEncodedContent(form ?? []));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    private async Task<WixMigrationSettings> LoadSettingsAsync()
    {
        // Each load uses a new scope, made after the request that saved the settings has finished.
        await using var scope = _host.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<ISettingService>().LoadSettingAsync<WixMigrationSettings>();
    }

    [Fact]
    public async Task SettingsPageRefusesAMalformedSiteIdAndSavesAndChecksAValidOne()
    {
        var page = await _client.GetStringAsync("/Admin/WixMigrationSettings/Configure");
        var form = ReadForm(page);
        // ReadForm collects no button elements, so the save button's name is added by hand.
        form["save"] = "";

        // A value that is not a site id is refused with the validation message and never reaches
        // the stored settings.
        form["SiteId"] = "not-a-site-id";
        form["ApiKey"] = "key";
        var refused = await (await _client.PostAsync("/Admin/WixMigrationSettings/Configure", new FormUrlEncodedContent(form))).Content.ReadAsStringAsync();
        Assert.Contains("Site ID has an invalid value.", refused);
        Assert.NotEqual("not-a-site-id", (await LoadSettingsAsync()).SiteId);

        // An upper-case GUID is accepted and stored in lower case, as the tuple comparison shows.
        // The values are saved even though the page then reports that it could not connect to the
        // Wix site.
        form["SiteId"] = "7F1C2D3E-0000-4000-8000-000000000002";
        form["OrderNumberPrefix"] = "WX-";
        var saved = await (await _client.PostAsync("/Admin/WixMigrationSettings/Configure", new FormUrlEncodedContent(form))).Content.ReadAsStringAsync();
        Assert.Contains("Could not connect to the Wix site", saved);
        var settings = await LoadSettingsAsync();
        Assert.Equal(("7f1c2d3e-0000-4000-8000-000000000002", "WX-"), (settings.SiteId, settings.OrderNumberPrefix));

        // Only ShowDebugInfo is posted to the settings action; its stored value is read through
        // the showDebugInfo member of the settings class.
        await _client.PostAsync("/Admin/WixMigrationSettings/Settings", new FormUrlEncodedContent(new Dictionary<string, string> { ["ShowDebugInfo"] = "true" }));
        Assert.True((await LoadSettingsAsync()).showDebugInfo);
        // Clearing and downloading the log file both answer with a redirect, which this client
        // does not follow.
        Assert.Equal(HttpStatusCode.Redirect, (await _client.PostAsync("/Admin/WixMigrationSettings/ClearLogFile", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Redirect, (await _client.GetAsync("/Admin/WixMigrationSettings/GetLogFile")).StatusCode);
    }

    [Fact]
    public async Task RunPagesShowARunAndItsActionsAnswer()
    {
        int runId;
        await using (var scope = _host.CreateScope())
        {
            var runService = scope.ServiceProvider.GetRequiredService<MigrationRunService>();
            // The run is created and marked completed directly through the service, so no Wix site
            // is needed. Its summary JSON holds its own id, so the download below can be compared
            // exactly.
            var run = await runService.CreateRunAsync(1, "site", null, MigrationRunMode.Import, [MigrationStepType.Categories], "{}", 1);
            run.Status = MigrationRunStatus.Completed;
            run.FinishedOnUtc = DateTime.UtcNow;
            run.SummaryJson = "{\"runId\":" + run.Id + "}";
            await runService.UpdateRunAsync(run);
            runId = run.Id;
        }

        Assert.Contains("Wix migration", await _client.GetStringAsync("/Admin/WixMigrationRun/Index"));
        // A page size of 100 keeps this run on the first page next to any runs that other tests
        // have left in the shared database.
        var list = await PostJsonAsync("/Admin/WixMigrationRun/RunList", new() { ["StoreId"] = "1", ["Page"] = "1", ["PageSize"] = "100" });
        Assert.Contains(list.GetProperty("Data").EnumerateArray(), run => run.GetProperty("Id").GetInt32() == runId);
        Assert.Contains($"Wix migration run {runId}", await _client.GetStringAsync($"/Admin/WixMigrationRun/View/{runId}"));
        Assert.Equal(runId, JsonDocument.Parse(await _client.GetStringAsync($"/Admin/WixMigrationRun/Status/{runId}")).RootElement.GetProperty("Id").GetInt32());
        Assert.Equal("{\"runId\":" + runId + "}", await _client.GetStringAsync($"/Admin/WixMigrationRun/DownloadSummary/{runId}"));

        // Against this completed run, and with little or no form data, each of these actions
        // answers with success false. PostJsonAsync still fails the test on any status other than
        // 200.
        Assert.False((await PostJsonAsync($"/Admin/WixMigrationRun/Pause/{runId}")).GetProperty("success").GetBoolean());
        Assert.False((await PostJsonAsync($"/Admin/WixMigrationRun/Cancel/{runId}")).GetProperty("success").GetBoolean());
        Assert.False((await PostJsonAsync($"/Admin/WixMigrationRun/Resume/{runId}")).GetProperty("success").GetBoolean());
        Assert.False((await PostJsonAsync("/Admin/WixMigrationRun/Preview")).GetProperty("success").GetBoolean());
        Assert.False((await PostJsonAsync("/Admin/WixMigrationRun/Start", new() { ["Steps"] = "3" })).GetProperty("success").GetBoolean());
        Assert.False((await PostJsonAsync($"/Admin/WixMigrationRun/Undo/{runId}")).GetProperty("success").GetBoolean());
        Assert.False((await PostJsonAsync("/Admin/WixMigrationRun/UndoAll")).GetProperty("success").GetBoolean());
        // ClearStore answers with a redirect to the run index instead of JSON.
        Assert.Equal("/Admin/WixMigrationRun", (await _client.PostAsync("/Admin/WixMigrationRun/ClearStore", null)).Headers.Location?.OriginalString);

        // Deleting the staged data and then the run both succeed, and afterwards the service finds
        // no run with that id.
        Assert.True((await PostJsonAsync($"/Admin/WixMigrationRun/DeleteStaging/{runId}")).GetProperty("success").GetBoolean());
        Assert.True((await PostJsonAsync($"/Admin/WixMigrationRun/Delete/{runId}")).GetProperty("success").GetBoolean());
        await using (var scope = _host.CreateScope())
            Assert.Null(await scope.ServiceProvider.GetRequiredService<MigrationRunService>().GetRunByIdAsync(runId));
    }

    [Fact]
    public async Task MapPageListsExportsAndDeletesMaps()
    {
        int firstId, secondId;
        await using (var scope = _host.CreateScope())
        {
            var mapService = scope.ServiceProvider.GetRequiredService<MigrationMapService>();
            // Two brand maps share run id 800 and keys containing "map-page", the two values the
            // search below filters on; so the total of 2 counts exactly these.
            await mapService.SaveAsync(1, WixEntityType.Brand, "brand:map-page-1", "Manufacturer", 5, 800);
            await mapService.SaveAsync(1, WixEntityType.Brand, "brand:map-page-2", "Manufacturer", 6, 800);
            firstId = (await mapService.GetAsync(1, "brand:map-page-1")).Id;
            secondId = (await mapService.GetAsync(1, "brand:map-page-2")).Id;
        }

        Assert.Equal(HttpStatusCode.OK, (await _client.GetAsync("/Admin/WixMigrationMap/List?runId=800")).StatusCode);
        var search = new Dictionary<string, string> { ["StoreId"] = "1", ["RunId"] = "800", ["SearchText"] = "map-page", ["Page"] = "1", ["PageSize"] = "10" };
        var list = await PostJsonAsync("/Admin/WixMigrationMap/MapList", search);
        Assert.Equal(2, list.GetProperty("RecordsTotal").GetInt32());
        Assert.Contains("brand:map-page-2", await (await _client.PostAsync("/Admin/WixMigrationMap/Export", new FormUrlEncodedContent(search))).Content.ReadAsStringAsync());

        // One map is deleted by id and the other through the selection endpoint, which takes the
        // ids as a form value. After both deletes, the same search counts none.
        await PostJsonAsync($"/Admin/WixMigrationMap/Delete/{firstId}");
        await PostJsonAsync("/Admin/WixMigrationMap/DeleteSelected", new() { ["selectedIds"] = secondId.ToString() });
        Assert.Equal(0, (await PostJsonAsync("/Admin/WixMigrationMap/MapList", search)).GetProperty("RecordsTotal").GetInt32());
    }
}
