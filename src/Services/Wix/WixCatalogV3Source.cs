/*
 * Reads a Wix Stores v3 catalog through the shared paged reader and REST client, turns each raw
 * JSON record into the toolkit's canonical JsonObject shape and returns the results as WixPage
 * batches. Product pages do the most work. The distinct product ids on each page drive a bulk
 * variants read with a per-product fallback, plus one inventory read, and ToCanonicalProduct
 * merges the grouped results. Category pages fetch each category's product ids before conversion,
 * brand pages are mapped directly, and inventory pages walk a caller-supplied id list in batches
 * behind a "v3-inv:" offset cursor. The variant and inventory helpers return null when data could
 * not be read and an empty list when none was found, and that difference ends up in the
 * variantsUnavailable and inventoryUnavailable flags.
 */
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;

/// <summary>
/// Implements IWixCatalogSource for WixCatalogVersion.V3. Every read and conversion step except the
/// static helpers is virtual, so a subclass can replace a single step.
/// </summary>
public class WixCatalogV3Source : WixCatalogSourceBase, IWixCatalogSource
{
    /// <summary>
    /// Base field set for product queries. ReadProductPagesAsync copies it into a fresh JsonArray
    /// on each call before appending MEDIA_ITEMS_INFO, so this shared array itself is never
    /// modified.
    /// </summary>
    private static readonly string[] ProductFields =
    {
        "CATEGORIES_INFO", "MARKETING_DATA", "SEO_DATA", "URL", "CURRENCY", "PLAIN_DESCRIPTION",
        "INFO_SECTION", "DIRECT_CATEGORIES_INFO", "BREADCRUMBS_INFO", "VARIANT_OPTION_CHOICE_NAMES", "WEIGHT_MEASUREMENT_UNIT_INFO",
    };

    /// <summary>
    /// Both dependencies go to the base class and are used below as _pagedReader and _client.
    /// </summary>
    public WixCatalogV3Source(WixPagedReader pagedReader, WixRestClient client)
        : base(pagedReader, client)
    {
    }

    /// <summary>
    /// Access counts as granted unless the site state reports StoresAdmin as PermissionMissing.
    /// When context.Site is null, the null-conditional gives a null status, which is not
    /// PermissionMissing, so the result is true.
    /// </summary>
    protected static bool HasAdminAccess(WixCatalogContext context)
    {
        return context.Site?.GetState(StepRequirement.StoresAdmin).Status != WixRequirementStatus.PermissionMissing;
    }

    /// <summary>
    /// Maps each requested id to its raw variant elements. A product gets an empty list when
    /// nothing was found, a list holding the product document itself when the per-product fallback
    /// succeeded, or null when that fallback failed. Authentication errors in the fallback are not
    /// caught and reach the caller.
    /// </summary>
    protected virtual async Task<IDictionary<string, IList<JsonElement>>> ReadVariantsAsync(
        WixCatalogContext context,
        IList<string> productIds,
        CancellationToken cancellationToken)
    {
        // Keys are case-insensitive, so ToDictionary throws if two ids differ only by case.
        // ReadProductPagesAsync deduplicates its ids the same way before calling.
        var result = productIds.ToDictionary(id => id, _ => (IList<JsonElement>)new List<JsonElement>(), StringComparer.OrdinalIgnoreCase);
        if (!productIds.Any())
        {
            return result;
        }

        // Starts as every id, so if the bulk query below is rejected, each product is read
        // individually.
        IList<string> fallbackIds = productIds;

        // isVisible is requested only when HasAdminAccess reports admin access.
        var fields = HasAdminAccess(context)
            ? new JsonArray { "id", "price", "isVisible" }
            : new JsonArray { "id", "price" };

        // One $in filter on productOptionsExtendedFields.productId selects the variants of every
        // requested product in a single paged query.
        var body = new JsonObject
        {
            ["cursorPaging"] = new JsonObject { ["filter"] = new JsonObject { ["productOptionsExtendedFields.productId"] = new JsonObject { ["$in"] = new JsonArray(productIds.Select(id => (JsonNode)id).ToArray()) } } },
            ["fields"] = fields,
        };
        try
        {
            await foreach (var page in _pagedReader.ReadPagesAsync(
                               context.Settings,
                               WixEndpoints.VariantsV3,
                               body, null, null,
                               pageSize: WixMigrationDefaults.LargePageSize,
                               cancellationToken: cancellationToken))
            {
                foreach (var item in page.Items)
                {
                    // The owning product id comes from productId or else extendedFields.productId.
                    // Items with no id, or with an id that was not requested, are dropped.
                    var productId = WixJson.Str(item, "productId") ?? WixJson.Str(item, "extendedFields.productId");
                    if (!string.IsNullOrEmpty(productId) && result.TryGetValue(productId, out var list))
                    {
                        list.Add(item);
                    }
                }
            }

            // Only products the bulk query returned nothing for are retried one by one. For
            // example, with ids a, b and c and variants found only for a, the loop below reads b
            // and c.
            fallbackIds = result.Where(pair => pair.Value.Count == 0).Select(pair => pair.Key).ToList();
        }
        catch (WixApiException exception) when (exception.IsPermissionDenied || exception.IsNotFound || exception.StatusCode == 400)
        {
            await context.WarnOnceAsync("wix-v3-variants-permission", $"Could not enumerate variants for filtered products ({exception.Message}), falling back to per-product reads.");
        }

        foreach (var productId in fallbackIds)
        {
            // Resets the entry so the fallback result replaces anything collected earlier instead
            // of adding to it.
            result[productId] = new List<JsonElement>();
            try
            {
                // The per-product request asks only for options, id and price, repeating the
                // fields key once for each value.
                var path = string.Format(WixEndpoints.ProductV3PathFormat, productId);
                var query = new[]
                {
                    new KeyValuePair<string, string>("fields", "options"),
                    new KeyValuePair<string, string>("fields", "id"),
                    new KeyValuePair<string, string>("fields", "price"),
                };
                // The product document becomes the single entry in the list. If the response has
                // no product node, the list stays empty.
                if (WixJson.Get(await _client.GetJsonAsync(context.Settings, path, query, cancellationToken), "product") is { } product)
                    result[productId].Add(product);
            }
            catch (WixApiException exception) when (exception.IsAuthenticationError is false)
            {
                await context.WarnOnceAsync("wix-v3-variants-" + productId, $"Could not read variants for product {productId}: {exception.Message}");
                result[productId] = null;
            }
        }

        return result;
    }

