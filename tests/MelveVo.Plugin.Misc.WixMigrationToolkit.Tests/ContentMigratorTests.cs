/*
 * Runs real migrators against the shared test host, each through a MigratorHarness whose context
 * carries the store, run and step and whose settings each test adjusts. Source records arrive in
 * one of three ways: JSON staged under a key, a FakeReader that answers by collection name, or,
 * for site pages, sitemap text handed to a FakeDownloader. Each test then reads back what the step
 * wrote: the migration maps, the nop entities behind them and the redirect rows. Ids, names and
 * slugs carry a fresh random part, because every test writes into the same database.
 */
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs.Migrators;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Vendors;
using Nop.Data;
using Nop.Services.Blogs;
using Nop.Services.Catalog;
using Nop.Services.Seo;
using Nop.Services.Vendors;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Tests;

/// <summary>
/// The category, brand, blog, site page and redirect steps, loaded through their own code
/// </summary>
[Collection(HostCollection.Name)]
public class ContentMigratorTests
{
    private readonly HostFixture _host;

    public ContentMigratorTests(HostFixture host)
    {
        _host = host;
    }

    /// <summary>
    /// Ten hex digits of a new GUID, such as "3f9a0c1b2d". Keys, names and slugs built from it do
    /// not collide with those of other tests or earlier runs in the shared database.
    /// </summary>
    private static string NewId() => Guid.NewGuid().ToString("N")[..10];

    [Fact]
    public async Task CategoryMatchesAnExistingSlugThenSkipsUnchangedAndUpdatesChangedContent()
    {
        var id = NewId();
        var key = WixKey.For(WixKey.Category, "m" + id);
        // One live category owns the slug that the staged record will carry; a second one, marked
        // deleted, is what an old map for the same key points at.
        var existing = new Category { Name = "Existing", Published = true };
        var deleted = new Category { Name = "Deleted", Deleted = true };
        await using (var scope = _host.CreateScope())
        {
            await scope.ServiceProvider.GetRequiredService<ICategoryService>().InsertCategoryAsync(existing);
            await scope.ServiceProvider.GetRequiredService<ICategoryService>().InsertCategoryAsync(deleted);
            await scope.ServiceProvider.GetRequiredService<IUrlRecordService>().SaveSlugAsync(existing, "match-" + id, 0);
            //the category an earlier run created for the key has been deleted since
            await scope.ServiceProvider.GetRequiredService<MigrationMapService>().SaveAsync(1, WixEntityType.Category, key, nameof(Category), deleted.Id, 0, true);
        }

        // Each call builds a new harness, stages the same key with the given name and loads it, so
        // the three calls below are three successive runs over one source record.
        async Task<(MigrationStep Step, MigrationMap Map)> LoadAsync(string name)
        {
            await using var h = await MigratorHarness.CreateAsync(_host, MigrationStepType.Categories, settings =>
            {
                settings.MatchExistingCategoriesBySlug = true;
                settings.OverwriteExisting = true;
                settings.UpdateOnlyChanged = true;
            });
            await h.StageAsync(WixEntityType.Category, key, $$"""{"id":"m{{id}}","name":"{{name}}","slug":"match-{{id}}"}""");
            await h.LoadAsync(h.Create<CategoryMigrator>());
            return (h.Context.Step, await h.Get<MigrationMapService>().GetAsync(h.Context.StoreId, key));
        }

        var (matched, map) = await LoadAsync("Matched");
        // After the first run the map points at the category matched by slug, not at the deleted
        // one. The record counts as updated rather than succeeded, and the map says the plugin did
        // not create the entity.
        Assert.Equal((1, 0, existing.Id, false), (matched.Updated, matched.Succeeded, map.NopEntityId, map.CreatedByPlugin));

        // Loading the same content again with UpdateOnlyChanged on skips the record instead of
        // updating it.
        var (unchanged, _) = await LoadAsync("Matched");
        Assert.Equal((1, 0), (unchanged.Skipped, unchanged.Updated));

        // A new name changes the content, so the record is updated again and the map's content
        // hash differs from the first run's.
        var (changed, changedMap) = await LoadAsync("Renamed");
        Assert.Equal((0, 1), (changed.Skipped, changed.Updated));
        Assert.NotEqual(map.ContentHash, changedMap.ContentHash);
    }

