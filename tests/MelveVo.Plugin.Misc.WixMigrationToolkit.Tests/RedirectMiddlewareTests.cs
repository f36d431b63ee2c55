/*
 * Sends real requests through the test host to check how stored redirects answer. Exact paths
 * match regardless of case and trailing slash, and prefix matches carry the rest of the path. The
 * tests also cover query-string handling, the global switch, and the precedence of the host's own
 * routes and slugs. Redirect rows stay in the shared database, so each test uses its own source
 * paths, and any setting a test changes is restored in a finally block.
 */
using System.Net;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Seo;
using Nop.Data;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Tests;

[Collection(HostCollection.Name)]
public class RedirectMiddlewareTests
{
    private readonly HostFixture _host;
    /// <summary>
    /// The client does not follow redirects, so status codes and Location headers can be asserted.
    /// </summary>
    private readonly HttpClient _client;

    public RedirectMiddlewareTests(HostFixture host)
    {
        _host = host;
        _client = host.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
    }

    /// <summary>
    /// Inserts an active manual redirect for store 1 in its own scope; the returned entity's Id is
    /// used to read the hit count back.
    /// </summary>
    private async Task<MigrationRedirect> AddRedirectAsync(string sourcePath, string targetUrl, bool matchPrefix = false, int statusCode = 301)
    {
        await using var scope = _host.CreateScope();
        var redirect = new MigrationRedirect
        {
            StoreId = 1, SourcePath = sourcePath, TargetUrl = targetUrl, MatchPrefix = matchPrefix, StatusCode = statusCode,
            IsActive = true, Kind = RedirectKind.Manual, CreatedOnUtc = DateTime.UtcNow
        };
        await scope.ServiceProvider.GetRequiredService<MigrationRedirectService>().InsertAsync(redirect);
        return redirect;
    }

    /// <summary>
    /// Loads, changes and saves the whole settings object in a new scope.
    /// </summary>
    private async Task SetAsync(Action<WixMigrationSettings> change)
    {
        await using var scope = _host.CreateScope();
        var settingService = scope.ServiceProvider.GetRequiredService<ISettingService>();
        var settings = await settingService.LoadSettingAsync<WixMigrationSettings>();
        change(settings);
        await settingService.SaveSettingAsync(settings);
    }

    [Fact]
    public async Task ExactPathAnswersWithItsTargetAndStatusAndCountsTheHit()
    {
        var redirect = await AddRedirectAsync("/old-about", "/about-us", statusCode: 302);

        // The request differs from the stored path in case and trailing slash and still matches;
        // the 302 comes back as Found.
        var response = await _client.GetAsync("/Old-About/");

        Assert.Equal(HttpStatusCode.Found, response.StatusCode);
        Assert.Equal("/about-us", response.Headers.Location?.OriginalString);
        await using var scope = _host.CreateScope();
        // A fresh scope reads the row, so the hit count is the stored value.
        Assert.Equal(1, (await scope.ServiceProvider.GetRequiredService<MigrationRedirectService>().GetByIdAsync(redirect.Id)).HitCount);
    }

    [Fact]
    public async Task PrefixRedirectCarriesTheRestOfThePath()
    {
        await AddRedirectAsync("/old-shop", "/shop", matchPrefix: true);

        // The part after the matched prefix is appended to the target, and the default status 301
        // applies.
        var response = await _client.GetAsync("/old-shop/mugs/blue");

        Assert.Equal(HttpStatusCode.MovedPermanently, response.StatusCode);
        Assert.Equal("/shop/mugs/blue", response.Headers.Location?.OriginalString);
    }

    [Fact]
    public async Task QueryStringIsKeptOnlyWhenTheSettingSaysSoAndTrackingKeysAreDropped()
    {
        await AddRedirectAsync("/old-query", "/new-query");
        try
        {
            // The query string is carried over by default, but the gclid tracking key is dropped.
            var kept = await _client.GetAsync("/old-query?color=red&gclid=abc");
            Assert.Equal("/new-query?color=red", kept.Headers.Location?.OriginalString);

            await SetAsync(settings => settings.RedirectPreserveQueryString = false);
            var dropped = await _client.GetAsync("/old-query?color=red");
            Assert.Equal("/new-query", dropped.Headers.Location?.OriginalString);
        }
        finally
        {
            await SetAsync(settings => settings.RedirectPreserveQueryString = true);
        }
    }

    [Fact]
    public async Task NothingIsRedirectedWhenRedirectsAreDisabled()
    {
        await AddRedirectAsync("/old-disabled", "/elsewhere");
        await SetAsync(settings => settings.RedirectsEnabled = false);
        try
        {
            // With redirects off, the request falls through to the host, which has no page at that
            // path.
            Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("/old-disabled")).StatusCode);
        }
        finally
        {
            await SetAsync(settings => settings.RedirectsEnabled = true);
        }
    }

    [Fact]
    public async Task NopRoutesAndUnknownPathsReachTheHost()
    {
        await AddRedirectAsync("/cart", "/elsewhere");
        await AddRedirectAsync("/owned-by-nop", "/elsewhere");
        // An active slug makes this path the host's own.
        await using (var scope = _host.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IRepository<UrlRecord>>().InsertAsync(new UrlRecord
            {
                EntityId = 1, EntityName = "Product", Slug = "owned-by-nop", IsActive = true
            });

        // A stored redirect does not override the host's routes or slugs, and a path with no
        // redirect also reaches the host; each answers 404 here.
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("/cart")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("/owned-by-nop")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("/never-migrated-page")).StatusCode);
    }
}