    /// <summary>
    /// Returns every v3 inventory record for the given products, an empty list when no ids are
    /// given, or null when inventory cannot be read. Callers treat null as unavailable and an empty
    /// list as no records.
    /// </summary>
    protected virtual async Task<IList<JsonElement>> ReadInventoryItemsAsync(
        WixCatalogContext context,
        IList<string> productIds,
        CancellationToken cancellationToken)
    {
        var items = new List<JsonElement>();
        if (!productIds.Any())
        {
            return items;
        }

        var inventoryStatus = context.Site?.GetState(StepRequirement.Inventory).Status;
        // Only a PermissionMissing status skips the request. A null Site or any other status still
        // attempts the read.
        if (inventoryStatus is WixRequirementStatus.PermissionMissing)
        {
            await context.WarnOnceAsync("wix-v3-inventory-permission", "Skipping v3 inventory read because the token lacks the WIX_STORES Inventory permission.");
            return null;
        }

        var body = new JsonObject
        {
            ["cursorPaging"] = new JsonObject { ["filter"] = new JsonObject { ["variants.productId"] = new JsonObject { ["$in"] = new JsonArray(productIds.Select(id => (JsonNode)id).ToArray()) } } },
        };
        try
        {
            // Every page is collected into one list before returning, so a failure on a later page
            // discards the earlier pages and leads to null.
            await foreach (var page in _pagedReader.ReadPagesAsync(context.Settings, WixEndpoints.InventoryV3, body, null, null, pageSize: WixMigrationDefaults.LargePageSize, cancellationToken: cancellationToken))
            {
                items.AddRange(page.Items);
            }

            return items;
        }
        catch (WixApiException exception) when (exception.IsAuthenticationError is false)
        {
            await context.WarnOnceAsync("wix-v3-inventory-permission", $"Could not read v3 inventory ({exception.Message}); stock levels will be imported by product instead.");
            return null;
        }
    }