    [Theory]
    [InlineData(BrandMode.Manufacturer)]
    [InlineData(BrandMode.Vendor)]
    public async Task BrandLoadsAsTheEntityOfTheBrandModeWithItsMap(BrandMode mode)
    {
        var id = NewId();
        var key = WixKey.For(WixMigrationDefaults.BrandKeyPrefix, "b" + id);
        // The same staged brand is loaded once per mode, and the map's entity name shows which nop
        // entity type was created.
        await using var h = await MigratorHarness.CreateAsync(_host, MigrationStepType.Brands, settings => settings.BrandMode = mode);
        await h.StageAsync(WixEntityType.Brand, key, $$"""{"id":"b{{id}}","name":"Acme {{id}}","slug":"acme-{{id}}"}""");

        await h.LoadAsync(h.Create<BrandMigrator>());

        var map = await h.Get<MigrationMapService>().GetAsync(h.Context.StoreId, key);
        Assert.Equal(("acme-" + id, true), (map.Slug, map.CreatedByPlugin));
        // The slug is stored as the active slug of the created entity, under the entity name that
        // the map holds.
        Assert.Equal("acme-" + id, await h.Get<IUrlRecordService>().GetActiveSlugAsync(map.NopEntityId, map.NopEntityName, 0));
        if (mode == BrandMode.Vendor)
        {
            Assert.Equal(nameof(Vendor), map.NopEntityName);
            var vendor = await h.Get<IVendorService>().GetVendorByIdAsync(map.NopEntityId);
            Assert.Equal("Acme " + id, vendor.Name);
            // The vendor gets an email address even though the staged brand has none.
            Assert.Contains("@", vendor.Email);
        }
        else
        {
            Assert.Equal(nameof(Manufacturer), map.NopEntityName);
            Assert.Equal("Acme " + id, (await h.Get<IManufacturerService>().GetManufacturerByIdAsync(map.NopEntityId)).Name);
        }
    }

