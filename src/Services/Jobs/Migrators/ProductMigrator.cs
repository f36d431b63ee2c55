/*
 * Migrates Wix catalog products into nopCommerce products. Extraction pages through the catalog
 * into staging rows and rewrites a string brand into an object. Loading runs LoadProductAsync for
 * each row: it finds or creates the product, copies its fields, then adds store mappings,
 * categories, brand, ribbon tag, option and modifier attributes, media and variant combinations,
 * and finally writes the map with the content hash. Options and media must be saved before
 * variants, because variants look up option values and picture ids. Run-scoped caches in the
 * context, of product categories and of attributes by name, are shared across rows. PostLoad
 * publishes a product URL lookup for later steps.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Vendors;
using Nop.Services.Catalog;
using Nop.Services.Media;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Migrates Wix products into nopCommerce products: options become attributes with a combination per variant,
/// modifiers become attributes, media become pictures and videos, ribbons become tags, and the products join the
/// categories and the brand that the category and brand steps mapped.
/// </summary>
public class ProductMigrator : EntityMigratorBase
{
    /// <summary>Run bag key of the nop categories of each Wix product</summary>
    protected const string ProductCategoriesKey = "product-categories";

    /// <summary>Run bag key of the product attributes by name</summary>
    protected const string ProductAttributesKey = "product-attributes";

    /// <summary>Length of a generated short description</summary>
    protected const int ShortDescriptionLength = 300;

    protected readonly ICategoryService _categoryService;
    protected readonly IManufacturerService _manufacturerService;
    protected readonly IProductAttributeParser _productAttributeParser;
    protected readonly IProductAttributeService _productAttributeService;
    protected readonly IProductService _productService;
    protected readonly IProductTagService _productTagService;
    protected readonly IProductTemplateService _productTemplateService;
    protected readonly IVideoService _videoService;

    public ProductMigrator(MigrationServices services,
        ICategoryService categoryService,
        IManufacturerService manufacturerService,
        IProductAttributeParser productAttributeParser,
        IProductAttributeService productAttributeService,
        IProductService productService,
        IProductTagService productTagService,
        IProductTemplateService productTemplateService,
        IVideoService videoService) : base(services)
    {
        _categoryService = categoryService;
        _manufacturerService = manufacturerService;
        _productAttributeParser = productAttributeParser;
        _productAttributeService = productAttributeService;
        _productService = productService;
        _productTagService = productTagService;
        _productTemplateService = productTemplateService;
        _videoService = videoService;
    }

    public override MigrationStepType StepType => MigrationStepType.Products;

    #region Utilities

    /// <summary>
    /// Stages a product with its brand as the object that the brand step reads; the V1 catalog gives the brand as a name
    /// </summary>
    protected static JsonElement WithBrandObject(JsonElement product)
    {
        // Returns the input unchanged when the brand is missing or not a string, or when the
        // product cannot be parsed as an object. Otherwise the brand string is wrapped. For
        // example, "brand": "Blue" becomes "brand": {"name": "Blue"}.
        if (WixJson.Get(product, "brand") is not { ValueKind: JsonValueKind.String } brand || JsonNode.Parse(product.GetRawText()) is not JsonObject item)
            return product;

        item["brand"] = new JsonObject { ["name"] = brand.GetString() };
        // Serializing produces a new element with the rewritten brand.
        return JsonSerializer.SerializeToElement(item);
    }

    /// <summary>
    /// Gets the nop categories of each Wix product from the product ids that the category step kept with its maps
    /// </summary>
    protected Task<Dictionary<string, List<(string WixCategoryId, int CategoryId)>>> GetProductCategoriesAsync(MigrationContext context)
    {
        // Built once per run and cached in the context bag. Product ids are compared without
        // regard to case.
        return context.GetOrAddAsync(ProductCategoriesKey, async () =>
        {
            var result = new Dictionary<string, List<(string, int)>>(StringComparer.OrdinalIgnoreCase);
            foreach (var map in await _services.MapService.GetByTypeAsync(context.StoreId, WixEntityType.Category))
            {
                // Categories that are unmapped (id 0) or have no extra JSON are skipped, since the
                // product ids are read from that JSON.
                if (map.NopEntityId == 0 || string.IsNullOrEmpty(map.ExtraJson))
                    continue;

                foreach (var productId in WixJson.Strings(WixJson.Parse(map.ExtraJson), "productIds"))
                {
                    if (!result.TryGetValue(productId, out var categories))
                        result[productId] = categories = new List<(string, int)>();
                    // A product in several Wix categories gets one entry per category, in map
                    // order, paired with that category's Wix id.
                    categories.Add((WixKey.Id(map.SourceKey), map.NopEntityId));
                }
            }

            return result;
        });
    }

    /// <summary>
    /// Finds an existing nop product by the SKU or the slug, as the settings ask
    /// </summary>
    protected async Task<Product> FindExistingProductAsync(MigrationContext context, string sku, string slug)
    {
        Product product = null;
        // Only the configured mode runs a lookup. Any other mode leaves the product null, so a new
        // one is created.
        if (context.Settings.MatchExistingProductsBy == MatchExistingProductsBy.Sku)
            product = await _productService.GetProductBySkuAsync(sku);

        if (context.Settings.MatchExistingProductsBy == MatchExistingProductsBy.Slug && !string.IsNullOrWhiteSpace(slug))
        {
            // The slug is trimmed, decoded and lower-cased before the lookup. Only a URL record
            // that belongs to a Product is accepted.
            var urlRecord = await _services.UrlRecordService.GetBySlugAsync(SlugHelper.DecodeSlug(slug.Trim()).ToLowerInvariant());
            if (urlRecord?.EntityName == nameof(Product))
                product = await _productService.GetProductByIdAsync(urlRecord.EntityId);
        }

        // A deleted product counts as not found.
        return product is { Deleted: false } ? product : null;
    }

    /// <summary>
    /// Gets or creates the product's attribute mapping for an option or modifier, by the attribute name
    /// </summary>
    protected async Task<ProductAttributeMapping> GetOrCreateMappingAsync(MigrationContext context, Product product, string name,
        AttributeControlType controlType, bool required, int displayOrder)
    {
        // All attributes are loaded once per run and indexed by name without regard to case. If
        // two attributes share a name, the first one is used.
        var attributes = await context.GetOrAddAsync(ProductAttributesKey, async () =>
            (await _productAttributeService.GetAllProductAttributesAsync())
            .GroupBy(attribute => attribute.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase));

        if (!attributes.TryGetValue(name, out var attribute))
        {
            // A new attribute is added to the cached dictionary too, so later products in the same
            // run reuse it rather than inserting a duplicate.
            attribute = new ProductAttribute { Name = name };
            await _productAttributeService.InsertProductAttributeAsync(attribute);
            attributes[name] = attribute;
        }

        // An existing mapping is returned as it is. Its control type, required flag and display
        // order are not updated on reruns.
        var mapping = (await _productAttributeService.GetProductAttributeMappingsByProductIdAsync(product.Id))
            .FirstOrDefault(item => item.ProductAttributeId == attribute.Id);
        if (mapping != null)
            return mapping;

        mapping = new ProductAttributeMapping
        {
            ProductId = product.Id,
            ProductAttributeId = attribute.Id,
            TextPrompt = name,
            IsRequired = required,
            AttributeControlType = controlType,
            DisplayOrder = displayOrder
        };
        await _productAttributeService.InsertProductAttributeMappingAsync(mapping);

        return mapping;
    }

    /// <summary>
    /// Adds the choices of an option or modifier to the product as an attribute with values; the values are returned by
    /// their choice names and values
    /// </summary>
    protected async Task<Dictionary<string, (ProductAttributeMapping Mapping, ProductAttributeValue Value)>> SaveAttributeAsync(
        MigrationContext context, Product product, JsonElement option, int displayOrder, bool required)
    {
        // The result is keyed without regard to case, by each choice's name and also by its value,
        // so SaveVariantsAsync can match a variant choice given in either form.
        var result = new Dictionary<string, (ProductAttributeMapping, ProductAttributeValue)>(StringComparer.OrdinalIgnoreCase);
        var name = CommonHelper.EnsureMaximumLength(HtmlHelper.SingleLine(WixJson.Str(option, "name")), 400);
        // An option without a usable name creates no attribute and returns an empty dictionary.
        if (string.IsNullOrEmpty(name))
            return result;

        // "choices" and "values" are concatenated, so choices in either list are included.
        var choices = WixJson.Nodes(option, "choices").Concat(WixJson.Nodes(option, "values")).ToList();
        string Color(JsonElement choice) => WixJson.Str(choice, "colorCode") ?? WixJson.Str(choice, "colorSquaresRgb");
        // Color squares are used only when the setting is on and at least one choice has a color
        // code.
        var colors = context.Settings.UseColorSquaresForSwatches && choices.Any(choice => !string.IsNullOrEmpty(Color(choice)));
        // An option with no choices becomes a text box; otherwise it becomes color squares or a
        // dropdown list.
        var controlType = !choices.Any() ? AttributeControlType.TextBox : colors ? AttributeControlType.ColorSquares : AttributeControlType.DropdownList;

        var mapping = await GetOrCreateMappingAsync(context, product, name, controlType, required, displayOrder);
        var values = await _productAttributeService.GetProductAttributeValuesAsync(mapping.Id);

        for (var index = 0; index < choices.Count; index++)
        {
            // A choice's label falls back to its value, and a blank label skips the choice.
            var choiceName = CommonHelper.EnsureMaximumLength(HtmlHelper.SingleLine(WixJson.Str(choices[index], "name") ?? WixJson.Str(choices[index], "value")), 400);
            if (string.IsNullOrEmpty(choiceName))
                continue;

            // Existing values are matched by name without regard to case. A matched value keeps
            // its color, price adjustment and order, and is not updated.
            var value = values.FirstOrDefault(item => string.Equals(item.Name, choiceName, StringComparison.OrdinalIgnoreCase));
            if (value == null)
            {
                value = new ProductAttributeValue
                {
                    ProductAttributeMappingId = mapping.Id,
                    Name = choiceName,
                    ColorSquaresRgb = colors ? Color(choices[index]) : null,
                    PriceAdjustment = await ToPrimaryAsync(context, WixJson.Dec(choices[index], "price") ?? 0m),
                    DisplayOrder = index
                };
                await _productAttributeService.InsertProductAttributeValueAsync(value);
            }

            // A name always sets its key. A value is added only when that key is not already
            // taken, so a choice's name wins over another choice's value with the same text.
            result[choiceName] = (mapping, value);
            if (WixJson.Str(choices[index], "value") is { } choiceValue)
                result.TryAdd(choiceValue, (mapping, value));
        }

        return result;
    }

    /// <summary>
    /// Adds the product's media as pictures (and hosted videos as videos, when the settings ask), and removes the pictures
    /// that are no longer in Wix when the settings ask; returns the picture ids by image key
    /// </summary>
    protected async Task<Dictionary<string, int>> SaveMediaAsync(MigrationContext context, Product product, string productId,
        IList<JsonElement> media, IList<string> variantImages)
    {
        var settings = context.Settings;
        var pictureIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Image candidates are collected as (key, URL, alt) and downloaded in one batch later.
        var images = new List<(string Key, string Url, string Alt)>();

        foreach (var item in media)
        {
            var url = WixMedia.OriginalUrl(WixJson.Str(item, "url"));
            var videoUrl = WixJson.Str(item, "videoUrl");
            // A media item is treated as a video only when its type is video, hosted videos are
            // imported as links, and it has a video URL. Otherwise its URL, if any, is taken as an
            // image.
            if (string.Equals(WixJson.Str(item, "type"), "video", StringComparison.OrdinalIgnoreCase) && settings.ImportHostedVideosAsLinks && !string.IsNullOrEmpty(videoUrl))
            {
                // The video key is built from the product id and a hash of the video URL. If a
                // mapped video still exists it is skipped, which keeps reruns from linking the
                // same video twice.
                var videoKey = WixKey.For(WixEntityType.ProductMedia, productId + "/" + WixKey.HashId(videoUrl));
                var videoMap = await _services.MapService.GetAsync(context.StoreId, videoKey);
                if (videoMap != null && await _videoService.GetVideoByIdAsync(videoMap.NopEntityId) != null)
                    continue;

                var video = new Video { VideoUrl = videoUrl };
                await _videoService.InsertVideoAsync(video);
                // The display order is the number of images collected so far, so a video sits
                // among the images in its media position.
                await _productService.InsertProductVideoAsync(new ProductVideo { ProductId = product.Id, VideoId = video.Id, DisplayOrder = images.Count });
                await _services.MapService.SaveAsync(context.StoreId, WixEntityType.ProductMedia, videoKey, nameof(Video), video.Id,
                    context.Run.Id, createdByPlugin: true, parentNopEntityId: product.Id);
                continue;
            }

            if (!string.IsNullOrWhiteSpace(url))
                images.Add((WixKey.ForImage(url), url, WixJson.Str(item, "alt")));
        }

        // Variant images are appended after the product media and have no alt text.
        foreach (var url in variantImages.Select(WixMedia.OriginalUrl).Where(url => !string.IsNullOrWhiteSpace(url)))
            images.Add((WixKey.ForImage(url), url, null));

        // Duplicates are removed by key and the first occurrence is kept, so an image that appears
        // in both the media and a variant keeps the media's alt text.
        images = images.DistinctBy(image => image.Key, StringComparer.OrdinalIgnoreCase).ToList();
        // With downloads off, or no images at all, no pictures are linked and no removals happen.
        // The empty result also means variants get no combination pictures.
        if (!settings.DownloadImages || !images.Any())
            return pictureIds;

        //pictures mapped before are kept, the others are downloaded together
        var missing = new List<(string Key, string Url, string Alt)>();
        foreach (var image in images)
        {
            // A picture is reused only if its map exists and the picture itself still exists.
            // Otherwise it is downloaded again.
            var map = await _services.MapService.GetAsync(context.StoreId, WixKey.For(WixEntityType.ProductMedia, productId + "/" + WixKey.Id(image.Key)));
            if (map != null && await _services.PictureService.GetPictureByIdAsync(map.NopEntityId) != null)
                pictureIds[image.Key] = map.NopEntityId;
            else
                missing.Add(image);
        }

        var downloads = await DownloadImagesAsync(context, missing.Select(image => image.Url));
        foreach (var image in missing)
        {
            // Results are looked up by the image URL that was passed to the batch.
            var download = downloads[image.Url];
            // A failed download logs a warning and saves no map, so the next run tries that image
            // again.
            if (download.bytes == null)
            {
                await WarnAsync(context, $"Image '{image.Url}' of product '{product.Name}' could not be downloaded: {download.error}", WixEntityType.Product, WixKey.For(WixKey.Product, productId), product.Id);
                continue;
            }

            // The alt text falls back to the product name.
            var picture = await InsertPictureAsync(download.bytes, download.mimeType, product.Name, image.Alt ?? product.Name);
            pictureIds[image.Key] = picture.Id;
            await _services.MapService.SaveAsync(context.StoreId, WixEntityType.ProductMedia, WixKey.For(WixEntityType.ProductMedia, productId + "/" + WixKey.Id(image.Key)),
                NopEntityNames.Picture, picture.Id, context.Run.Id, createdByPlugin: true, parentNopEntityId: product.Id,
                extraJson: JsonSerializer.Serialize(new Dictionary<string, string> { ["sourceUrl"] = image.Url }));
        }

        // The product's picture links are loaded once, before any new links are inserted, and the
        // removal loop below uses this same list.
        var productPictures = await _productService.GetProductPicturesByProductIdAsync(product.Id);
        var displayOrder = 0;
        // Display orders start at 1 and count only images that have a picture. For example, with
        // three images where the second one failed, the others get orders 1 and 2.
        foreach (var image in images.Where(image => pictureIds.ContainsKey(image.Key)))
        {
            displayOrder++;
            // A picture that is already linked keeps its existing display order.
            if (productPictures.All(item => item.PictureId != pictureIds[image.Key]))
                await _productService.InsertProductPictureAsync(new ProductPicture { ProductId = product.Id, PictureId = pictureIds[image.Key], DisplayOrder = displayOrder });
        }

        if (!settings.RemoveMissingPictures)
            return pictureIds;

        // Any link loaded above whose picture is not among this product's current images is
        // removed.
        foreach (var productPicture in productPictures.Where(item => !pictureIds.ContainsValue(item.PictureId)))
        {
            await _productService.DeleteProductPictureAsync(productPicture);

            var map = await _services.MapService.GetByNopIdAsync(context.StoreId, WixEntityType.ProductMedia, productPicture.PictureId);
            // After unlinking, the picture itself and its map are deleted only when the plugin
            // created it as a Picture. Any other picture is only unlinked.
            if (map?.CreatedByPlugin != true || map.NopEntityName != NopEntityNames.Picture)
                continue;

            if (await _services.PictureService.GetPictureByIdAsync(productPicture.PictureId) is { } picture)
                await _services.PictureService.DeletePictureAsync(picture);
            await _services.MapService.DeleteAsync(map);
        }

        return pictureIds;
    }

    /// <summary>
    /// Saves a combination for each variant with choices and maps every variant: to its combination, or to the product
    /// </summary>
    protected async Task SaveVariantsAsync(MigrationContext context, Product product, string productId, IList<JsonElement> variants,
        Dictionary<string, Dictionary<string, (ProductAttributeMapping Mapping, ProductAttributeValue Value)>> options,
        Dictionary<string, int> pictureIds, string currency, bool createdByPlugin)
    {
        var settings = context.Settings;
        // Loaded once. New combinations are appended, so two variants with the same choices in one
        // call end up updating the same combination.
        var combinations = await _productAttributeService.GetAllProductAttributeCombinationsAsync(product.Id);

        for (var index = 0; index < variants.Count; index++)
        {
            var variant = variants[index];
            var variantId = WixJson.Str(variant, "id");
            // The stock tracking flag comes from "stockTrackingIsEnabled" when present, otherwise
            // from "trackQuantity".
            var tracked = WixJson.BoolN(variant, "stockTrackingIsEnabled") ?? WixJson.Bool(variant, "trackQuantity");
            var variantKey = string.IsNullOrEmpty(variantId) ? null : WixKey.ForVariant(productId, variantId);
            var choices = WixJson.Nodes(variant, "choices");

            // A variant without choices has no combination and is mapped to the product itself.
            if (!choices.Any())
            {
                if (variantKey != null)
                    await _services.MapService.SaveAsync(context.StoreId, WixEntityType.ProductVariant, variantKey, nameof(Product), product.Id,
                        context.Run.Id, createdByPlugin, parentNopEntityId: product.Id);
                continue;
            }

            // The attributes XML is built up from an empty string, one attribute value for each
            // choice.
            var attributesXml = string.Empty;
            foreach (var choice in choices)
            {
                // Each choice must match an option by name and then a value by its name or value.
                // A single miss makes the XML null and drops the whole variant.
                if (!options.TryGetValue(WixJson.Str(choice, "optionName") ?? string.Empty, out var values) ||
                    !values.TryGetValue(WixJson.Str(choice, "value") ?? string.Empty, out var value))
                {
                    attributesXml = null;
                    break;
                }

                attributesXml = _productAttributeParser.AddProductAttribute(attributesXml, value.Mapping, value.Value.Id.ToString());
            }

            if (attributesXml == null)
            {
                await WarnAsync(context, $"A variant of product '{product.Name}' has a choice that is not among the product's options; it was not migrated.",
                    WixEntityType.ProductVariant, variantKey ?? WixKey.For(WixKey.Product, productId), product.Id);
                continue;
            }

            // Existing combinations are matched on exact XML text, so the same choices in the same
            // order update the earlier combination.
            var combination = combinations.FirstOrDefault(item => item.AttributesXml == attributesXml);
            var isNew = combination == null;
            combination ??= new ProductAttributeCombination { ProductId = product.Id, AttributesXml = attributesXml };

            var price = WixJson.Dec(variant, "price") ?? WixJson.Dec(variant, "retailPrice");
            var convertedPrice = price.HasValue ? await ToPrimaryAsync(context, price.Value, currency) : (decimal?)null;
            combination.Sku = CommonHelper.EnsureMaximumLength(WixJson.Str(variant, "sku") ?? WixJson.Str(variant, "code"), 400);
            // The price is overridden only when it differs from the product's price, which was
            // taken from the first variant. For example, with a product price of 10, a variant at
            // 10 gets null and a variant at 12 gets 12.
            combination.OverriddenPrice = convertedPrice.HasValue && convertedPrice.Value != product.Price ? convertedPrice : null;
            // Untracked variants always get a stock quantity of 0.
            combination.StockQuantity = tracked ? WixJson.Int(variant, "stock") ?? WixJson.Int(variant, "quantity") ?? 0 : 0;
            // && binds tighter than ||, so out-of-stock orders are allowed either when backorders
            // are enabled and the variant is backorderable, or when the variant is untracked and
            // in stock (in stock by default).
            combination.AllowOutOfStockOrders = settings.AllowBackordersForPreorder && WixJson.Bool(variant, "backorderable")
                                                || !tracked && WixJson.Bool(variant, "inStock", true);

            if (isNew)
            {
                await _productAttributeService.InsertProductAttributeCombinationAsync(combination);
                combinations.Add(combination);
            }
            else
            {
                await _productAttributeService.UpdateProductAttributeCombinationAsync(combination);
            }

            //the variant's image becomes the combination's picture
            var image = WixJson.Str(variant, "media.payload") ?? WixJson.Str(variant, "payloadOverride") ?? WixJson.Str(variant, "managedImageUrlOrId");
            // The image key is built the same way SaveMediaAsync builds it, so a picture is found
            // only if that image was downloaded. An existing combination picture is not added
            // again.
            if (settings.ImportVariantImagesAsCombinationPictures && !string.IsNullOrEmpty(image) &&
                pictureIds.TryGetValue(WixKey.ForImage(WixMedia.OriginalUrl(image)), out var pictureId) &&
                (await _productAttributeService.GetProductAttributeCombinationPicturesAsync(combination.Id)).All(item => item.PictureId != pictureId))
            {
                await _productAttributeService.InsertProductAttributeCombinationPictureAsync(new ProductAttributeCombinationPicture
                {
                    ProductAttributeCombinationId = combination.Id,
                    PictureId = pictureId
                });
            }

            // The map stores the combination id, and also lists it under "combinations" in the
            // extra JSON.
            if (variantKey != null)
                await _services.MapService.SaveAsync(context.StoreId, WixEntityType.ProductVariant, variantKey, nameof(ProductAttributeCombination),
                    combination.Id, context.Run.Id, createdByPlugin, parentNopEntityId: product.Id,
                    extraJson: new JsonObject { ["combinations"] = new JsonArray(combination.Id) }.ToJsonString());

            // A heartbeat is sent after every CombinationsPerHeartbeat variants, counting from 1,
            // so long variant lists keep the run alive.
            if ((index + 1) % WixMigrationDefaults.CombinationsPerHeartbeat == 0)
                await HeartbeatIfDueAsync(context);
        }
    }

    /// <summary>
    /// Maps the product to the nop categories whose Wix categories hold it
    /// </summary>
    protected async Task SaveCategoriesAsync(MigrationContext context, Product product, string productId)
    {
        // A product that belongs to no Wix category is left as it is. Existing category links are
        // never removed.
        if (!(await GetProductCategoriesAsync(context)).TryGetValue(productId, out var categories))
            return;

        var existing = await _categoryService.GetProductCategoriesByProductIdAsync(product.Id);
        foreach (var (wixCategoryId, categoryId) in categories)
        {
            if (existing.Any(item => item.CategoryId == categoryId))
                continue;

            // The display order is the number of current links, and each new link is added to the
            // list, so successive inserts get increasing orders.
            var productCategory = new ProductCategory { ProductId = product.Id, CategoryId = categoryId, DisplayOrder = existing.Count };
            await _categoryService.InsertProductCategoryAsync(productCategory);
            existing.Add(productCategory);

            // Each link is mapped under a key built from the Wix category id and the product id.
            await _services.MapService.SaveAsync(context.StoreId, WixEntityType.CategoryProduct,
                WixKey.For(WixEntityType.CategoryProduct, wixCategoryId + "/" + productId), nameof(ProductCategory), productCategory.Id,
                context.Run.Id, createdByPlugin: true, parentNopEntityId: product.Id);
        }
    }

    /// <summary>
    /// Joins the product to the brand that the brand step mapped: as its vendor or as one of its manufacturers, as the brand mode says
    /// </summary>
    protected async Task SaveBrandAsync(MigrationContext context, Product product, JsonElement json)
    {
        // The brand key is read from the brand object, which WithBrandObject normalised during
        // extraction. No key, or no map for it, means there is no brand to join.
        var key = await BrandMigrator.GetBrandKeyAsync(_services.SlugHelper, WixJson.Get(json, "brand"));
        var map = string.IsNullOrEmpty(key) ? null : await _services.MapService.GetAsync(context.StoreId, key);
        if (map == null)
            return;

        // Vendor mode applies only when the map points to a Vendor, and the product is saved only
        // when its vendor actually changes.
        if (context.Settings.BrandMode == BrandMode.Vendor && map.NopEntityName == nameof(Vendor) && product.VendorId != map.NopEntityId)
        {
            product.VendorId = map.NopEntityId;
            await _productService.UpdateProductAsync(product);
        }

        // Manufacturer mode adds a link only when none exists for that manufacturer. Other vendor
        // or manufacturer links are left in place.
        if (context.Settings.BrandMode == BrandMode.Manufacturer && map.NopEntityName == nameof(Manufacturer) &&
            (await _manufacturerService.GetProductManufacturersByProductIdAsync(product.Id)).All(item => item.ManufacturerId != map.NopEntityId))
            await _manufacturerService.InsertProductManufacturerAsync(new ProductManufacturer { ProductId = product.Id, ManufacturerId = map.NopEntityId });
    }

    /// <summary>
    /// Loads one product
    /// </summary>
    protected async Task<LoadResult> LoadProductAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        var settings = context.Settings;
        var productId = WixKey.Id(row.SourceKey);
        // The name falls back to the Wix product id.
        var name = CommonHelper.EnsureMaximumLength(HtmlHelper.SingleLine(WixJson.Str(json, "name")) ?? productId, 400);
        var path = WixJson.Str(json, "urlOrId.uri") ?? WixJson.Str(json, "url.defaultCategory");
        // The slug falls back to the last segment of the path. For example,
        // "/product-page/blue-mug/" gives "blue-mug".
        var slug = WixJson.Str(json, "slug") ?? path?.TrimEnd('/').Split('/')[^1];
        var sku = WixJson.Str(json, "sku");
        var visible = WixJson.Bool(json, "visible", true);

        // A hidden product is skipped unless hidden products are imported.
        if (!visible && !settings.ImportHiddenProducts)
            return LoadResult.Skipped("hidden in Wix");

        // The hash of the staged JSON is compared by ShouldUpdate and stored in the final map
        // save.
        var hash = MigrationMapService.GetContentHash(row.Json);

        //look up the map and the entity
        var map = await _services.MapService.GetAsync(context.StoreId, row.SourceKey);
        var product = map != null ? await _productService.GetProductByIdAsync(map.NopEntityId) : null;
        // A deleted product counts as missing, so it is matched again or recreated.
        if (product?.Deleted == true)
            product = null;

        // An existing product whose source has not changed, as ShouldUpdate judges, is skipped.
        if (product != null && !ShouldUpdate(context, map, null, hash))
            return LoadResult.Skipped(null, product.Id);

        //the entity was created by an earlier run and the run was cancelled before the map saved
        var completing = product != null && string.IsNullOrEmpty(map!.ContentHash);
        // The plugin-created flag is taken from the map when one exists and defaults to true. A
        // product found by SKU or slug is marked as not created by the plugin.
        var createdByPlugin = map?.CreatedByPlugin ?? true;
        if (product == null && (product = await FindExistingProductAsync(context, sku, slug)) != null)
            createdByPlugin = false;

        var isNew = product == null;
        var now = DateTime.UtcNow;
        var variants = WixJson.Nodes(json, "variants");
        var first = variants.FirstOrDefault();
        // The product counts as multi-variant when any variant has choices.
        var multiVariant = variants.Any(variant => WixJson.Nodes(variant, "choices").Any());

        //copy the fields
        product ??= new Product
        {
            ProductType = ProductType.SimpleProduct,
            ProductTemplateId = (await _productTemplateService.GetAllProductTemplatesAsync()).FirstOrDefault()?.Id ?? 0,
            VisibleIndividually = true,
            IsShipEnabled = !string.Equals(WixJson.Str(json, "productType"), "DIGITAL", StringComparison.OrdinalIgnoreCase),
            OrderMinimumQuantity = 1,
            OrderMaximumQuantity = 10000,
            WarehouseId = context.Bag.TryGetValue(WixMigrationDefaults.BagDefaultWarehouseId, out var warehouseId) && warehouseId is int id ? id : 0,
            CreatedOnUtc = WixJson.Date(json, "creationTime") ?? now
        };

        // Publishing and the tax category are set only for new or completing products, or when
        // admin-editable fields may be overwritten, so admin edits survive ordinary reruns.
        if (isNew || completing || settings.OverwriteAdminEditableFields)
        {
            product.Published = settings.ProductPublishMode switch
            {
                ProductPublishMode.AllPublished => true,
                ProductPublishMode.AllUnpublished => false,
                _ => visible
            };
            if (settings.DefaultTaxCategoryId > 0)
                product.TaxCategoryId = settings.DefaultTaxCategoryId;
        }

        // Content fields are written only for new products or products the plugin created, so a
        // product matched by SKU or slug keeps its own texts.
        if (isNew || createdByPlugin)
        {
            var plainText = WixJson.Str(json, "shortDescription") ?? WixJson.Str(json, "plainTextDescription");
            // The HTML "description" is preferred. Without it, the plain text is HTML-encoded and
            // wrapped in a paragraph.
            var description = WixJson.Str(json, "description") ?? (string.IsNullOrWhiteSpace(plainText) ? null : $"<p>{HtmlHelper.Encode(plainText)}</p>");

            //info sections follow the description: the V1 source writes them as "brands" (title, brandUrl), the V3 source as "tags"
            if (settings.ImportInfoSections)
            {
                // Appending to a null description just yields the appended text, so sections still
                // appear when there is no description.
                foreach (var section in WixJson.Nodes(json, "brands"))
                    description += $"<h3>{HtmlHelper.Encode(WixJson.Str(section, "title"))}</h3>{WixJson.Str(section, "brandUrl")}";
                foreach (var section in WixJson.Strings(json, "tags").Where(text => text != plainText))
                    description += $"<p>{HtmlHelper.Encode(section)}</p>";
            }

            product.Name = name;
            product.FullDescription = await CleanHtmlAsync(context, description, name);
            // The short description comes from the plain text when there is any, otherwise from
            // the text of the cleaned full description, and is truncated to 300 characters.
            product.ShortDescription = settings.GenerateShortDescription
                ? HtmlHelper.Truncate(string.IsNullOrWhiteSpace(plainText) ? HtmlHelper.TextFromHtml(product.FullDescription) : plainText, ShortDescriptionLength)
                : null;
            product.MetaTitle = CommonHelper.EnsureMaximumLength(HtmlHelper.SingleLine(WixJson.Str(json, "seoInformation.title") ?? WixJson.Str(json, "seo.title")) ?? name, 400);
            product.MetaDescription = WixJson.Str(json, "seoInformation.description") ?? WixJson.Str(json, "seo.description");
            product.Gtin = CommonHelper.EnsureMaximumLength(WixJson.Str(json, "gtin") ?? WixJson.Str(first, "upc"), 400);
            product.LimitedToStores = settings.LimitToTargetStore;
        }

        //price, weight and stock come from the first variant; the V3 source writes the compare-at price as "deliveryTimeId"
        var currency = WixJson.Str(json, "currency") ?? WixJson.Str(json, "currencyCode");
        var tracked = WixJson.BoolN(first, "stockTrackingIsEnabled") ?? WixJson.Bool(first, "trackQuantity");
        var weight = WixJson.Dec(first, "weight") ?? WixJson.Dec(first, "overriddenWeight");

        // Multi-variant products take the configured SKU when one is set. Variant SKUs are stored
        // on the combinations.
        product.Sku = CommonHelper.EnsureMaximumLength(multiVariant && !string.IsNullOrEmpty(settings.ProductSkuForMultiVariant) ? settings.ProductSkuForMultiVariant : sku, 400);
        // The price is taken from the first variant's "price", then its "retailPrice", then the
        // product's money "price", then 0, and is converted into the primary currency.
        product.Price = await ToPrimaryAsync(context, WixJson.Dec(first, "price") ?? WixJson.Dec(first, "retailPrice") ?? WixJson.MoneyN(json, "price") ?? 0m, currency);
        product.OldPrice = await ToPrimaryAsync(context, WixJson.Dec(first, "priceOld") ?? WixJson.Dec(first, "deliveryTimeId") ?? 0m, currency);
        product.ProductCost = await ToPrimaryAsync(context, WixJson.Dec(first, "productCost") ?? 0m, currency);
        // The weight is converted to the base unit from the site's weight unit, falling back to
        // the configured unit.
        if (weight.HasValue)
            (product.Weight, _) = await _services.WeightHelper.ToBaseWeightAsync(weight.Value, context.Site?.WeightUnit ?? settings.WeightUnit);
        // A multi-variant product manages stock by attributes if any variant tracks stock. A
        // single-variant product manages stock only when its first variant is tracked.
        product.ManageInventoryMethod = multiVariant
            ? variants.Any(variant => WixJson.BoolN(variant, "stockTrackingIsEnabled") ?? WixJson.Bool(variant, "trackQuantity")) ? ManageInventoryMethod.ManageStockByAttributes : ManageInventoryMethod.DontManageStock
            : tracked ? ManageInventoryMethod.ManageStock : ManageInventoryMethod.DontManageStock;
        // Multi-variant stock is kept on the combinations, so the product's stock quantity is left
        // alone.
        if (!multiVariant)
            product.StockQuantity = tracked ? WixJson.Int(first, "stock") ?? WixJson.Int(first, "quantity") ?? 0 : 0;
        // Backorders below zero are allowed when the setting is on and any variant is
        // backorderable.
        product.BackorderMode = settings.AllowBackordersForPreorder && variants.Any(variant => WixJson.Bool(variant, "backorderable"))
            ? BackorderMode.AllowQtyBelow0
            : BackorderMode.NoBackorders;
        product.UpdatedOnUtc = now;

        // A new product is mapped right after insert without a hash, so a run stopped after this
        // point is picked up as completing next time.
        if (isNew)
        {
            await _productService.InsertProductAsync(product);
            await _services.MapService.SaveAsync(context.StoreId, WixEntityType.Product, row.SourceKey, nameof(Product), product.Id, context.Run.Id, createdByPlugin, slug);
        }
        else
        {
            await _productService.UpdateProductAsync(product);
        }

        //slug
        if (isNew || completing || settings.OverwriteAdminEditableFields || string.IsNullOrEmpty(await _services.UrlRecordService.GetActiveSlugAsync(product.Id, nameof(Product), 0)))
            await _services.SlugHelper.EnsureSlugAsync(product, slug, name);

        // Store mappings, categories and the brand are applied after the save, because they need
        // the product id.
        await SaveStoreMappingAsync(context, product);
        await SaveCategoriesAsync(context, product, productId);
        await SaveBrandAsync(context, product, json);

        //ribbon
        var ribbon = HtmlHelper.SingleLine(WixJson.Str(json, "ribbon.name") ?? WixJson.Str(json, "ribbon"));
        // The ribbon is added as a tag, with a case-insensitive check, and existing tags are kept.
        if (settings.ImportRibbonsAsTags && !string.IsNullOrEmpty(ribbon))
        {
            var tags = (await _productTagService.GetAllProductTagsByProductIdAsync(product.Id)).Select(tag => tag.Name).ToList();
            if (!tags.Contains(ribbon, StringComparer.OrdinalIgnoreCase))
                await _productTagService.UpdateProductTagsAsync(product, tags.Append(ribbon).ToArray());
        }

        //options, then modifiers
        var options = new Dictionary<string, Dictionary<string, (ProductAttributeMapping, ProductAttributeValue)>>(StringComparer.OrdinalIgnoreCase);
        var optionNodes = WixJson.Nodes(json, "options");
        for (var index = 0; index < optionNodes.Count; index++)
            options[WixJson.Str(optionNodes[index], "name") ?? string.Empty] = await SaveAttributeAsync(context, product, optionNodes[index], index, true);

        if (settings.ModifiersMode == ModifiersMode.ProductAttributes)
        {
            var modifiers = WixJson.Nodes(json, "modifiers");
            for (var index = 0; index < modifiers.Count; index++)
                await SaveAttributeAsync(context, product, modifiers[index], optionNodes.Count + index, WixJson.Bool(modifiers[index], "required"));
        }

        //media, with the variant images ("media.payload" and "payloadOverride" of the V3 source, "managedImageUrlOrId" of the V1 source)
        var variantImages = settings.ImportVariantImagesAsCombinationPictures
            ? variants.Select(variant => WixJson.Str(variant, "media.payload") ?? WixJson.Str(variant, "payloadOverride") ?? WixJson.Str(variant, "managedImageUrlOrId")).ToList()
            : new List<string>();
        // Media come from "media" followed by "imageMedia".
        var pictureIds = await SaveMediaAsync(context, product, productId, WixJson.Nodes(json, "media").Concat(WixJson.Nodes(json, "imageMedia")).ToList(), variantImages);

        // Runs after the options and media, because it needs their value dictionary and picture
        // ids.
        await SaveVariantsAsync(context, product, productId, variants, options, pictureIds, currency, createdByPlugin);

        // This final save writes the hash and source path, which marks the product as complete for
        // the next run.
        await _services.MapService.SaveAsync(context.StoreId, WixEntityType.Product, row.SourceKey, nameof(Product), product.Id, context.Run.Id,
            createdByPlugin, slug, 0, null, hash, null, GetSourcePath(context, path));

        // A completed product that was left unfinished is reported as Inserted.
        return isNew || completing ? LoadResult.Inserted(product.Id) : LoadResult.Updated(product.Id);
    }

    #endregion

    #region IEntityMigrator

    /// <summary>
    /// Each catalog product becomes a root row keyed by its Wix id, with a string brand wrapped
    /// into an object.
    /// </summary>
    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);

        var source = RequireCatalog(context);
        var catalogContext = GetCatalogContext(context);

        var rows = await ExtractPagedAsync(context, "products", WixMigrationDefaults.MaxPageSize,
            (cursor, size) => source.ReadProductPagesAsync(catalogContext, cursor, size, context.CancellationToken),
            (product, position) => RootRow(context, WixEntityType.Product, WixKey.For(WixKey.Product, WixJson.Str(product, "id")), position, WithBrandObject(product)));

        await EndExtractAsync(context, rows);
    }

    public override async Task LoadAsync(MigrationContext context)
    {
        // Staged product rows are loaded in batches, one LoadProductAsync call per row.
        await LoadRootsAsync(context, [WixEntityType.Product], WixMigrationDefaults.LoadBatchProducts, null,
            (row, json) => LoadProductAsync(context, row, json));
    }

    /// <summary>
    /// Lets Ricos product links of later steps reach the migrated products, by Wix product id and by Wix slug
    /// </summary>
    public override async Task PostLoadAsync(MigrationContext context)
    {
        // Maps the Wix product id, and the Wix slug when the map kept one, to "/" plus the
        // product's active nop slug. Products without an active slug are left out.
        var productUrls = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var map in await _services.MapService.GetByTypeAsync(context.StoreId, WixEntityType.Product))
        {
            var slug = map.NopEntityId > 0 ? await _services.UrlRecordService.GetActiveSlugAsync(map.NopEntityId, nameof(Product), 0) : null;
            if (string.IsNullOrEmpty(slug))
                continue;

            productUrls[WixKey.Id(map.SourceKey)] = "/" + slug;
            // A later map overwrites an earlier entry that has the same key.
            if (!string.IsNullOrEmpty(map.Slug))
                productUrls[map.Slug] = "/" + slug;
        }

        // Stored in the run bag for later steps to read.
        context.Bag[RicosLinkKeys.ProductUrlLookupKey] = productUrls;
    }

    #endregion
}