    /// <summary>
    /// Builds the canonical media list for a product. It prefers media.itemsInfo.items and falls
    /// back to the single media.mainMedia element only when that list is empty.
    /// </summary>
    protected static JsonArray ReadMedia(JsonElement product)
    {
        var result = new JsonArray();

        var mediaNodes = WixJson.Nodes(product, "media.itemsInfo.items");
        if (!mediaNodes.Any())
        {
            var mainMedia = WixJson.Get(product, "media.mainMedia");
            if (mainMedia.HasValue)
            {
                mediaNodes = new List<JsonElement> { mainMedia.Value };
            }
        }

        foreach (var node in mediaNodes)
        {
            // An item is an image when itemType is IMAGE in any case or when it has an image
            // property. Every other item is handled as video.
            var mediaType = string.Equals(WixJson.Str(node, "itemType"), "IMAGE", StringComparison.OrdinalIgnoreCase) || WixJson.Get(node, "image") != null ? "image" : "video";
            string url;
            string thumbnail = null;
            string videoUrl = null;
            int? width;
            int? height;
            if (mediaType == "image")
            {
                // Picks the widest resolution, treating a missing widthPixels as 0. With no
                // resolutions, FirstOrDefault returns a default JsonElement whose ValueKind is
                // Undefined, and the checks below turn that into nulls.
                var resolution = WixJson.Nodes(node, "resolutions").OrderByDescending(resolution => WixJson.Int(resolution, "widthPixels") ?? 0).FirstOrDefault();
                thumbnail = resolution.ValueKind == JsonValueKind.Object ? WixJson.Str(resolution, "url") : null;
                // The main image address prefers originalFileUrl, then fileUrl, then url,
                // independently of the chosen resolution.
                url = WixJson.Str(node, "originalFileUrl") ?? WixJson.Str(node, "fileUrl") ?? WixJson.Str(node, "url");
                width = resolution.ValueKind == JsonValueKind.Object ? WixJson.Int(resolution, "widthPixels") : null;
                height = resolution.ValueKind == JsonValueKind.Object ? WixJson.Int(resolution, "heightPixels") : null;
            }
            else
            {
                videoUrl = WixJson.Str(node, "videoUrl") ?? WixJson.Str(node, "url");
                // For videos, the main url is the thumbnail passed through WixMedia.Url, and the
                // playable address is kept separately in videoUrl.
                url = WixMedia.Url(WixJson.Str(node, "thumbnailUrl") ?? WixJson.Str(node, "thumbnail"));
                width = WixJson.Int(node, "widthPixels");
                height = WixJson.Int(node, "heightPixels");
            }

            // Items with no usable address of any kind are skipped rather than emitted empty.
            if (string.IsNullOrEmpty(url) && string.IsNullOrEmpty(thumbnail) && string.IsNullOrEmpty(videoUrl))
            {
                continue;
            }

            // The id falls back to fileName. The last argument is the video address for videos and
            // the widest resolution's address for images.
            result.Add(Media(WixJson.Str(node, "id") ?? WixJson.Str(node, "fileName"), url, width, height, WixJson.Str(node, "altText"), mediaType, videoUrl ?? thumbnail));
        }

        return result;
    }

