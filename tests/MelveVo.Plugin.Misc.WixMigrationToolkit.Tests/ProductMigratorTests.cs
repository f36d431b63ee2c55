/*
 * Runs the category, brand, product and inventory migrators against the shared test host through
 * MigratorHarness. Each catalog source is fed canned JSON through a fake reader keyed by resource
 * name. A harness holds one run and its context. ExtractAndLoadAsync swaps the context's current
 * step, so a test that interleaves steps keeps and restores the product step itself. Results are
 * read back through the migration map, which links each source key to the created entity, and
 * through the platform's catalog services, while unique ids per test keep slugs, SKUs and keys
 * from clashing in the shared database.
 */
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs.Migrators;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Media;
using Nop.Services.Seo;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Tests;

/// <summary>
/// The product step: extract through the V1 and V3 catalog sources after the category and brand steps, load into products,
/// attributes, combinations and pictures joined to their categories and brand, and the maps that the inventory and order steps read
/// </summary>
[Collection(HostCollection.Name)]
public class ProductMigratorTests
{
    private readonly HostFixture _host;

    public ProductMigratorTests(HostFixture host)
    {
        _host = host;
    }

    /// <summary>
    /// Takes the first ten hex digits of a dashless GUID, so each test's keys, slugs and SKUs
    /// differ from those of earlier tests that left rows in the same database.
    /// </summary>
    private static string NewId() => Guid.NewGuid().ToString("N")[..10];

    /// <summary>
    /// The counters belong to the context's current step, so callers must point it at the step they
    /// check. Updated and skipped default to zero, and any failure fails the test.
    /// </summary>
    private static void AssertLoaded(MigratorHarness h, int inserted, int updated = 0, int skipped = 0)
    {
        Assert.Equal(0, h.Context.Step.Failed);
        Assert.Equal((inserted, updated, skipped), (h.Context.Step.Succeeded, h.Context.Step.Updated, h.Context.Step.Skipped));
    }

    /// <summary>
    /// Leaves Context.Step on the given step of the same run; callers that continue with another
    /// step must put their own step back.
    /// </summary>
    private static async Task ExtractAndLoadAsync(MigratorHarness h, MigrationStepType stepType, EntityMigratorBase migrator)
    {
        h.Context.Step = await h.Get<MigrationRunService>().GetOrCreateStepAsync(h.Context.Run.Id, stepType);
        await migrator.ExtractAsync(h.Context);
        await h.LoadAsync(migrator);
    }