    [Fact]
    public async Task BlogPostLoadsWithItsCommentTagRehostedImageAndMapsAndRedirectsFromItsWixPaths()
    {
        var id = NewId();
        // FakeReader answers each collection name with the JSON given for it. The post holds an
        // image node, a table with a header row, and a hashtag matching the tag's label, while the
        // comment targets the post by its id.
        var reader = new MigratorHarness.FakeReader(new()
        {
            ["blog_tags"] = $$"""[{"_id":"t{{id}}","label":"Summer{{id}}","slug":"summer-{{id}}","url":{"base":"https://shop.example.com","path":"/hashtags/summer-{{id}}"} }]""",
            ["blog_posts"] = $$"""
                [{"id":"p{{id}}","slug":"hello-{{id}}","title":"Hello {{id}}","firstPublishedDate":"2024-03-01T10:00:00Z",
                  "richContent":{"nodes":[{"type":"IMAGE","imageData":{"image":"img{{id}}.jpg"} },
                    {"type":"TABLE","headerRow":true,"rows":[{"cells":[{"nodes":[{"type":"TEXT","text":"Size"}]},{"nodes":[{"type":"TEXT","text":"Fit"}]}]},
                      {"cells":[{"nodes":[{"type":"TEXT","text":"S"}]},{"nodes":[{"type":"TEXT","text":"Slim"}]}]}]}]},
                  "hashtags":["#Summer{{id}}"],"url":{"base":"https://shop.example.com","path":"/post/hello-{{id}}"} }]
                """,
            ["comments"] = $$"""[{"_id":"m{{id}}","targetId":"p{{id}}","status":"APPROVED","commentText":"Nice post","nickname":"Ann"}]"""
        });
        await using var h = await MigratorHarness.CreateAsync(_host, MigrationStepType.Blogs, settings =>
        {
            settings.ImportBlogComments = true;
            settings.BlogCategoriesAsTags = true;
            settings.ImportDraftPosts = false;
            settings.SiteUrl = "https://shop.example.com";
            settings.ContentImagesMode = ContentImagesMode.Download;
        });
        // Draft posts are off, so the blog migrator has no draft data to read here.
        var blog = h.Create<BlogMigrator>(reader);

        // Extract reads through the reader into staging; the harness then loads what was staged.
        await blog.ExtractAsync(h.Context);
        await h.LoadAsync(blog);

        var maps = h.Get<MigrationMapService>();
        var postMap = await maps.GetAsync(h.Context.StoreId, WixKey.For("bpost", "p" + id));
        Assert.Equal(("BlogPost", "hello-" + id, "/post/hello-" + id), (postMap.NopEntityName, postMap.Slug, postMap.SourcePath));
        var post = await h.Get<IBlogService>().GetBlogPostByIdAsync(postMap.NopEntityId);
        Assert.Equal(("Hello " + id, "Summer" + id), (post.Title, post.Tags));
        // The bare image name becomes a full wixstatic media URL, and that URL keys the image map.
        // The map points at a nop picture, and the post body no longer names wixstatic.
        var image = await maps.GetAsync(h.Context.StoreId, WixKey.ForImage("https://static.wixstatic.com/media/img" + id + ".jpg"));
        Assert.Equal(NopEntityNames.Picture, image.NopEntityName);
        Assert.DoesNotContain("wixstatic", post.Body);
        // The header row is written with th cells and the other rows with td cells.
        Assert.Contains("<tr><th>Size</th><th>Fit</th></tr><tr><td>S</td><td>Slim</td></tr>", post.Body);
        var commentMap = await maps.GetAsync(h.Context.StoreId, WixKey.For("bcom", "m" + id));
        // The comment's map records the post as its parent, matching the comment's own BlogPostId.
        Assert.Equal(post.Id, commentMap.ParentNopEntityId);
        Assert.Equal(post.Id, (await h.Get<IBlogService>().GetBlogCommentByIdAsync(commentMap.NopEntityId)).BlogPostId);
        var tagMap = await maps.GetAsync(h.Context.StoreId, WixKey.For("btag", "t" + id));
        // The tag map keeps the tag's slug and the path of its Wix URL, which the redirect step
        // reads below.
        Assert.Equal(("summer-" + id, "/hashtags/summer-" + id), (tagMap.Slug, tagMap.SourcePath));

        //the redirect step reads the post map by its entity name and the tag map by its target path
        await using var r = await MigratorHarness.CreateAsync(_host, MigrationStepType.Redirects, settings =>
        {
            settings.ImportRedirects = true;
            settings.MaterializeProductRedirects = false;
        });
        // Only the post-load pass runs here. It builds redirect rows from the maps saved above,
        // with product redirects turned off.
        await r.Create<RedirectMigrator>().PostLoadAsync(r.Context);
        var redirects = r.Get<IRepository<MigrationRedirect>>().Table;
        var postRedirect = redirects.Single(item => item.SourcePath == "/post/hello-" + id);
        // The post's Wix path leads to its slug at the site root, and the hashtag path leads to
        // the blog tag search for the tag's label.
        Assert.Equal(("/hello-" + id, "BlogPost", post.Id), (postRedirect.TargetUrl, postRedirect.NopEntityName, postRedirect.NopEntityId));
        Assert.Equal("/blog/search/Summer" + id, redirects.Single(item => item.SourcePath == "/hashtags/summer-" + id).TargetUrl);
    }

    [Fact]
    public async Task BlogExtractResumesTheDraftPostsAtTheirStoredCursor()
    {
        var reader = new MigratorHarness.FakeReader([]);
        await using var h = await MigratorHarness.CreateAsync(_host, MigrationStepType.Blogs, settings =>
        {
            settings.ImportDraftPosts = true;
            settings.ImportBlogComments = false;
        });
        (h.Context.Step.Status, h.Context.Step.Extracted, h.Context.Step.ExtractCursor) = (MigrationStepStatus.Extracting, 1, "drafts|next");

        await h.Create<BlogMigrator>(reader).ExtractAsync(h.Context);

        // There is exactly one read, the draft posts from cursor "next". Published posts are not
        // read again, and comments are off.
        Assert.Equal([("blog_draft_posts", "next")], reader.Reads);
    }