    /// <summary>
    /// Maps one raw v3 product, its variants and its inventory records into the canonical product.
    /// A null variants or inventoryItems argument is converted as an empty list but also sets the
    /// matching unavailable flag at the end.
    /// </summary>
    protected virtual JsonObject ToCanonicalProduct(WixCatalogContext context, JsonElement product, IList<JsonElement> variants, IList<JsonElement> inventoryItems)
    {
        var options = new JsonArray();
        foreach (var option in WixJson.Nodes(product, "options"))
        {
            var values = new JsonArray();
            foreach (var choice in WixJson.Nodes(option, "choicesSettings.choices"))
            {
                var images = new JsonArray();
                // Choice images come from goverraPath levels first, then path levels. Each level
                // contributes entityName, name or the original image URL, and levels that give
                // none of these are skipped.
                foreach (var level in WixJson.Nodes(choice, "goverraPath").Concat(WixJson.Nodes(choice, "path")))
                {
                    var name = WixJson.Str(level, "entityName") ?? WixJson.Str(level, "name") ?? WixMedia.OriginalUrl(WixJson.Str(level, "imageUrl"));
                    if (!string.IsNullOrEmpty(name))
                    {
                        images.Add(name);
                    }
                }

                // name and name2 both carry the choice's value.
                var value = new JsonObject { ["id"] = Text(WixJson.Str(choice, "choiceId")), ["name"] = Text(WixJson.Str(choice, "value")), ["name2"] = Text(WixJson.Str(choice, "value")) };
                // Uses colorCode when present, otherwise the first entry of colorCodes, which
                // becomes null if that entry is not a string.
                value["colorSquaresRgb"] = Text(WixJson.Str(choice, "colorCode") ?? WixJson.Nodes(choice, "colorCodes").Select(code => code.ValueKind == JsonValueKind.String ? code.GetString() : null).FirstOrDefault());
                value["image"] = images;
                // A choice with no selected flag counts as selected.
                value["selected"] = WixJson.Bool(choice, "selected", true);
                values.Add(value);
            }

            // Options without optionRenderType default to the radio control type.
            options.Add(new JsonObject
            {
                ["id"] = Text(WixJson.Str(option, "id")),
                ["name"] = Text(WixJson.Str(option, "name")),
                ["controlType"] = WixJson.Str(option, "optionRenderType") ?? "radio",
                ["values"] = values,
            });
        }

        var modifiers = new JsonArray();
        foreach (var modifier in WixJson.Nodes(product, "modifiers"))
        {
            // Without modifierRenderType, a modifier with freeTextSettings renders as text and any
            // other modifier as radio.
            var renderType = WixJson.Str(modifier, "modifierRenderType") ?? (WixJson.Get(modifier, "freeTextSettings").HasValue ? "text" : "radio");
            var values = new JsonArray();
            foreach (var choice in WixJson.Nodes(modifier, "choicesSettings.choices"))
            {
                // A choice name falls back to key, and a missing addedPrice becomes 0.
                values.Add(new JsonObject { ["name"] = Text(WixJson.Str(choice, "name") ?? WixJson.Str(choice, "key")), ["price"] = Number(WixJson.MoneyN(choice, "addedPrice") ?? 0m), ["colorSquaresRgb"] = Text(WixJson.Str(choice, "colorCode")) });
            }

            // A modifier is optional unless mandatory is set, and the free-text length limit and
            // price default to 0 when absent.
            modifiers.Add(new JsonObject
            {
                ["id"] = Text(WixJson.Str(modifier, "id")),
                ["name"] = Text(WixJson.Str(modifier, "name") ?? WixJson.Str(modifier, "freeTextSettings.title")),
                ["controlType"] = renderType,
                ["required"] = WixJson.Bool(modifier, "mandatory", false),
                ["maxLength"] = WixJson.Int(modifier, "freeTextSettings.maxCharCount") ?? 0,
                ["price"] = Number(WixJson.MoneyN(modifier, "freeTextSettings.defaultAddedPrice") ?? 0m),
                ["title"] = Text(WixJson.Str(modifier, "freeTextSettings.title")),
                ["values"] = values,
            });
        }

        // Inventory records are indexed by sku, ignoring case. Records without a sku share the
        // empty key, which no variant reaches because variants without a code skip the lookup
        // below.
        var byVariant = (inventoryItems ?? new List<JsonElement>()).GroupBy(item => WixJson.Str(item, "sku") ?? string.Empty, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => (IList<JsonElement>)group.ToList(), StringComparer.OrdinalIgnoreCase);
        var variantItems = new JsonArray();
        foreach (var variant in variants ?? new List<JsonElement>())
        {
            // The variant code comes from sku or else extendedFields.sku.
            var code = WixJson.Str(variant, "sku") ?? WixJson.Str(variant, "extendedFields.sku");
            var values = new JsonArray();
            // Both choice lists are concatenated, so a variant carrying choices and
            // choicesSettings.choices contributes entries from each.
            foreach (var choice in WixJson.Nodes(variant, "choices").Concat(WixJson.Nodes(variant, "choicesSettings.choices")))
            {
                values.Add(new JsonObject { ["optionName"] = Text(WixJson.Str(choice, "optionChoiceNames.optionName")), ["value"] = Text(WixJson.Str(choice, "optionChoiceNames.choiceName")), ["colorSquareRgb"] = Text(WixJson.Str(choice, "optionChoiceNames.renderType")), ["choiceId"] = Text(WixJson.Str(choice, "optionChoiceIds.choiceId")) });
            }

            // active defaults to true when visible is absent. The money readers can return null,
            // which is passed to Number as is.
            var item = new JsonObject { ["id"] = Text(WixJson.Str(variant, "id")), ["code"] = Text(code), ["gtin"] = Text(WixJson.Str(variant, "gtin")), ["mpn"] = Text(WixJson.Str(variant, "mpn")), ["active"] = WixJson.Bool(variant, "visible", true), ["retailPrice"] = Number(WixJson.MoneyN(variant, "price.actualPrice.amount")), ["deliveryTimeId"] = Number(WixJson.MoneyN(variant, "price.compareAtPrice.amount")), ["productCost"] = Number(WixJson.MoneyN(variant, "revenueDetails.cost.amount")), ["overriddenWeight"] = Number(WixJson.Dec(variant, "inventoryItem.weight.value")), ["choices"] = values, ["noLongerSubscribed"] = false, ["backInStockLogId"] = 0, ["isPickupEnabled"] = WixJson.Bool(variant, "physicalProperties.isShippable", true), ["isShippingEnabled"] = WixJson.Bool(variant, "physicalProperties.isShippable", false) };
            // payloadOverride takes the first available of the image URL, the video URL or the
            // plain mainMedia URL.
            item["payloadOverride"] = Text(WixJson.Str(variant, "media.mainMedia.image.url") ?? WixJson.Str(variant, "media.mainMedia.video.url") ?? WixJson.Str(variant, "media.mainMedia.url"));
            item["pictures"] = new JsonArray();
            var mainMedia = WixJson.Get(variant, "media.mainMedia");
            // media is null for a variant without mainMedia, which also leaves that variant out of
            // the variantMedia choice below.
            item["media"] = mainMedia.HasValue
                ? new JsonObject { ["altText"] = Text(WixJson.Str(mainMedia.Value, "altText")), ["payload"] = Text(WixJson.Str(mainMedia.Value, "url")) }
                : null;
            // Inventory is applied only when a non-empty code matches an indexed sku.
            if (!string.IsNullOrEmpty(code) && byVariant.TryGetValue(code, out var variantInventory))
            {
                ApplyInventory(item, variantInventory);
            }

            variantItems.Add(item);
        }

        // Tags combine plainDescription with each additionalInfoSections plainContent, dropping
        // blank text and case-insensitive duplicates. For example, "Soft", "soft" and " " give the
        // single tag "Soft".
        var tags = new JsonArray(new[] { WixJson.Str(product, "plainDescription") }.Concat(WixJson.Nodes(product, "additionalInfoSections").Select(item => WixJson.Str(item, "plainContent"))).Where(text => !string.IsNullOrWhiteSpace(text)).Distinct(StringComparer.OrdinalIgnoreCase).Select(tag => (JsonNode)tag).ToArray());
        var specs = new JsonArray();
        foreach (var attribute in WixJson.Nodes(product, "productAttributesV2"))
        {
            // display copies attributeOrder only when the attribute has no value, and is null
            // otherwise.
            specs.Add(new JsonObject { ["name"] = Text(WixJson.Str(attribute, "name") ?? WixJson.Str(attribute, "productAttribute.name")), ["value"] = Text(WixJson.Str(attribute, "value")), ["display"] = string.IsNullOrEmpty(WixJson.Str(attribute, "value")) ? Copy(WixJson.Get(attribute, "attributeOrder")) : null });
        }

        var customizations = new JsonArray();
        foreach (var field in WixJson.Nodes(product, "customTextFields"))
        {
            var title = WixJson.Str(field, "title");
            // Custom text fields without a title are skipped.
            if (!string.IsNullOrEmpty(title))
            {
                customizations.Add(new JsonObject { ["name"] = title, ["maxLength"] = WixJson.Int(field, "maxCharCount") ?? 0 });
            }
        }

        var brandId = WixJson.Str(product, "brand.id");
        var brandName = WixJson.Str(product, "brand.name");
        // Any value other than BUTTON in any case, including a missing one, maps to INLINE.
        var sizeChartView = string.Equals(WixJson.Str(product, "mediaSettings.sizeChart.sizeChartView"), "BUTTON", StringComparison.OrdinalIgnoreCase) ? "BUTTON" : "INLINE";
        var ribbons = WixJson.Nodes(product, "ribbons");
        // Takes the media of the first variant that has some. DeepClone is required because a
        // JsonNode already attached to a variant cannot be added to a second parent.
        var variantMedia = variantItems.FirstOrDefault(item => item?["media"] != null)?["media"]?.DeepClone();
        // A BUTTON product without variant media still gets an object with both properties set
        // explicitly to null, instead of a null value.
        if (variantMedia == null && sizeChartView == "BUTTON")
        {
            var placeholder = new JsonObject();
            placeholder["altText"] = null;
            placeholder["payload"] = null;
            variantMedia = placeholder;
        }

        // sku falls back to the first variant's code only when the product has no options. For
        // example, a product with no sku, no options and one variant coded X gets sku X.
        var result = new JsonObject
        {
            ["id"] = Text(WixJson.Str(product, "id")),
            ["sku"] = Text(WixJson.Str(product, "sku") ?? (options.Count == 0 ? variantItems.FirstOrDefault()?["code"]?.GetValue<string>() : null)),
            ["gtin"] = Text(WixJson.Str(product, "gtin")),
            ["name"] = Text(WixJson.Str(product, "name")),
            ["sortOrder"] = Text(WixJson.Str(product, "numericId")),
            ["visible"] = WixJson.Bool(product, "visible", true),
            ["preventAutoVisibilityManagement"] = WixJson.BoolN(product, "manageVariants"),
            ["productTypeId"] = sizeChartView,
            ["shortDescription"] = Text(WixJson.Str(product, "plainDescription")),
            ["price"] = Copy(WixJson.Get(product, "price.actualPrice")),
            ["supplierName"] = Text(WixJson.Str(product, "supplierName")),
            ["ribbon"] = Text(WixJson.Str(product, "ribbon.text")),
        };
        // Currency falls back to the site currency when the product price has none.
        result["currencyCode"] = Text(WixJson.Str(product, "price.currency") ?? context.Site?.CurrencyCode);
        result["creationTime"] = Text(WixJson.Str(product, "createdDate") ?? WixJson.Str(product, "createdTime"));
        // A brand object is emitted when there is an id or a non-blank name, with the name
        // trimmed. Otherwise brand is null.
        result["brand"] = !string.IsNullOrEmpty(brandId) || !string.IsNullOrWhiteSpace(brandName)
            ? new JsonObject { ["id"] = Text(brandId), ["name"] = Text(brandName?.Trim()) }
            : null;
        result["tags"] = tags;
        result["localSpecs"] = specs;
        result["seo"] = ReadSeo(product);
        // defaultCategory prefers the relative path of productPageUrl.regionalUrl and otherwise
        // builds one from ProductUrlPrefix and the slug.
        result["url"] = new JsonObject
        {
            ["canonicalUrl"] = Text(WixJson.Str(product, "productPageUrl.base")),
            ["defaultCategory"] = Text(RelativePath(WixJson.Str(product, "productPageUrl.regionalUrl")) ?? BuildPath(context.Settings.ProductUrlPrefix, WixJson.Str(product, "slug"))),
        };
        result["imageMedia"] = ReadMedia(product);
        result["options"] = options;
        result["modifiers"] = modifiers;
        result["variants"] = variantItems;
        result["customizations"] = customizations;
        // A product is marked discontinued only when it has ribbons and is hidden. Because visible
        // defaults to true, a product without that flag is never marked.
        result["isDiscontinued"] = ribbons.Any() && !WixJson.Bool(product, "visible", true);
        result["manufacturerCountryImageUrl"] = variantMedia;
        result["supplier"] = Text(WixJson.Str(product, "supplierId"));
        // These flags let consumers tell data that could not be read from data that is absent.
        result["variantsUnavailable"] = variants == null;
        result["inventoryUnavailable"] = inventoryItems == null;
        return result;
    }

