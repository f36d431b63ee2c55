using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs.Migrators;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;
using Nop.Services.Seo;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Tests;

/// <summary>
/// The product step: extract through the V1 catalog source, load into products, attributes, combinations and pictures,
/// and the maps that the brand, inventory and order steps read
/// </summary>
[Collection(HostCollection.Name)]
public class ProductMigratorTests
{
    private readonly HostFixture _host;

    public ProductMigratorTests(HostFixture host)
    {
        _host = host;
    }

    private static string NewId() => Guid.NewGuid().ToString("N")[..10];

    private static void AssertLoaded(MigratorHarness h, int inserted, int updated = 0, int skipped = 0)
    {
        Assert.Equal(0, h.Context.Step.Failed);
        Assert.Equal((inserted, updated, skipped), (h.Context.Step.Succeeded, h.Context.Step.Updated, h.Context.Step.Skipped));
    }

    [Fact]
    public async Task V1ProductIsExtractedWithItsBrandAndLoadsWithCombinationsThatInventoryAndOrdersFind()
    {
        var id = NewId();
        var pid = "p" + id;
        await using var h = await MigratorHarness.CreateAsync(_host, MigrationStepType.Products, settings =>
        {
            settings.BrandMode = BrandMode.Manufacturer;
            settings.DownloadImages = true;
            settings.UseColorSquaresForSwatches = true;
        });
        h.Context.Site = new WixSiteInfo { CatalogVersion = WixCatalogVersion.V1 };
        h.Context.CatalogSource = new WixCatalogV1Source(new MigratorHarness.FakeReader(new() { ["products"] = $$$"""
            [{"id":"{{{pid}}}","name":"Tee","slug":"tee-{{{id}}}","sku":"TEE-{{{id}}}","brand":"Acme {{{id}}}","description":"<p>Soft</p>",
              "priceData":{"price":20},"hasMultipleVariants":true,
              "options":[{"optionType":"color","name":"Color","choices":[{"value":"#ff0000","description":"Red"},{"value":"#0000ff","description":"Blue"}]}],
              "variants":[{"id":"red","choices":{"Color":"Red"},"sku":"TEE-R","trackQuantity":true,"stockQuantity":3,"variant":{"priceData":{"price":22} } },
                          {"id":"blue","choices":{"Color":"Blue"},"sku":"TEE-B","variant":{"priceData":{"price":20} } }],
              "media":{"items":[{"id":"m1","image":{"url":"https://static.wixstatic.com/media/tee{{{id}}}~mv2.jpg"}}]}}]
            """ }), null);
        var migrator = h.Create<ProductMigrator>();
        await migrator.ExtractAsync(h.Context);

        //the brand step of a V1 catalog reads the brand of the staged products
        var productsStep = h.Context.Step;
        h.Context.Step = await h.Get<MigrationRunService>().GetOrCreateStepAsync(h.Context.Run.Id, MigrationStepType.Brands);
        await h.Create<BrandMigrator>().ExtractAsync(h.Context);
        var brand = Assert.Single(await h.Get<MigrationStagingService>().GetAllAsync(h.Context.Run.Id, MigrationStepType.Brands, WixEntityType.Brand));
        Assert.Equal("Acme " + id, WixJson.Str(WixJson.Parse(brand.Json), "name"));

        h.Context.Step = productsStep;
        await h.LoadAsync(migrator);

        AssertLoaded(h, inserted: 1);
        var maps = h.Get<MigrationMapService>();
        var map = await maps.GetAsync(h.Context.StoreId, WixKey.For(WixKey.Product, pid));
        Assert.Equal((nameof(Product), true, "tee-" + id), (map.NopEntityName, map.CreatedByPlugin, map.Slug));
        Assert.EndsWith("/tee-" + id, map.SourcePath);
        var product = await h.Get<IProductService>().GetProductByIdAsync(map.NopEntityId);
        Assert.Equal(("Tee", "TEE-" + id, 22m, true, ManageInventoryMethod.ManageStockByAttributes),
            (product.Name, product.Sku, product.Price, product.Published, product.ManageInventoryMethod));
        Assert.Equal("tee-" + id, await h.Get<IUrlRecordService>().GetActiveSlugAsync(product.Id, nameof(Product), 0));
        Assert.Equal("/tee-" + id, ((IDictionary<string, string>)h.Context.Bag[MigrationFileService.ProductUrlLookupKey])[pid]);
        Assert.Single(await h.Get<IProductService>().GetProductPicturesByProductIdAsync(product.Id));

        var attributes = h.Get<IProductAttributeService>();
        var mapping = Assert.Single(await attributes.GetProductAttributeMappingsByProductIdAsync(product.Id));
        Assert.Equal(AttributeControlType.ColorSquares, mapping.AttributeControlType);
        Assert.Equal(["#ff0000", "#0000ff"], (await attributes.GetProductAttributeValuesAsync(mapping.Id)).Select(value => value.ColorSquaresRgb));

        //orders find the variant's combination, with the product as its parent
        var red = await maps.GetAsync(h.Context.StoreId, WixKey.ForVariant(pid, "red"));
        Assert.Equal((nameof(ProductAttributeCombination), product.Id), (red.NopEntityName, red.ParentNopEntityId));
        var combination = await attributes.GetProductAttributeCombinationByIdAsync(red.NopEntityId);
        Assert.Equal(("TEE-R", 3, null), (combination.Sku, combination.StockQuantity, combination.OverriddenPrice));
        Assert.Equal("Color: Red", await h.Get<IProductAttributeFormatter>().FormatAttributesAsync(product, combination.AttributesXml));

        //inventory read through the V1 source reaches the combinations through their maps: the tracked one's quantity, the other's stock state
        await using var inventory = await MigratorHarness.CreateAsync(_host, MigrationStepType.Inventory);
        inventory.Context.Site = h.Context.Site;
        inventory.Context.CatalogSource = new WixCatalogV1Source(new MigratorHarness.FakeReader(new() { ["inventory"] = $$$"""
            [{"productId":"{{{pid}}}","variants":[{"variantId":"red","quantity":7},{"variantId":"blue","trackQuantity":false,"inStock":false}]}]
            """ }), null);
        var inventoryMigrator = inventory.Create<InventoryMigrator>();
        await inventoryMigrator.ExtractAsync(inventory.Context);
        await inventory.LoadAsync(inventoryMigrator);
        var blue = await maps.GetAsync(h.Context.StoreId, WixKey.ForVariant(pid, "blue"));
        var blueCombination = await attributes.GetProductAttributeCombinationByIdAsync(blue.NopEntityId);
        Assert.Equal((7, false, 20m), ((await attributes.GetProductAttributeCombinationByIdAsync(red.NopEntityId)).StockQuantity,
            blueCombination.AllowOutOfStockOrders, blueCombination.OverriddenPrice));
    }