    [Fact]
    public async Task V1CatalogIsExtractedThroughItsSourceAndLoadsCategoriesBrandsAndProductsWithCombinationsThatInventoryAndOrdersFind()
    {
        var id = NewId();
        var pid = "p" + id;
        // Manufacturer brands, image download and colour squares for swatches shape what the
        // product load creates below.
        await using var h = await MigratorHarness.CreateAsync(_host, MigrationStepType.Products, settings =>
        {
            settings.BrandMode = BrandMode.Manufacturer;
            settings.DownloadImages = true;
            settings.UseColorSquaresForSwatches = true;
        });
        h.Context.Site = new WixSiteInfo { CatalogVersion = WixCatalogVersion.V1 };
        // The fake reader hands back the string stored under each key. category_items puts the Tee
        // into the Summer collection, while the Cap has no options or variants.
        h.Context.CatalogSource = new WixCatalogV1Source(new MigratorHarness.FakeReader(new()
        {
            ["collections"] = $$$"""
                [{"id":"c{{{id}}}","name":"Summer","slug":"summer-{{{id}}}","visible":false,"description":"Light",
                  "media":{"url":"https://static.wixstatic.com/media/sun{{{id}}}~mv2.jpg","altText":"Sun"},"tags":[{"type":"title","title":"Summer deals"}]}]
                """,
            ["category_items"] = $$$"""["{{{pid}}}"]""",
            ["products"] = $$$"""
            [{"id":"s{{{id}}}","name":"Cap","sku":"CAP-{{{id}}}","priceData":{"price":5}},
             {"id":"{{{pid}}}","name":"Tee","slug":"tee-{{{id}}}","sku":"TEE-{{{id}}}","brand":"Acme {{{id}}}","description":"<p>Soft</p>",
              "priceData":{"price":20},"hasMultipleVariants":true,
              "options":[{"optionType":"color","name":"Color","choices":[{"value":"#ff0000","description":"Red"},{"value":"#0000ff","description":"Blue"}]}],
              "variants":[{"id":"red","choices":{"Color":"Red"},"sku":"TEE-R","trackQuantity":true,"stockQuantity":3,"variant":{"priceData":{"price":22} } },
                          {"id":"blue","choices":{"Color":"Blue"},"sku":"TEE-B","variant":{"priceData":{"price":20} } }],
              "media":{"items":[{"id":"m1","image":{"url":"https://static.wixstatic.com/media/tee{{{id}}}~mv2.jpg"}}]}}]
            """
        }), null);
        // Kept because the category and brand steps below replace Context.Step.
        var productsStep = h.Context.Step;
        await ExtractAndLoadAsync(h, MigrationStepType.Categories, h.Create<CategoryMigrator>());
        var maps = h.Get<MigrationMapService>();
        var categoryMap = await maps.GetAsync(h.Context.StoreId, WixKey.For(WixKey.Category, "c" + id));
        // The collection's slug serves both as the map's slug and as the old source path.
        Assert.Equal(("summer-" + id, "/summer-" + id), (categoryMap.Slug, categoryMap.SourcePath));
        var category = await h.Get<ICategoryService>().GetCategoryByIdAsync(categoryMap.NopEntityId);
        // A hidden collection becomes an unpublished category, its title tag becomes the meta
        // title, and its plain description is wrapped in a paragraph.
        Assert.Equal((false, "Summer deals", "<p>Light</p>"), (category.Published, category.MetaTitle, category.Description));
        Assert.NotEqual(0, category.PictureId);

        h.Context.Step = productsStep;
        var migrator = h.Create<ProductMigrator>();
        // Products are extracted before the brand step because the V1 brand step reads its brands
        // from the staged products; loading waits until the brand map exists.
        await migrator.ExtractAsync(h.Context);

        //the brand step of a V1 catalog reads the brand of the staged products
        await ExtractAndLoadAsync(h, MigrationStepType.Brands, h.Create<BrandMigrator>());
        var brand = Assert.Single(await h.Get<MigrationStagingService>().GetAllAsync(h.Context.Run.Id, MigrationStepType.Brands, WixEntityType.Brand));
        Assert.Equal("Acme " + id, WixJson.Str(WixJson.Parse(brand.Json), "name"));

        h.Context.Step = productsStep;
        // Loading after the brand step lets the product find its manufacturer through the brand's
        // map.
        await h.LoadAsync(migrator);

        // Two inserts: the Tee and the Cap.
        AssertLoaded(h, inserted: 2);
        var map = await maps.GetAsync(h.Context.StoreId, WixKey.For(WixKey.Product, pid));
        Assert.Equal((nameof(Product), true, "tee-" + id), (map.NopEntityName, map.CreatedByPlugin, map.Slug));
        Assert.EndsWith("/tee-" + id, map.SourcePath);
        var product = await h.Get<IProductService>().GetProductByIdAsync(map.NopEntityId);
        // The product price comes out as 22, the red variant's price, not the base 20. Having
        // several variants makes stock managed by attribute combinations.
        Assert.Equal(("Tee", "TEE-" + id, 22m, true, ManageInventoryMethod.ManageStockByAttributes),
            (product.Name, product.Sku, product.Price, product.Published, product.ManageInventoryMethod));
        Assert.Equal("tee-" + id, await h.Get<IUrlRecordService>().GetActiveSlugAsync(product.Id, nameof(Product), 0));
        // The Bag lookup maps the source product id to its new path, for rewriting product links
        // inside rich content.
        Assert.Equal("/tee-" + id, ((IDictionary<string, string>)h.Context.Bag[RicosLinkKeys.ProductUrlLookupKey])[pid]);
        Assert.Single(await h.Get<IProductService>().GetProductPicturesByProductIdAsync(product.Id));
        Assert.Equal(category.Id, Assert.Single(await h.Get<ICategoryService>().GetProductCategoriesByProductIdAsync(product.Id)).CategoryId);
        // The product's single manufacturer is the entity mapped for the staged brand's key.
        Assert.Equal(await maps.GetNopIdAsync(h.Context.StoreId, WixKey.StagingKey(brand.SourceKey)),
            Assert.Single(await h.Get<IManufacturerService>().GetProductManufacturersByProductIdAsync(product.Id)).ManufacturerId);

        //a product without variants is mapped as its own default variant
        var cap = await maps.GetAsync(h.Context.StoreId, WixKey.ForVariant("s" + id, "s" + id));
        // The default variant's map points at the product itself rather than a combination, and
        // the product carries the source SKU.
        Assert.Equal((nameof(Product), "CAP-" + id), (cap.NopEntityName, (await h.Get<IProductService>().GetProductByIdAsync(cap.NopEntityId)).Sku));

        var attributes = h.Get<IProductAttributeService>();
        var mapping = Assert.Single(await attributes.GetProductAttributeMappingsByProductIdAsync(product.Id));
        // A color option becomes colour squares, one value per choice in source order, with each
        // choice's hex value as its RGB.
        Assert.Equal(AttributeControlType.ColorSquares, mapping.AttributeControlType);
        Assert.Equal(["#ff0000", "#0000ff"], (await attributes.GetProductAttributeValuesAsync(mapping.Id)).Select(value => value.ColorSquaresRgb));

        //orders find the variant's combination, with the product as its parent
        var red = await maps.GetAsync(h.Context.StoreId, WixKey.ForVariant(pid, "red"));
        Assert.Equal((nameof(ProductAttributeCombination), product.Id), (red.NopEntityName, red.ParentNopEntityId));
        var combination = await attributes.GetProductAttributeCombinationByIdAsync(red.NopEntityId);
        // The red combination keeps its own SKU and its tracked stock of 3. Its 22 equals the
        // product price, so no price override is stored.
        Assert.Equal(("TEE-R", 3, null), (combination.Sku, combination.StockQuantity, combination.OverriddenPrice));
        // The combination's attribute XML resolves back to the option and choice names.
        Assert.Equal("Color: Red", await h.Get<IProductAttributeFormatter>().FormatAttributesAsync(product, combination.AttributesXml));

        //inventory read through the V1 source reaches the combinations through their maps: the tracked one's quantity, the other's stock state
        await using var inventory = await MigratorHarness.CreateAsync(_host, MigrationStepType.Inventory);
        inventory.Context.Site = h.Context.Site;
        // Red now reports 7 units; blue is untracked and out of stock.
        inventory.Context.CatalogSource = new WixCatalogV1Source(new MigratorHarness.FakeReader(new() { ["inventory"] = $$$"""
            [{"productId":"{{{pid}}}","inStock":true,"variants":[{"variantId":"red","quantity":7},{"variantId":"blue","trackQuantity":false,"inStock":false}]}]
            """ }), null);
        var inventoryMigrator = inventory.Create<InventoryMigrator>();
        await inventoryMigrator.ExtractAsync(inventory.Context);
        await inventory.LoadAsync(inventoryMigrator);
        var blue = await maps.GetAsync(h.Context.StoreId, WixKey.ForVariant(pid, "blue"));
        var blueCombination = await attributes.GetProductAttributeCombinationByIdAsync(blue.NopEntityId);
        // Red's stock becomes 7. Blue does not allow out-of-stock orders and keeps its override of
        // 20, because its price differs from the product's 22.
        Assert.Equal((7, false, 20m), ((await attributes.GetProductAttributeCombinationByIdAsync(red.NopEntityId)).StockQuantity,
            blueCombination.AllowOutOfStockOrders, blueCombination.OverriddenPrice));
    }