    /// <summary>
    /// Maps a raw v3 category and its already-fetched product ids into the canonical category
    /// object.
    /// </summary>
    protected virtual JsonObject ToCanonicalCategory(WixCatalogContext context, JsonElement category, IList<string> productIds)
    {
        var id = WixJson.Str(category, "id");
        var description = WixJson.Str(category, "description");
        var items = new JsonArray();
        // Each id string converts implicitly to a JsonNode as it is added.
        foreach (var item in productIds)
        {
            items.Add(item);
        }

        // The description is HTML-encoded, newlines become <br /> and the text is wrapped in a
        // paragraph, so "A & B", a newline and "C" become "<p>A &amp; B<br />C</p>". An empty
        // description gives null. Both code and uri derive from the category id.
        return new JsonObject
        {
            ["id"] = Text(WixJson.Str(category, "id")),
            ["name"] = Text(WixJson.Str(category, "name")),
            ["code"] = Text(id),
            ["visibleInStore"] = WixJson.Bool(category, "visible", true),
            ["allProductsCollection"] = string.Equals(WixJson.Str(category, "entryType"), WixMigrationDefaults.AllProductsCategoryHandle, StringComparison.OrdinalIgnoreCase),
            ["description"] = Text(string.IsNullOrEmpty(description) ? null : $"<p>{WebUtility.HtmlEncode(description).Replace("\n", "<br />")}</p>"),
            ["seo"] = Copy(WixJson.Get(category, "seoData")),
            ["primaryMedia"] = Text(WixMedia.Url(WixJson.Str(category, "media.mainMedia.image.url") ?? WixJson.Str(category, "media[0].image.url") ?? WixJson.Str(category, "mediaItems[0].image"))),
            ["siteNavigation"] = Text(WixJson.Str(category, "navigationId")),
            ["optionLocaleName"] = Text(WixJson.Str(category, "uri")),
            ["sortOrder"] = WixJson.Int(category, "sortOrder") ?? 0,
            ["parentCategoryId"] = Text(WixJson.Str(category, "parentCategory.id")),
            ["seoInformation"] = ReadSeo(category),
            ["uri"] = Text(BuildPath(context.Settings.CategoryUrlPrefix, id)),
            ["pageTitle"] = Text(WixJson.Str(category, "seoData.tags.title")),
            ["pageDescription"] = Text(WixJson.Str(category, "seoData.tags.descriptionTag")),
            ["productIds"] = items,
        };
    }