    [Fact]
    public async Task V3ProductGetsItsCategoryRibbonTagModifierVideoAndVariantImageAsCombinationPicture()
    {
        var id = NewId();
        var pid = "p" + id;
        await using var h = await MigratorHarness.CreateAsync(_host, MigrationStepType.Products, settings =>
        {
            settings.DownloadImages = true;
            settings.ImportVariantImagesAsCombinationPictures = true;
            settings.ModifiersMode = ModifiersMode.ProductAttributes;
            settings.ImportRibbonsAsTags = true;
            settings.ImportHostedVideosAsLinks = true;
        });
        var category = new Category { Name = "Kitchen " + id, Published = true };
        await h.Get<ICategoryService>().InsertCategoryAsync(category);
        await h.Get<MigrationMapService>().SaveAsync(h.Context.StoreId, WixEntityType.Category, WixKey.For(WixKey.Category, "c" + id),
            nameof(Category), category.Id, h.Context.Run.Id, extraJson: $$$"""{"productIds":["{{{pid}}}"]}""");
        await h.StageAsync(WixEntityType.Product, WixKey.For(WixKey.Product, pid), $$$"""
            {"id":"{{{pid}}}","sku":"MUG-{{{id}}}","name":"Mug","visible":true,"shortDescription":"A mug","price":{"amount":"9.50"},"ribbon":"Sale",
             "url":{"defaultCategory":"/product-page/mug-{{{id}}}"},
             "imageMedia":[{"id":"i1","url":"https://static.wixstatic.com/media/mug{{{id}}}.jpg","type":"image"},
                           {"id":"v1","url":"https://static.wixstatic.com/media/poster{{{id}}}.jpg","type":"video","videoUrl":"https://video.wixstatic.com/video/{{{id}}}/file.mp4"}],
             "options":[{"name":"Size","values":[{"name":"S"},{"name":"L"}]}],
             "modifiers":[{"name":"Engraving","controlType":"FREE_TEXT","values":[]}],
             "variants":[{"id":"s","code":"MUG-S","retailPrice":9.5,"choices":[{"optionName":"Size","value":"S"}],"media":{"payload":"https://static.wixstatic.com/media/mugs{{{id}}}.jpg"}},
                         {"id":"l","code":"MUG-L","retailPrice":11,"choices":[{"optionName":"Size","value":"L"}]}]}
            """);

        await h.LoadAsync(h.Create<ProductMigrator>());

        AssertLoaded(h, inserted: 1);
        var maps = h.Get<MigrationMapService>();
        var product = await h.Get<IProductService>().GetProductByIdAsync(await maps.GetNopIdAsync(h.Context.StoreId, WixKey.For(WixKey.Product, pid)));
        Assert.Equal(("MUG-" + id, 9.5m), (product.Sku, product.Price));
        Assert.Equal(category.Id, Assert.Single(await h.Get<ICategoryService>().GetProductCategoriesByProductIdAsync(product.Id)).CategoryId);
        Assert.Equal(product.Id, (await maps.GetAsync(h.Context.StoreId, WixKey.For(WixEntityType.CategoryProduct, "c" + id + "/" + pid))).ParentNopEntityId);
        Assert.Equal("Sale", Assert.Single(await h.Get<IProductTagService>().GetAllProductTagsByProductIdAsync(product.Id)).Name);
        var attributes = h.Get<IProductAttributeService>();
        Assert.Equal([AttributeControlType.DropdownList, AttributeControlType.TextBox],
            (await attributes.GetProductAttributeMappingsByProductIdAsync(product.Id)).Select(mapping => mapping.AttributeControlType));

        //the video is kept as a link, the image and the variant image become pictures
        var media = (await maps.GetByTypeAsync(h.Context.StoreId, WixEntityType.ProductMedia)).Where(map => map.ParentNopEntityId == product.Id).ToList();
        Assert.Equal(["Picture", "Picture", "Video"], media.Select(map => map.NopEntityName).Order());
        var pictures = await h.Get<IProductService>().GetProductPicturesByProductIdAsync(product.Id);
        Assert.Equal(2, pictures.Count);
        var small = await maps.GetAsync(h.Context.StoreId, WixKey.ForVariant(pid, "s"));
        var combinationPicture = Assert.Single(await attributes.GetProductAttributeCombinationPicturesAsync(small.NopEntityId));
        Assert.Equal(pictures[1].PictureId, combinationPicture.PictureId);
    }

