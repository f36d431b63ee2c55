/*
 * Reads the V1 store catalog page by page through the shared paged reader and turns each raw
 * product, collection or inventory item into a canonical JSON object. Each page method builds a
 * request body, streams raw pages, maps every item and yields a new page that carries the reader's
 * cursor, total and page size through unchanged. Category paging also makes one extra awaited read
 * per collection to collect its product ids, and numbers collections with a running ordinal that
 * can resume from the position string. Brand paging yields nothing, and the static media and price
 * helpers feed the product mapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Net;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;

/// <summary>V1 Source — cursor-paged product, collection and inventory reads mapped to canonical JSON.</summary>
public class WixCatalogV1Source : WixCatalogSourceBase, IWixCatalogSource
{
    public WixCatalogV1Source(WixPagedReader pagedReader, WixRestClient client) : base(pagedReader, client) { }

    public WixCatalogVersion Version => WixCatalogVersion.V1;

    public virtual async IAsyncEnumerable<WixPage> ReadProductPagesAsync(
        WixCatalogContext context, string? position, int pageSize,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Unpublished items are requested unless the site state reports the StoresAdmin
        // requirement as PermissionMissing; when Site is null the conditional chain yields null,
        // which is not PermissionMissing, so the flag is true.
        var includeUnpublished = context.Site?.GetState(StepRequirement.StoresAdmin).Status != WixRequirementStatus.PermissionMissing;
        // Hidden products need both the permission flag and the ImportHiddenProducts setting,
        // while non-visible products follow the permission flag alone.
        var body = new JsonObject
        {
            ["search"] = new JsonObject { ["cursor"] = "lastUpdated" },
            ["allowOutOfStockPurchases"] = true,
            ["includeHiddenProducts"] = includeUnpublished && context.Settings.ImportHiddenProducts,
            ["includeNonVisibleProducts"] = includeUnpublished
        };
        // ToList maps the whole raw page before it is yielded, so each yielded page is fully
        // materialized.
        await foreach (var page in _pagedReader.ReadPagesAsync(context.Settings, WixEndpoints.ProductsV1, body, null, position, pageSize, cancellationToken))
            yield return new WixPage
            {
                Items = page.Items.Select(item => ToElement(ToCanonicalProduct(context, item))).ToList(),
                Cursor = page.Cursor, Total = page.Total, PageSize = page.PageSize
            };
    }

    public virtual async IAsyncEnumerable<WixPage> ReadCategoryPagesAsync(
        WixCatalogContext context, string? position, int pageSize,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var body = new JsonObject { ["search"] = new JsonObject(), ["includeFieldData"] = true, ["includeNonVisibleCollections"] = true };
        // Resumes numbering from a position such as "ordinal12", which gives 12 because the parse
        // skips the seven-character prefix; any other position, null, or a non-numeric tail starts
        // at 0.
        var ordinal = position?.StartsWith("ordinal", StringComparison.Ordinal) == true && int.TryParse(position[7..], out var parsed) ? parsed : 0;
        // The ordinal is declared outside the page loop, so display order keeps counting across
        // pages instead of restarting at each page.
        await foreach (var page in _pagedReader.ReadPagesAsync(context.Settings, WixEndpoints.CollectionsV1, body, null, position, pageSize, cancellationToken))
        {
            var items = new List<JsonElement>();
            // Collections are handled one at a time: each collection's product ids are awaited
            // before the next one starts, and the post-increment gives the first collection the
            // starting ordinal.
            foreach (var item in page.Items)
                items.Add(ToElement(ToCanonicalCategory(context, item, ordinal++, await ReadCategoryItemsAsync(context, WixJson.Str(item, "id"), cancellationToken))));
            yield return new WixPage
            {
                Items = items,
                Cursor = page.Cursor, Total = page.Total, PageSize = page.PageSize
            };
        }
    }

    public virtual async IAsyncEnumerable<WixPage> ReadBrandPagesAsync(
        WixCatalogContext context, string? position, int pageSize,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The V1 source has no brand feed, so this implementation always yields an empty sequence;
        // the awaited completed task only lets the method stay an async iterator.
        await Task.CompletedTask;
        yield break;
    }

    public virtual async IAsyncEnumerable<WixPage> ReadInventoryPagesAsync(
        WixCatalogContext context, IList<string> productIds, string? position, int pageSize,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The body carries an empty search object.
        var body = new JsonObject { ["search"] = new JsonObject() };
        await foreach (var page in _pagedReader.ReadPagesAsync(context.Settings, WixEndpoints.InventoryV1, body, null, position, pageSize, cancellationToken))
            yield return new WixPage
            {
                Items = page.Items.Select(item => ToElement(ToCanonicalInventory(item))).ToList(),
                Cursor = page.Cursor, Total = page.Total, PageSize = page.PageSize
            };
    }

    // ==================== Media and price helpers ====================

    protected static JsonArray ReadMedia(JsonElement media)
    {
        var result = new JsonArray();
        // Only entries that yield an image or video URL are kept; the rest are skipped.
        foreach (var item in WixJson.Nodes(media, "items"))
        {
            // Any media type other than VIDEO, compared case-insensitively, is treated as IMAGE.
            var mediaType = WixJson.Str(item, "mediaType")?.ToUpperInvariant() == "VIDEO" ? "VIDEO" : "IMAGE";
            // The image node is preferred, and the video node is used only when no image node
            // exists; it supplies url, width, height and alt text.
            var source = WixJson.Get(item, "image") ?? WixJson.Get(item, "video");
            var url = source.HasValue ? WixJson.Str(source.Value, "url") : null;
            string? videoUrl = null;
            if (mediaType == "VIDEO")
            {
                // Picks the URL of the highest-quality file that has a non-empty URL, counting a
                // missing quality as 0; with files at quality 480 and 1080, the 1080 URL wins.
                videoUrl = WixJson.Nodes(item, "files")
                    .OrderByDescending(file => WixJson.Int(file, "quality") ?? 0)
                    .Select(file => WixJson.Str(file, "url"))
                    .FirstOrDefault(value => !string.IsNullOrEmpty(value));
                // A video with no poster URL falls back to a URL built from its file name.
                if (url == null)
                {
                    var fileName = WixJson.Str(item, "fileName");
                    url = fileName != null ? WixMedia.Url(fileName) : null;
                }
            }
            // An item is dropped only when both the still URL and the video URL are empty, and its
            // alt text falls back to the item title.
            if (!string.IsNullOrEmpty(url) || !string.IsNullOrEmpty(videoUrl))
                result.Add(Media(
                    WixJson.Str(item, "id"),
                    url,
                    source.HasValue ? WixJson.Int(source.Value, "width") : null,
                    source.HasValue ? WixJson.Int(source.Value, "height") : null,
                    (source.HasValue ? WixJson.Str(source.Value, "altText") : null) ?? WixJson.Str(item, "title"),
                    mediaType,
                    videoUrl));
        }
        return result;
    }

    /// <summary>
    /// Returns the selling price and a strike-through price: with price 20 and discountedPrice 15
    /// it gives (15, 20); with no discountedPrice, or equal values, it gives (20, null). Old is set
    /// only when the regular price is strictly higher.
    /// </summary>
    protected static (decimal? Price, decimal? Old) ReadPrice(JsonElement? priceData)
    {
        if (!priceData.HasValue)
            return (null, null);
        var regular = WixJson.Dec(priceData.Value, "price");
        var current = WixJson.Dec(priceData.Value, "discountedPrice") ?? regular;
        return (current, regular.HasValue && current.HasValue && regular.Value > current.Value ? regular : null);
    }

    // ==================== Canonical mapping ====================

    protected virtual JsonObject ToCanonicalProduct(WixCatalogContext context, JsonElement product)
    {
        var sku = WixJson.Str(product, "sku");
        var options = new JsonArray();
        var modifiers = new JsonArray();
        // This flag decides where product options go: they become variant options for
        // multi-variant products and modifiers otherwise.
        var hasMultipleVariants = WixJson.Bool(product, "hasMultipleVariants", false);
        foreach (var option in WixJson.Nodes(product, "options"))
        {
            var isColor = string.Equals(WixJson.Str(option, "optionType"), "color", StringComparison.OrdinalIgnoreCase);
            var choices = new JsonArray();
            foreach (var choice in WixJson.Nodes(option, "choices"))
            {
                var value = WixJson.Str(choice, "value");
                // The choice's display name falls back to its value when it has no description.
                var text = WixJson.Str(choice, "description") ?? value;
                var choiceMedia = new JsonArray();
                var mediaNode = WixJson.Get(choice, "media");
                // Choice media is reduced to a plain list of URL strings.
                foreach (var media in ReadMedia(mediaNode.GetValueOrDefault()))
                    choiceMedia.Add(media?["url"]?.GetValue<string>());
                choices.Add(new JsonObject
                {
                    ["sku"] = Text(value ?? text),
                    ["name"] = Text(text),
                    ["value"] = Text(value),
                    ["colorCode"] = Text(isColor ? value : null),
                    ["media"] = choiceMedia,
                    ["visible"] = WixJson.Bool(choice, "visible", true)
                });
            }
            var optionNode = new JsonObject
            {
                ["sku"] = Text(WixJson.Str(option, "name")),
                ["name"] = Text(WixJson.Str(option, "name")),
                ["type"] = isColor ? "ColorSwatch" : "DropDown",
                ["choices"] = choices
            };
            // For single-variant products the option becomes a modifier: optionCode copies the
            // type (ColorSwatch or DropDown), isVariant is true and both adjustments are zero.
            if (hasMultipleVariants)
                options.Add(optionNode);
            else {
                optionNode["optionCode"] = optionNode["type"]?.GetValue<string>();
                optionNode["isVariant"] = true;
                optionNode["discountAmount"] = 0;
                optionNode["priceAdjustment"] = 0;
                modifiers.Add(optionNode);
            }
        }
        // Every custom text field becomes a TextBox modifier, with its maxLength stored in
        // discountAmount, or 0 when absent.
        foreach (var textField in WixJson.Nodes(product, "customTextFields"))
        {
            modifiers.Add(new JsonObject
            {
                ["sku"] = Text(WixJson.Str(textField, "title")),
                ["name"] = Text(WixJson.Str(textField, "title")),
                ["optionCode"] = "TextBox",
                ["isVariant"] = WixJson.Bool(textField, "isVariant", false),
                ["discountAmount"] = WixJson.Int(textField, "maxLength") ?? 0,
                ["priceAdjustment"] = 0,
                ["choices"] = new JsonArray()
            });
        }
        // The product price is read from priceData, falling back to a price node.
        var price = ReadPrice(WixJson.Get(product, "priceData") ?? WixJson.Get(product, "price"));
        JsonArray variants = [];
        foreach (var variant in WixJson.Nodes(product, "variants"))
        {
            var variantNode = WixJson.Get(variant, "variant");
            // Variant details may sit under a nested "variant" node or directly on the entry.
            var variantData = variantNode ?? variant;
            var variantPrice = ReadPrice(WixJson.Get(variantData, "priceData"));
            var combination = new JsonArray();
            // Each property of the choices object becomes one option/value pair; non-string values
            // keep their raw JSON text, so a number 3 becomes "3".
            if (WixJson.TryGet(variant, "choices", out var variantChoices) && variantChoices.ValueKind == JsonValueKind.Object)
                foreach (var choice in variantChoices.EnumerateObject())
                    combination.Add(new JsonObject
                    {
                        ["optionName"] = choice.Name,
                        ["optionValue"] = choice.Value.ValueKind == JsonValueKind.String ? choice.Value.GetString() : choice.Value.GetRawText(),
                        ["name"] = choice.Name,
                        ["value"] = choice.Value.ValueKind == JsonValueKind.String ? choice.Value.GetString() : choice.Value.GetRawText()
                    });
            // Single-variant products keep only variants with no choice combination, so an entry
            // with choices such as Size=M is dropped unless the product has multiple variants.
            if (hasMultipleVariants || combination.Count == 0)
                variants.Add(new JsonObject
                {
                    ["id"] = Text(WixJson.Str(variant, "id")),
                    ["sku"] = Text(WixJson.Str(variant, "sku")),
                    ["upc"] = Text(WixJson.Str(variantData, "upc") ?? (hasMultipleVariants ? null : WixJson.Str(product, "upc"))),
                    ["mpn"] = null,
                    ["visible"] = WixJson.Bool(variantData, "visible", true),
                    ["price"] = Number(variantPrice.Price ?? price.Price),
                    ["priceOld"] = Number(variantPrice.Price.HasValue ? variantPrice.Old : price.Old),
                    ["weight"] = Number(WixJson.Dec(variantData, "weight") ?? WixJson.Dec(product, "weight")),
                    ["height"] = Number(WixJson.Dec(variantData, "height") ?? (hasMultipleVariants ? null : WixJson.Dec(product, "height"))),
                    ["choices"] = combination,
                    ["stockTrackingIsEnabled"] = WixJson.Bool(variant, "trackQuantity", false),
                    ["stock"] = WixJson.Int(variant, "stockQuantity") ?? 0,
                    ["allowOutOfStock"] = WixJson.Bool(variant, "allowOutOfStockPurchases", true),
                    ["order"] = false,
                    ["managedImageUrlOrId"] = null,
                    ["resources"] = new JsonArray()
                });
        }
        // When no variant survives, a single default variant is made from product-level id, price,
        // weight, height and stock data, with sku "default".
        if (variants.Count == 0)
            variants.Add(new JsonObject
            {
                ["id"] = Text(WixJson.Str(product, "id")), ["sku"] = "default", ["upc"] = Text(WixJson.Str(product, "upc")),
                ["mpn"] = null, ["visible"] = true, ["price"] = Number(price.Price), ["priceOld"] = Number(price.Old),
                ["weight"] = Number(WixJson.Dec(product, "weight")), ["height"] = Number(WixJson.Dec(product, "height")),
                ["choices"] = new JsonArray(),
                ["stockTrackingIsEnabled"] = WixJson.Bool(product, "limitedStock", false) || WixJson.Bool(product, "trackQuantity", false),
                ["stock"] = WixJson.Int(product, "stockQuantity") ?? 0,
                ["allowOutOfStock"] = WixJson.BoolN(product, "allowOutOfStockPurchases") ?? !string.Equals(WixJson.Str(product, "stockQuantityAction"), "none", StringComparison.OrdinalIgnoreCase),
                ["order"] = false,
                ["managedImageUrlOrId"] = null, ["resources"] = new JsonArray()
            });
        JsonArray canonicalCategories = [];
        // Gathers each parent collection's home URL plus the product's own, drops blank ones, and
        // removes case-insensitive duplicates while keeping the first occurrence.
        foreach (var categoryUri in WixJson.Nodes(product, "parentCollectionUrls").Select(item => WixJson.Str(item, "homeCollectionUrl")).Append(WixJson.Str(product, "homeCollectionUrl")).Where(text => !string.IsNullOrWhiteSpace(text)).Distinct(StringComparer.OrdinalIgnoreCase))
            canonicalCategories.Add(categoryUri);
        JsonArray brands = [];
        // Additional info sections are mapped into brand entries: the title becomes the title and
        // the description becomes brandUrl.
        foreach (var brand in WixJson.Nodes(product, "additionalInfoSections"))
            brands.Add(new JsonObject { ["title"] = Text(WixJson.Str(brand, "title")), ["brandUrl"] = Text(WixJson.Str(brand, "description")) });
        JsonArray customFields = [];
        // Each custom field string becomes an entry with display order 0.
        foreach (var field in WixJson.Strings(product, "customFields"))
            customFields.Add(new JsonObject { ["sku"] = field, ["displayOrder"] = 0 });
        var ribbon = WixJson.Str(product, "ribbon");
        // An explicit page URL path wins; otherwise the path is built from the configured product
        // prefix and the slug.
        var productUrlPath = WixJson.Str(product, "productPageUrlPath") ?? BuildPath(context.Settings.ProductUrlPrefix, WixJson.Str(product, "slug"));
        // Any product type other than DIGITAL, compared case-insensitively, is mapped to PHYSICAL,
        // and digitalFileInformation is filled only for DIGITAL.
        var wixProductType = WixJson.Str(product, "productType")?.ToUpperInvariant() == "DIGITAL" ? "DIGITAL" : "PHYSICAL";
        // Currency falls back from currency to priceUnit to the site's currency code, and a blank
        // ribbon becomes null while any other is trimmed.
        return new JsonObject
        {
            ["id"] = Text(WixJson.Str(product, "id")),
            ["sku"] = Text(sku),
            ["gtin"] = null,
            ["brand"] = Text(WixJson.Str(product, "brand")),
            ["name"] = Text(WixJson.Str(product, "name")),
            ["slug"] = Text(WixJson.Str(product, "slug")),
            ["visible"] = WixJson.Bool(product, "visible", true),
            ["productType"] = wixProductType,
            ["plainTextDescription"] = Text(WixJson.Str(product, "description")),
            ["defaultSubProductId"] = null,
            ["vendor"] = Text(WixJson.Str(product, "vendor")),
            ["description"] = Text(WixJson.Str(product, "detailedDescription") ?? WixJson.Str(product, "description")),
            ["currency"] = Text(WixJson.Str(product, "currency") ?? WixJson.Str(product, "priceUnit") ?? context.Site?.CurrencyCode),
            ["physicalProperties"] = null,
            ["ribbon"] = string.IsNullOrWhiteSpace(ribbon) ? null : new JsonObject
            {
                ["sku"] = null,
                ["name"] = ribbon.Trim()
            },
            ["parentCollectionUrls"] = canonicalCategories,
            ["brands"] = brands,
            ["seoInformation"] = ReadSeo(product),
            ["urlOrId"] = new JsonObject { ["linkText"] = Text(WixJson.Str(product, "pageTitle")), ["uri"] = Text(RelativePath(productUrlPath)) },
            ["media"] = ReadMedia(WixJson.Get(product, "media").GetValueOrDefault()),
            ["options"] = options,
            ["modifiers"] = modifiers,
            ["variants"] = variants,
            ["customFields"] = customFields,
            ["upgradable"] = false,
            ["digitalFileInformation"] = wixProductType != "DIGITAL" ? null : new JsonObject
            {
                ["name"] = null,
                ["optionCode"] = null
            },
            ["extendedFields"] = Copy(WixJson.Get(product, "extendedFields")),
            ["taxClass"] = Text(WixJson.Str(product, "taxClass"))
        };
    }

    /// <summary>
    /// The index becomes displayOrder, and productIds comes from the separate per-collection read
    /// made during paging.
    /// </summary>
    protected virtual JsonObject ToCanonicalCategory(WixCatalogContext context, JsonElement collection, int index, IList<string> productIds)
    {
        // The media node is preferred over mainMedia for the primary image and its alt text.
        var media = WixJson.Get(collection, "media") ?? WixJson.Get(collection, "mainMedia");
        var slug = WixJson.Str(collection, "slug");
        return new JsonObject
        {
            ["id"] = Text(WixJson.Str(collection, "id")),
            ["name"] = Text(WixJson.Str(collection, "name")),
            ["slug"] = Text(slug),
            ["visibleInStore"] = WixJson.Bool(collection, "visible", true),
            ["description"] = Text(string.IsNullOrEmpty(WixJson.Str(collection, "description")) ? null : "<p>" + WebUtility.HtmlEncode(WixJson.Str(collection, "description")).Replace("\n", "<br/>") + "</p>"),
            ["plainTextDescription"] = null,
            ["primaryMedia"] = Text(WixMedia.Url(media.HasValue ? WixJson.Str(media.Value, "url") : null)),
            ["primaryMediaAltText"] = Text(media.HasValue ? WixJson.Str(media.Value, "altText") : null),
            ["parentCategoryId"] = null,
            ["displayOrder"] = index,
            ["numberOfProducts"] = WixJson.Int(collection, "numberOfProducts"),
            ["seoInformation"] = ReadSeo(collection),
            ["uri"] = Text(BuildPath(context.Settings.CategoryUrlPrefix, slug)),
            ["extendedFields"] = null,
            ["customData"] = null,
            ["customFields"] = new JsonArray(),
            ["productIds"] = new JsonArray(productIds.Select(id => (JsonNode)id).ToArray())
        };
    }

    /// <summary>
    /// The product-level hasSingleVariant flag is copied onto every variant, and a variant's
    /// inStock defaults to the parent's inStock when it is missing.
    /// </summary>
    protected static JsonObject ToCanonicalInventory(JsonElement item)
    {
        var variants = new JsonArray();
        var hasSingleVariant = WixJson.Bool(item, "hasSingleVariant", false);
        var parentDefaultInStock = WixJson.Bool(item, "inStock", false);
        foreach (var variant in WixJson.Nodes(item, "variants"))
            variants.Add(new JsonObject
            {
                ["variantId"] = Text(WixJson.Str(variant, "variantId")),
                ["sku"] = Text(WixJson.Str(variant, "sku")),
                ["hasSingleVariant"] = hasSingleVariant,
                ["quantity"] = WixJson.Int(variant, "quantity") ?? 0,
                ["trackQuantity"] = WixJson.Bool(variant, "trackQuantity", true),
                ["inStock"] = WixJson.Bool(variant, "inStock", parentDefaultInStock),
                ["customerUserGroups"] = new JsonArray()
            });
        // The product id comes from productId, falling back to catalogItemId, and the guid comes
        // from the _id field.
        return new JsonObject { ["productId"] = Text(WixJson.Str(item, "productId") ?? WixJson.Str(item, "catalogItemId")), ["guid"] = Text(WixJson.Str(item, "_id")), ["variants"] = variants };
    }
}