    /// <summary>
    /// Groups one product's inventory records by variantId, with records lacking one sharing the
    /// empty key, and applies each group to a variant entry. observedAt is the latest lastUpdated
    /// in round-trip "O" format.
    /// </summary>
    protected static JsonObject ToCanonicalInventory(string productId, IList<JsonElement> items)
    {
        var variants = new JsonArray();
        foreach (var group in items.GroupBy(item => WixJson.Str(item, "variantId") ?? string.Empty, StringComparer.OrdinalIgnoreCase))
        {
            var variant = new JsonObject { ["variantId"] = Text(group.Key) };
            ApplyInventory(variant, group.ToList());
            variants.Add(variant);
        }

        // Records whose lastUpdated yields no date are ignored, and when none has a date the
        // result, and so observedAt, is null.
        var latest = items.Select(item => WixJson.Date(item, "lastUpdated")).Where(date => date != null).DefaultIfEmpty().Max();
        return new JsonObject
        {
            ["productId"] = productId,
            ["observedAt"] = latest?.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
            ["variants"] = variants,
        };
    }

    public WixCatalogVersion Version => WixCatalogVersion.V3;

    /// <summary>
    /// Streams brand pages from the given cursor, mapping each brand to id, name, slug (taken from
    /// link) and imageUrl. Cursor, total and page size pass through unchanged.
    /// </summary>
    public virtual async IAsyncEnumerable<WixPage> ReadBrandPagesAsync(WixCatalogContext context, string position, int pageSize, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await foreach (var page in _pagedReader.ReadPagesAsync(context.Settings, WixEndpoints.BrandsV3, new JsonObject { ["cursorPaging"] = new JsonObject() }, null, position, pageSize: pageSize, cancellationToken: cancellationToken))
        {
            var items = page.Items.Select(brand => ToElement(new JsonObject { ["id"] = Text(WixJson.Str(brand, "id")), ["name"] = Text(WixJson.Str(brand, "name")), ["slug"] = Text(WixJson.Str(brand, "link")), ["imageUrl"] = Text(WixJson.Str(brand, "imageUrl")) })).ToList();
            yield return new WixPage { Items = items, Cursor = page.Cursor, Total = page.Total, PageSize = page.PageSize };
        }
    }