    [Fact]
    public async Task SitePagesOfTheSitemapBecomeRedirectsAndMapsAndThoseWithoutTargetAreReported()
    {
        var id = NewId();
        await using var h = await MigratorHarness.CreateAsync(_host, MigrationStepType.SitePages, settings =>
        {
            settings.MapPolicyPagesToNopTopics = false;
            settings.SiteUrl = "https://shop.example.com";
        });
        var shoes = new Category { Name = "Shoes", Published = true };
        await h.Get<ICategoryService>().InsertCategoryAsync(shoes);
        await h.Get<IUrlRecordService>().SaveSlugAsync(shoes, "shoes-" + id, 0);
        // The sitemap lists one page whose last path segment is the category's slug, and one page
        // that has no nop counterpart.
        var services = h.CreateServices();
        ((MigratorHarness.FakeDownloader)services.FileDownloader).Text = $$"""
            <urlset><url><loc>https://shop.example.com/shop/shoes-{{id}}</loc></url><url><loc>https://shop.example.com/about-{{id}}</loc></url></urlset>
            """;
        // The migrator is built with the harness's services object, whose downloader returns the
        // sitemap text set above.
        var migrator = ActivatorUtilities.CreateInstance<SitePageMigrator>(h.Services, services);

        await migrator.ExtractAsync(h.Context);
        await h.LoadAsync(migrator);

        var map = await h.Get<MigrationMapService>().GetAsync(h.Context.StoreId, WixKey.ForPage("/shop/shoes-" + id));
        // The shop page maps to the category through its slug and keeps its Wix path as the source
        // path.
        Assert.Equal((nameof(Category), shoes.Id, "shoes-" + id, "/shop/shoes-" + id), (map.NopEntityName, map.NopEntityId, map.Slug, map.SourcePath));
        var redirects = h.Get<IRepository<MigrationRedirect>>().Table;
        // Its redirect goes to the category's slug at the site root.
        Assert.Equal("/shoes-" + id, redirects.Single(item => item.SourcePath == "/shop/shoes-" + id).TargetUrl);

        //a page without a nop entity is found by its path through the target stored with its map
        var target = await h.Get<MigrationRedirectService>().FindByPathAsync(h.Context.StoreId, "/about-" + id);
        Assert.Equal(WixMigrationDefaults.DefaultAssetTarget, target?.path);
        //the post-load report lists the page that has no target
        var report = Assert.Single(await h.Get<MigrationLogService>().GetLastAsync(h.Context.Run.Id, 50), log => log.Details?.Contains("/about-" + id) == true);
        Assert.Equal(MigrationLogLevel.Warning, report.LogLevel);
        Assert.DoesNotContain("/shop/shoes-" + id, report.Details);
    }

    [Fact]
    public async Task WixRedirectIsExtractedAndLoadedAsARedirectRowWithItsMap()
    {
        var id = NewId();
        var reader = new MigratorHarness.FakeReader(new() { ["redirects"] = $$"""[{"id":"r{{id}}","fromUrl":"/old-{{id}}","toUrl":"/new-{{id}}"}]""" });
        await using var h = await MigratorHarness.CreateAsync(_host, MigrationStepType.Redirects, settings =>
        {
            settings.ImportWixRedirects = true;
            settings.ImportRedirects = false;
        });
        var migrator = h.Create<RedirectMigrator>(reader);
        await h.Get<MigrationRedirectService>().ClearCacheAsync();

        await migrator.ExtractAsync(h.Context);
        await h.LoadAsync(migrator);

        var map = await h.Get<MigrationMapService>().GetAsync(h.Context.StoreId, WixKey.For("redirect", "r" + id));
        // The Wix rule gets a map of its own, whose slug is the source path and which points at
        // the MigrationRedirect row. That row keeps both paths and is marked as a Wix redirect.
        Assert.Equal(("MigrationRedirect", "/old-" + id, true), (map.NopEntityName, map.Slug, map.CreatedByPlugin));
        var redirect = await h.Get<IRepository<MigrationRedirect>>().GetByIdAsync(map.NopEntityId);
        Assert.Equal(("/old-" + id, "/new-" + id, RedirectKind.WixRedirect), (redirect.SourcePath, redirect.TargetUrl, redirect.Kind));
    }
}