    [Fact]
    public async Task HiddenProductsAreSkippedExistingSkusAreMatchedAndUnchangedProductsAreSkippedByContentHash()
    {
        var id = NewId();
        string Json(string key, string name, bool visible = true) =>
            $$$"""{"id":"{{{key}}}","name":"{{{name}}}","slug":"{{{key}}}","sku":"{{{key}}}","visible":{{{(visible ? "true" : "false")}}},"variants":[{"sku":"default","price":5,"choices":[]}]}""";
        void Configure(WixMigrationSettings settings)
        {
            settings.ImportHiddenProducts = false;
            settings.ProductPublishMode = ProductPublishMode.AllUnpublished;
            settings.MatchExistingProductsBy = MatchExistingProductsBy.Sku;
            settings.OverwriteExisting = true;
            settings.UpdateOnlyChanged = true;
        }

        var existing = new Product { Name = "Existing", Sku = "sku" + id, Published = true };
        await using (var first = await MigratorHarness.CreateAsync(_host, MigrationStepType.Products, Configure))
        {
            var products = first.Get<IProductService>();
            await products.InsertProductAsync(existing);
            await first.StageAsync(WixEntityType.Product, WixKey.For(WixKey.Product, "hidden" + id), Json("hidden" + id, "Hidden", visible: false));
            await first.StageAsync(WixEntityType.Product, WixKey.For(WixKey.Product, "sku" + id), Json("sku" + id, "Renamed"));
            await first.StageAsync(WixEntityType.Product, WixKey.For(WixKey.Product, "new" + id), Json("new" + id, "New"));
            await first.LoadAsync(first.Create<ProductMigrator>());

            AssertLoaded(first, inserted: 1, updated: 1, skipped: 1);
            var maps = first.Get<MigrationMapService>();
            Assert.Null(await maps.GetAsync(first.Context.StoreId, WixKey.For(WixKey.Product, "hidden" + id)));
            var matched = await maps.GetAsync(first.Context.StoreId, WixKey.For(WixKey.Product, "sku" + id));
            Assert.Equal((existing.Id, false), (matched.NopEntityId, matched.CreatedByPlugin));
            var kept = await products.GetProductByIdAsync(existing.Id);
            Assert.Equal(("Existing", true), (kept.Name, kept.Published));
            Assert.False((await products.GetProductByIdAsync(await maps.GetNopIdAsync(first.Context.StoreId, WixKey.For(WixKey.Product, "new" + id)))).Published);
        }

        await using var h = await MigratorHarness.CreateAsync(_host, MigrationStepType.Products, Configure);
        var migrator = h.Create<ProductMigrator>();
        await h.StageAsync(WixEntityType.Product, WixKey.For(WixKey.Product, "new" + id), Json("new" + id, "New"));
        await h.LoadAsync(migrator);
        AssertLoaded(h, inserted: 0, skipped: 1);

        await h.StageAsync(WixEntityType.Product, WixKey.For(WixKey.Product, "new" + id), Json("new" + id, "Newer"));
        await h.LoadAsync(migrator);
        AssertLoaded(h, inserted: 0, updated: 1, skipped: 1);
        var productId = await h.Get<MigrationMapService>().GetNopIdAsync(h.Context.StoreId, WixKey.For(WixKey.Product, "new" + id));
        Assert.Equal("Newer", (await h.Get<IProductService>().GetProductByIdAsync(productId)).Name);
    }
}
