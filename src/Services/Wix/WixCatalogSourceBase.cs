/*
 * Shared helpers for catalog sources that reshape Wix API JSON into JsonObject nodes. Derived
 * classes get a paged reader and a REST client. ReadCategoryItemsAsync pages through a category's
 * items and collects product ids, while the static helpers build SEO, path, media and inventory
 * nodes. Text and Number map empty or missing values to null nodes, so absent data ends up as JSON
 * null rather than as empty strings or zero.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;

public abstract class WixCatalogSourceBase
{
    protected readonly WixPagedReader _pagedReader;
    protected readonly WixRestClient _client;

    protected WixCatalogSourceBase(WixPagedReader pagedReader, WixRestClient client)
    {
        _pagedReader = pagedReader;
        _client = client;
    }

    /// <summary>Reads the ids of the products of a category (collection).</summary>
    protected virtual async Task<IList<string>> ReadCategoryItemsAsync(WixCatalogContext context, string categoryId, CancellationToken cancellationToken)
    {
        var productIds = new List<string>();
        // A null or empty category id skips the request entirely and yields an empty list.
        if (!string.IsNullOrEmpty(categoryId))
        {
            await foreach (var page in _pagedReader.ReadPagesAsync(
                               context.Settings,
                               WixEndpoints.CategoryItems(categoryId), null, null, null,
                               pageSize: WixMigrationDefaults.MaxPageSize,
                               cancellationToken: cancellationToken))
            {
                foreach (var item in page.Items)
                {
                    var productId = WixJson.Str(item, null);
                    // Items for which WixJson.Str with a null path gives null or empty are skipped
                    // rather than added.
                    if (string.IsNullOrEmpty(productId))
                    {
                        continue;
                    }

                    productIds.Add(productId);
                }
            }
        }

        // Duplicates are dropped ignoring case, keeping the first casing seen; e.g.
        // ["A1","a1","B"] gives ["A1","B"].
        return productIds.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    protected static JsonElement ToElement(JsonNode node) => JsonSerializer.SerializeToElement(node);

    protected static JsonNode Text(string value) => string.IsNullOrEmpty(value) ? null : JsonValue.Create(value);

    protected static JsonNode Number(decimal? value) => value.HasValue ? JsonValue.Create(value.Value) : null;

    /// <summary>
    /// Undefined or JSON null gives a null node; anything else is reparsed from its raw text into a
    /// new node that can be edited and attached elsewhere.
    /// </summary>
    protected static JsonNode Copy(JsonElement? element) =>
        element.HasValue && element.Value.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null)
            ? JsonNode.Parse(element.Value.GetRawText())
            : null;

    protected static JsonObject ReadSeo(JsonElement item)
    {
        string title = null;
        string description = null;
        // Custom tags are ignored; the first title tag with a non-empty title wins, as does the
        // first meta tag named description in any case with non-empty content.
        foreach (JsonElement tag in WixJson.Nodes(item, "tags"))
        {
            if (WixJson.Bool(tag, "custom"))
            {
                continue;
            }
            string type = WixJson.Str(tag, "type")?.ToLowerInvariant();
            if (type == "title" && string.IsNullOrEmpty(title))
            {
                title = WixJson.Str(tag, "title");
            }
            else if (type == "meta"
                && string.Equals(WixJson.Str(tag, "props.name"), "description", StringComparison.OrdinalIgnoreCase)
                && string.IsNullOrEmpty(description))
            {
                description = WixJson.Str(tag, "props.content");
            }
        }
        // Both keys are always present, holding JSON null when nothing was found.
        return new JsonObject
        {
            ["title"] = Text(title),
            ["description"] = Text(description)
        };
    }

    protected static string RelativePath(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }
        if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            return uri.AbsolutePath;
        }
        // Any other input is trimmed and given a leading slash, so "shop/item" gives "/shop/item".
        string trimmed = url.Trim();
        return trimmed.StartsWith('/') ? trimmed : "/" + trimmed;
    }

    protected static string BuildPath(string prefix, string slug)
    {
        if (string.IsNullOrWhiteSpace(slug))
        {
            return null;
        }
        // Slashes are trimmed from both parts before joining; e.g. prefix "/products/" and slug
        // "shirt/" give "/products/shirt", and a null or empty prefix gives "/shirt".
        prefix = (prefix ?? string.Empty).Trim('/');
        return string.IsNullOrEmpty(prefix) ? "/" + slug.Trim('/') : "/" + prefix + "/" + slug.Trim('/');
    }

    protected static JsonObject Media(string id, string url, int? width, int? height, string alt,
        string type, string videoUrl)
    {
        return new JsonObject
        {
            ["id"] = Text(id),
            ["url"] = Text(WixMedia.Url(url) ?? url),
            ["width"] = width,
            ["height"] = height,
            ["alt"] = Text(alt),
            ["type"] = type,
            ["videoUrl"] = Text(videoUrl)
        };
    }

    protected static void ApplyInventory(JsonObject variant, IList<JsonElement> items)
    {
        // An empty list leaves the variant untouched, so no inventory keys are written.
        if (!items.Any())
        {
            return;
        }
        JsonArray details = new JsonArray();
        bool trackQuantity = false;
        int quantity = 0;
        bool stockFlag = false;
        bool preOrder = false;
        foreach (JsonElement item in items)
        {
            bool trackItem = WixJson.Bool(item, "trackQuantity");
            int itemQty = WixJson.Int(item, "quantity") ?? 0;
            // An explicit inStock value wins; otherwise tracked items count as in stock when
            // quantity > 0, and untracked ones when stockStatus is IN_STOCK in any case.
            bool itemInStock = WixJson.BoolN(item, "inStock") ?? (trackItem
                ? itemQty > 0
                : string.Equals(WixJson.Str(item, "stockStatus"), "IN_STOCK", StringComparison.OrdinalIgnoreCase));
            bool backorderable = WixJson.Bool(item, "backOrder");
            // Flags are ORed across locations and only tracked quantities are summed; e.g. tracked
            // 3, untracked 5 in stock, and tracked 0 give trackQuantity true, quantity 3, inStock
            // true.
            trackQuantity |= trackItem;
            if (trackItem)
            {
                quantity += itemQty;
            }
            stockFlag |= itemInStock;
            preOrder |= backorderable;
            // Each location keeps its own values, including the quantity of untracked items that
            // the total leaves out.
            details.Add(new JsonObject
            {
                ["locationId"] = Text(WixJson.Str(item, "locationId")),
                ["choices"] = Text(WixJson.Str(item, "choices")),
                ["quantity"] = itemQty,
                ["inStock"] = itemInStock,
                ["trackQuantity"] = trackItem,
                ["backorderable"] = backorderable
            });
        }
        variant["trackQuantity"] = trackQuantity;
        variant["quantity"] = quantity;
        variant["inStock"] = stockFlag;
        variant["backorderable"] = preOrder;
        variant["locations"] = details;
    }

}