    [Fact]
    public async Task V3CatalogIsExtractedThroughItsSourceAndLoadsTheCategoryTreeVendorRibbonTagModifierSkuAndVariantImageAsCombinationPicture()
    {
        var id = NewId();
        var pid = "p" + id;
        // Vendor brands, variant images as combination pictures, modifiers as attributes, ribbons
        // as tags, skipping the all-products entry and video links each lead to an assertion
        // below.
        await using var h = await MigratorHarness.CreateAsync(_host, MigrationStepType.Products, settings =>
        {
            settings.BrandMode = BrandMode.Vendor;
            settings.DownloadImages = true;
            settings.ImportVariantImagesAsCombinationPictures = true;
            settings.ModifiersMode = ModifiersMode.ProductAttributes;
            settings.ImportRibbonsAsTags = true;
            settings.SkipAllProductsCollection = true;
            settings.ImportHostedVideosAsLinks = true;
        });
        h.Context.Site = new WixSiteInfo { CatalogVersion = WixCatalogVersion.V3 };
        // Kitchen has a title tag and an image, Cups is a hidden child of Kitchen, and the
        // all-products entry is to be skipped. The Mug has a Size option, a text modifier, a
        // ribbon and a brand; the Saucer has only a hosted video and one variant.
        h.Context.CatalogSource = new WixCatalogV3Source(new MigratorHarness.FakeReader(new()
        {
            ["categories"] = $$$"""
                [{"id":"k{{{id}}}","name":"Kitchen","description":"Pots","tags":[{"type":"title","title":"Kitchenware"}],"media":{"mainMedia":{"image":{"url":"https://static.wixstatic.com/media/kit{{{id}}}.jpg"} } } },
                 {"id":"c{{{id}}}","name":"Cups","visible":false,"parentCategory":{"id":"k{{{id}}}"}},
                 {"id":"a{{{id}}}","name":"All Products","entryType":"all-products"}]
                """,
            ["category_items"] = $$$"""["{{{pid}}}"]""",
            ["brands"] = $$$"""[{"id":"b{{{id}}}","name":"Acme {{{id}}}","link":"acme-{{{id}}}"}]""",
            ["products"] = $$$"""
                [{"id":"{{{pid}}}","name":"Mug","slug":"mug-{{{id}}}","plainDescription":"A mug","ribbon":{"text":"Sale"},"brand":{"id":"b{{{id}}}"},
                  "productPageUrl":{"base":"https://shop.example.com/"},
                  "options":[{"id":"o1","name":"Size","choicesSettings":{"choices":[{"choiceId":"s","value":"S"},{"choiceId":"l","value":"L"}]}}],
                  "modifiers":[{"id":"m1","freeTextSettings":{"title":"Engraving"}}]},
                 {"id":"s{{{id}}}","name":"Saucer","slug":"saucer-{{{id}}}","media":{"itemsInfo":{"items":[{"id":"v","itemType":"VIDEO","url":"https://video.wixstatic.com/video/v{{{id}}}/file"}] } } }]
                """,
            ["variants"] = $$$"""
                [{"id":"s","productId":"{{{pid}}}","sku":"MUG-S","price":{"actualPrice":{"amount":"9.5"}},"choices":[{"optionChoiceNames":{"optionName":"Size","choiceName":"S"}}],
                  "media":{"mainMedia":{"image":{"url":"https://static.wixstatic.com/media/mugs{{{id}}}.jpg"} } } },
                 {"id":"l","productId":"{{{pid}}}","sku":"MUG-L","price":{"actualPrice":{"amount":"11"}},"choices":[{"optionChoiceNames":{"optionName":"Size","choiceName":"L"}}]},
                 {"id":"d","productId":"s{{{id}}}","sku":"SAUCER-{{{id}}}","price":{"actualPrice":{"amount":"3"} } }]
                """
        }), null);

        // Categories and brands go first so the product load can resolve their maps. Context.Step
        // ends on the product step, which AssertLoaded reads.
        await ExtractAndLoadAsync(h, MigrationStepType.Categories, h.Create<CategoryMigrator>());
        await ExtractAndLoadAsync(h, MigrationStepType.Brands, h.Create<BrandMigrator>());
        await ExtractAndLoadAsync(h, MigrationStepType.Products, h.Create<ProductMigrator>());

        AssertLoaded(h, inserted: 2);
        var maps = h.Get<MigrationMapService>();
        var categories = h.Get<ICategoryService>();
        var kitchenMap = await maps.GetAsync(h.Context.StoreId, WixKey.For(WixKey.Category, "k" + id));
        var kitchen = await categories.GetCategoryByIdAsync(kitchenMap.NopEntityId);
        var cups = await categories.GetCategoryByIdAsync(await maps.GetNopIdAsync(h.Context.StoreId, WixKey.For(WixKey.Category, "c" + id)));
        // With no slug in the data, Kitchen's source path is built from its id.
        Assert.Equal(("<p>Pots</p>", "Kitchenware", "/k" + id, true), (kitchen.Description, kitchen.MetaTitle, kitchenMap.SourcePath, kitchen.PictureId > 0));
        Assert.Equal((kitchen.Id, false), (cups.ParentCategoryId, cups.Published));
        // The all-products entry gets no map because SkipAllProductsCollection is on.
        Assert.Null(await maps.GetAsync(h.Context.StoreId, WixKey.For(WixKey.Category, "a" + id)));
        var productMap = await maps.GetAsync(h.Context.StoreId, WixKey.For(WixKey.Product, pid));
        var product = await h.Get<IProductService>().GetProductByIdAsync(productMap.NopEntityId);
        // The page URL base from productPageUrl does not enter the source path; only the slug
        // does.
        Assert.Equal(("mug-" + id, "/mug-" + id), (productMap.Slug, productMap.SourcePath));
        Assert.Equal("mug-" + id, await h.Get<IUrlRecordService>().GetActiveSlugAsync(product.Id, nameof(Product), 0));
        // The price is parsed from the S variant's amount string "9.5", and in vendor mode the
        // brand's mapped entity becomes the product's vendor.
        Assert.Equal((9.5m, await maps.GetNopIdAsync(h.Context.StoreId, WixKey.For(WixMigrationDefaults.BrandKeyPrefix, "b" + id))), (product.Price, product.VendorId));
        // The Mug is joined to both Kitchen and Cups; the joins are compared after sorting by
        // category id.
        Assert.Equal([kitchen.Id, cups.Id], (await categories.GetProductCategoriesByProductIdAsync(product.Id)).Select(item => item.CategoryId).Order());
        // Each category-product join gets its own map, keyed by category id and product id joined
        // with a slash, whose parent is the product.
        Assert.Equal(product.Id, (await maps.GetAsync(h.Context.StoreId, WixKey.For(WixEntityType.CategoryProduct, "c" + id + "/" + pid))).ParentNopEntityId);
        // The ribbon text becomes the product's single tag.
        Assert.Equal("Sale", Assert.Single(await h.Get<IProductTagService>().GetAllProductTagsByProductIdAsync(product.Id)).Name);
        var attributes = h.Get<IProductAttributeService>();
        // The Size option maps to a dropdown and the free-text modifier to a text box, in that
        // order.
        Assert.Equal([AttributeControlType.DropdownList, AttributeControlType.TextBox],
            (await attributes.GetProductAttributeMappingsByProductIdAsync(product.Id)).Select(mapping => mapping.AttributeControlType));

        //the variant image becomes a picture of the product and of the variant's combination
        var picture = Assert.Single(await h.Get<IProductService>().GetProductPicturesByProductIdAsync(product.Id));
        var small = await maps.GetAsync(h.Context.StoreId, WixKey.ForVariant(pid, "s"));
        // The S variant's image is the product's only picture and is also attached to that
        // variant's combination.
        Assert.Equal(picture.PictureId, Assert.Single(await attributes.GetProductAttributeCombinationPicturesAsync(small.NopEntityId)).PictureId);

        //a product without options takes its SKU from its one variant
        var saucer = await maps.GetAsync(h.Context.StoreId, WixKey.ForVariant("s" + id, "d"));
        // The Saucer's map points at a product, not a combination, and the product carries the
        // variant's SKU.
        Assert.Equal((nameof(Product), "SAUCER-" + id), (saucer.NopEntityName, (await h.Get<IProductService>().GetProductByIdAsync(saucer.NopEntityId)).Sku));

        //a hosted video becomes a video link of its product
        var productVideo = Assert.Single(h.Get<IRepository<ProductVideo>>().Table.Where(item => item.ProductId == saucer.NopEntityId));
        Assert.Equal("https://video.wixstatic.com/video/v" + id + "/file", (await h.Get<IVideoService>().GetVideoByIdAsync(productVideo.VideoId)).VideoUrl);
    }