    /// <summary>
    /// Reads the category tree sorted by sortOrder ascending. includeTotalPublishedProducts follows
    /// the ImportHiddenCategories setting.
    /// </summary>
    public virtual async IAsyncEnumerable<WixPage> ReadCategoryPagesAsync(WixCatalogContext context, string position, int pageSize, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var body = new JsonObject
        {
            ["treeReference"] = new JsonObject
            {
                ["appNamespace"] = WixMigrationDefaults.CategoriesTreeNamespace,
            },
            ["cursorPaging"] = new JsonObject
            {
                ["sort"] = new JsonArray
                {
                    new JsonObject
                    {
                        ["field"] = "sortOrder",
                        ["order"] = "ASC",
                    },
                },
            },
            ["fields"] = new JsonArray("TREE_CATEGORY_COUNT", "URL", "BREADCRUMBS_INFO"),
            ["includeTotalPublishedProducts"] = context.Settings.ImportHiddenCategories,
        };

        await foreach (var page in _pagedReader.ReadPagesAsync(context.Settings, WixEndpoints.CategoriesV3, body, null, position, pageSize: pageSize, cancellationToken: cancellationToken))
        {
            var items = new List<JsonElement>();
            foreach (var category in page.Items)
            {
                // Each category triggers its own ReadCategoryItemsAsync call before conversion,
                // awaited in turn, so a page of n categories makes n extra calls.
                var productIds = await ReadCategoryItemsAsync(context, WixJson.Str(category, "id"), cancellationToken);
                items.Add(ToElement(ToCanonicalCategory(context, category, productIds)));
            }

            yield return new WixPage { Items = items, Cursor = page.Cursor, Total = page.Total, PageSize = page.PageSize };
        }
    }

    /// <summary>
    /// Walks the caller's product id list in batches with its own cursor. A null or unrecognised
    /// position starts at 0, "v3-inv:N" resumes at offset N, and "done" or a null list yields
    /// nothing.
    /// </summary>
    public virtual async IAsyncEnumerable<WixPage> ReadInventoryPagesAsync(
        WixCatalogContext context,
        IList<string> productIds,
        string position,
        int pageSize,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        if (position == "done" || productIds == null)
        {
            yield break;
        }

        // Substring(7) strips the seven-character "v3-inv:" prefix. A prefix followed by a
        // non-numeric tail also restarts at 0.
        var index = position?.StartsWith("v3-inv:", StringComparison.Ordinal) == true && int.TryParse(position.Substring(7), out var offset) ? offset : 0;
        // pageSize is limited to the range 1 to IdsPerBatchCall, so a zero or negative page size
        // still advances one id per batch.
        var batchSize = Math.Clamp(pageSize, 1, WixMigrationDefaults.IdsPerBatchCall);
        while (index < productIds.Count)
        {
            // With 120 ids and a batch size of 50, the pages carry the cursors v3-inv:50,
            // v3-inv:100 and then done.
            var slice = productIds.Skip(index).Take(batchSize).ToList();
            var body = new JsonObject { ["cursorPaging"] = new JsonObject { ["filter"] = new JsonObject { ["variant.productId"] = new JsonObject { ["$in"] = new JsonArray(slice.Select(id => (JsonNode)id).ToArray()) } } } };
            var products = new List<JsonElement>();
            // Each batch makes one inventory query and reads all of its pages before the batch is
            // converted.
            await foreach (var page in _pagedReader.ReadPagesAsync(context.Settings, WixEndpoints.InventoryV3, body, null, null, pageSize: WixMigrationDefaults.LargePageSize, cancellationToken: cancellationToken))
            {
                products.AddRange(page.Items);
            }

            var byProduct = products.GroupBy(item => WixJson.Str(item, "productId") ?? string.Empty, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => (IList<JsonElement>)group.ToList(), StringComparer.OrdinalIgnoreCase);
            index += slice.Count;
            // Only ids with inventory records appear in a page, so a page can hold fewer items
            // than the batch, or none. Total still reports the full id count.
            yield return new WixPage { Items = slice.Where(byProduct.ContainsKey).Select(id => ToElement(ToCanonicalInventory(id, byProduct[id]))).ToList(), Cursor = (index >= productIds.Count) ? "done" : "v3-inv:" + index.ToString(System.Globalization.CultureInfo.InvariantCulture), Total = productIds.Count, PageSize = batchSize };
        }
    }

    /// <summary>
    /// Reads product pages and enriches each page with its variants and inventory before
    /// conversion.
    /// </summary>
    public virtual async IAsyncEnumerable<WixPage> ReadProductPagesAsync(WixCatalogContext context, string position, int pageSize, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var admin = HasAdminAccess(context);
        var fields = new JsonArray(ProductFields.Select((field) => (JsonNode)field).ToArray());
        // Media item details are requested only with admin access.
        if (admin)
        {
            fields.Add("MEDIA_ITEMS_INFO");
        }

        var extendedFields = new JsonObject { ["namespaces"] = new JsonArray(new JsonObject { ["field"] = "createdDate", ["order"] = "ASC" }) };
        // The isMasterVariant exclusion is added unless the token has admin access and
        // ImportHiddenProducts is enabled.
        if (!admin || !context.Settings.ImportHiddenProducts)
        {
            extendedFields["exclude"] = new JsonObject { ["isMasterVariant"] = true };
        }

        var body = new JsonObject
        {
            ["extendedFields"] = extendedFields,
            ["fields"] = fields,
        };
        await foreach (var page in _pagedReader.ReadPagesAsync(context.Settings, WixEndpoints.ProductsV3, body, null, position, pageSize: pageSize, cancellationToken: cancellationToken))
        {
            // Distinct, case-insensitive ids keep the ToDictionary call in ReadVariantsAsync free
            // of duplicate keys.
            var ids = page.Items.Select(item => WixJson.Str(item, "id")).Where(id => !string.IsNullOrEmpty(id)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Variants and then inventory are fetched once per page, in sequence, for all ids on
            // that page.
            var variants = await ReadVariantsAsync(context, ids, cancellationToken);
            var inventoryItems = await ReadInventoryItemsAsync(context, ids, cancellationToken);
            Dictionary<string, IList<JsonElement>> byProduct;
            // A null inventory result leaves byProduct null, so every product on the page is
            // marked inventoryUnavailable.
            if (inventoryItems != null)
            {
                byProduct = inventoryItems.GroupBy(item => WixJson.Str(item, "productId") ?? string.Empty, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => (IList<JsonElement>)group.ToList(), StringComparer.OrdinalIgnoreCase);
            }
            else
            {
                byProduct = null;
            }

            var items = new List<JsonElement>();
            foreach (var product in page.Items)
            {
                var id = WixJson.Str(product, "id") ?? string.Empty;
                // A null or empty variant list is passed on as null, so a product whose variant
                // read returned nothing is also reported as variantsUnavailable.
                var productVariants = variants.TryGetValue(id, out var list) && list != null && list.Count > 0 ? list : null;
                // When inventory was read, a product without records gets an empty list rather
                // than null, so it is not flagged as unavailable.
                var inventory = byProduct != null ? (byProduct.TryGetValue(id, out var list2) ? list2 : new List<JsonElement>()) : null;
                items.Add(ToElement(ToCanonicalProduct(context, product, productVariants, inventory)));
            }

            // The upstream cursor, total and page size are passed through so paging resumes on the
            // raw product query.
            yield return new WixPage { Items = items, Cursor = page.Cursor, Total = page.Total, PageSize = page.PageSize };
        }
    }
}