    [Fact]
    public async Task HiddenProductsAreSkippedExistingSkusAreMatchedAndUnchangedProductsAreSkippedByContentHash()
    {
        var id = NewId();
        // Builds a minimal product whose key serves as id, slug and SKU, with one default variant
        // priced 5; only the name and visibility vary.
        string Json(string key, string name, bool visible = true) =>
            $$$"""{"id":"{{{key}}}","name":"{{{name}}}","slug":"{{{key}}}","sku":"{{{key}}}","visible":{{{(visible ? "true" : "false")}}},"variants":[{"sku":"default","price":5,"choices":[]}]}""";
        // Hidden products are skipped, new ones are unpublished, existing products are matched by
        // SKU, and rows whose content has not changed are skipped.
        void Configure(WixMigrationSettings settings)
        {
            settings.ImportHiddenProducts = false;
            settings.ProductPublishMode = ProductPublishMode.AllUnpublished;
            settings.MatchExistingProductsBy = MatchExistingProductsBy.Sku;
            settings.OverwriteExisting = true;
            settings.UpdateOnlyChanged = true;
        }

        // A product outside the migration whose SKU equals one staged key, so the SKU match finds
        // it.
        var existing = new Product { Name = "Existing", Sku = "sku" + id, Published = true };
        // The first harness is disposed at the end of this block, before the second is created.
        await using (var first = await MigratorHarness.CreateAsync(_host, MigrationStepType.Products, Configure))
        {
            var products = first.Get<IProductService>();
            await products.InsertProductAsync(existing);
            await first.StageAsync(WixEntityType.Product, WixKey.For(WixKey.Product, "hidden" + id), Json("hidden" + id, "Hidden", visible: false));
            await first.StageAsync(WixEntityType.Product, WixKey.For(WixKey.Product, "sku" + id), Json("sku" + id, "Renamed"));
            await first.StageAsync(WixEntityType.Product, WixKey.For(WixKey.Product, "new" + id), Json("new" + id, "New"));
            await first.LoadAsync(first.Create<ProductMigrator>());

            // The hidden product is skipped, the SKU match is counted as updated and the new
            // product is inserted.
            AssertLoaded(first, inserted: 1, updated: 1, skipped: 1);
            var maps = first.Get<MigrationMapService>();
            Assert.Null(await maps.GetAsync(first.Context.StoreId, WixKey.For(WixKey.Product, "hidden" + id)));
            var matched = await maps.GetAsync(first.Context.StoreId, WixKey.For(WixKey.Product, "sku" + id));
            // The match reuses the existing product, and its map records that the plugin did not
            // create it.
            Assert.Equal((existing.Id, false), (matched.NopEntityId, matched.CreatedByPlugin));
            var kept = await products.GetProductByIdAsync(existing.Id);
            // The matched product keeps its own name and published flag rather than taking the
            // staged Renamed.
            Assert.Equal(("Existing", true), (kept.Name, kept.Published));
            // AllUnpublished leaves the new product unpublished.
            Assert.False((await products.GetProductByIdAsync(await maps.GetNopIdAsync(first.Context.StoreId, WixKey.For(WixKey.Product, "new" + id)))).Published);
        }

        // A fresh harness stages the New product again with the same content. It is already mapped
        // from the block above, so it is skipped, not inserted again.
        await using var h = await MigratorHarness.CreateAsync(_host, MigrationStepType.Products, Configure);
        var migrator = h.Create<ProductMigrator>();
        await h.StageAsync(WixEntityType.Product, WixKey.For(WixKey.Product, "new" + id), Json("new" + id, "New"));
        await h.LoadAsync(migrator);
        AssertLoaded(h, inserted: 0, skipped: 1);

        // Changing the name changes the content, so this load updates the product. The step's
        // counters add up across loads, so the earlier skip is still counted.
        await h.StageAsync(WixEntityType.Product, WixKey.For(WixKey.Product, "new" + id), Json("new" + id, "Newer"));
        await h.LoadAsync(migrator);
        AssertLoaded(h, inserted: 0, updated: 1, skipped: 1);
        var productId = await h.Get<MigrationMapService>().GetNopIdAsync(h.Context.StoreId, WixKey.For(WixKey.Product, "new" + id));
        // The update carries the new name through to the product.
        Assert.Equal("Newer", (await h.Get<IProductService>().GetProductByIdAsync(productId)).Name);
    }
}
