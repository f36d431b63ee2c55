/*
 * Checks how Wix JSON is read and how Wix keys are built. WixJson path helpers are tested against
 * one shared Order fixture and against a default element, both for present values and for values
 * that must read as missing. WixKey tests pin which inputs give the same key. RecordingReader
 * captures the request bodies the catalog sources build, and a fake reader feeds canned v1
 * products to check how media is reshaped.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Tests;

public class WixReadingTests
{
    /// <summary>
    /// The values are mixed on purpose: a quantity as the string "3" and as the number 2.0, paid as
    /// the string "true", a number among the labels, and an amount that does not parse.
    /// </summary>
    private static readonly JsonElement Order = WixJson.Parse("""
        {
          "buyerInfo": { "memberId": "m1", "email": null },
          "lineItems": [ { "id": "l1", "quantity": "3" }, { "id": "l2", "quantity": 2.0 } ],
          "numericId": 1001, "archived": false, "paid": "true",
          "labels": [ "a", "b", 7 ], "channel": "WEB",
          "createdDate": "2024-03-01T10:00:00+02:00", "startDate": 1700000000000,
          "total": { "amount": "not a number" }
        }
        """);

    [Fact]
    public void PathsReadNestedAndIndexedValues()
    {
        Assert.Equal("m1", WixJson.Str(Order, "buyerInfo.memberId"));
        Assert.Equal("l2", WixJson.Str(Order, "lineItems[1].id"));
        // Int gives 3 from the string "3" and 2 from the number 2.0.
        Assert.Equal([3, 2], WixJson.Nodes(Order, "lineItems").Select(line => WixJson.Int(line, "quantity")));
        // Str returns a JSON number's text rather than null.
        Assert.Equal("1001", WixJson.Str(Order, "numericId"));
        Assert.Equal(["a", "b", "7"], WixJson.Strings(Order, "labels"));
        // Strings wraps a lone string value in a one-item list.
        Assert.Equal(["WEB"], WixJson.Strings(Order, "channel"));
        Assert.True(WixJson.Bool(Order, "paid"));
        Assert.False(WixJson.BoolN(Order, "archived"));
        Assert.True(WixJson.TryGet(Order, "buyerInfo", out var buyer) && WixJson.Str(buyer, "memberId") == "m1");

        var created = WixJson.Date(Order, "createdDate");
        // 10:00 at +02:00 becomes 08:00, and the Kind must be Utc, not Local or Unspecified.
        Assert.Equal(new DateTime(2024, 3, 1, 8, 0, 0), created);
        Assert.Equal(DateTimeKind.Utc, created?.Kind);
        // 1700000000000 ms after the Unix epoch is 2023-11-14 22:13:20 UTC.
        Assert.Equal(new DateTime(2023, 11, 14, 22, 13, 20, DateTimeKind.Utc), WixJson.EpochMs(Order, "startDate"));
    }

    [Fact]
    public void AbsentNullAndWrongKindValuesReadAsMissing()
    {
        // A default JsonElement has no value kind, so every helper must treat it like an absent
        // path and not throw.
        foreach (var element in new[] { default, Order })
        {
            Assert.Null(WixJson.Get(element, "buyerInfo.email"));
            Assert.False(WixJson.TryGet(element, "buyerInfo.email", out _));
            Assert.Null(WixJson.Str(element, "lineItems[5].id"));
            // Indexing into an object reads as missing, and the next check shows Str on an array
            // does too.
            Assert.Null(WixJson.Str(element, "buyerInfo[0]"));
            Assert.Null(WixJson.Str(element, "lineItems"));
            Assert.Empty(WixJson.Nodes(element, "buyerInfo"));
            Assert.Empty(WixJson.Strings(element, "missing"));
            // "WEB" is not numeric, so Int gives null instead of failing.
            Assert.Null(WixJson.Int(element, "channel"));
            Assert.Null(WixJson.BoolN(element, "channel"));
            Assert.True(WixJson.Bool(element, "missing", true));
            Assert.Null(WixJson.Date(element, "channel"));
            // An amount that does not parse gives null from MoneyN and 0 from Money.
            Assert.Null(WixJson.MoneyN(element, "total"));
            Assert.Equal(0m, WixJson.Money(element, "total"));
        }

        Assert.ThrowsAny<JsonException>(() => WixJson.Parse("{ not json"));
    }

    /// <summary>
    /// All three shapes must read as 12.5. In the object form only amount is used, and the
    /// formatted text with its currency sign is ignored.
    /// </summary>
    [Theory]
    [InlineData("""{ "price": { "amount": "12.50", "formattedAmount": "$12.50" } }""")]
    [InlineData("""{ "price": "12.50" }""")]
    [InlineData("""{ "price": 12.5 }""")]
    public void MoneyReadsAmountObjectsTextAndNumbers(string json)
    {
        Assert.Equal(12.5m, WixJson.Money(WixJson.Parse(json), "price"));
        Assert.Equal(12.5m, WixJson.MoneyN(WixJson.Parse(json), "price"));
    }

    [Fact]
    public void ImageKeysAreTheBareMediaId()
    {
        var original = WixKey.ForImage("https://static.wixstatic.com/media/8bb438_abc~mv2.jpg");

        // A URL with a /v1/fill transform path gives the same key as the bare media URL.
        Assert.Equal(original, WixKey.ForImage("https://static.wixstatic.com/media/8bb438_abc~mv2.jpg/v1/fill/w_300,h_300/8bb438_abc~mv2.jpg"));
        // The host, the _w120 size suffix and the query string are all ignored.
        Assert.Equal(original, WixKey.ForImage("https://shop.wixsite.com/store/8bb438_abc~mv2_w120.jpg?x=1"));
        Assert.Equal("8bb438_abc~mv2.jpg", WixKey.Id(original));
        Assert.NotEqual(original, WixKey.ForImage("https://static.wixstatic.com/media/8bb438_other~mv2.jpg"));
    }

    [Fact]
    public void KeysRoundTripAndAgreeWhereCallersMixThem()
    {
        // Passing the entity type as an enum or as its name gives the same key.
        Assert.Equal(WixKey.For(nameof(WixEntityType.Location), "w1"), WixKey.For(WixEntityType.Location, "w1"));
        Assert.Equal(WixKey.For("category", "c1"), WixKey.For(WixKey.Category, "c1"));
        Assert.Equal("gid:1", WixKey.Id(WixKey.For(WixKey.Coupon, "gid:1")));
        // A null id comes back from Id as an empty string, while a null key gives null.
        Assert.Equal(string.Empty, WixKey.Id(WixKey.For("member", null)));
        Assert.Null(WixKey.Id(null));
        // The type part comes before the id, so a key with an empty id is a prefix of every key of
        // that type.
        Assert.StartsWith(WixKey.For("term", string.Empty), WixKey.For("term", "x"));

        var variant = WixKey.ForVariant("p1", "v1");
        // StagingKey leaves a variant key unchanged.
        Assert.Equal(variant, WixKey.StagingKey(variant));
        Assert.Null(WixKey.StagingKey(null));
        Assert.NotEqual(variant, WixKey.ForVariant("p1", "v2"));
        // Order item keys include the order id, so line l1 gets a different key in each order.
        Assert.NotEqual(WixKey.ForOrderItem("o1", "l1"), WixKey.ForOrderItem("o2", "l1"));
        // Guest keys trim the email and ignore its case.
        Assert.Equal(WixKey.ForGuest("ann@example.com"), WixKey.ForGuest(" Ann@Example.com"));

        // HashId gives lowercase hex of at least 32 characters, and different inputs give
        // different ids.
        Assert.Matches("^[0-9a-f]{32,}$", WixKey.HashId("a"));
        Assert.NotEqual(WixKey.HashId("a"), WixKey.HashId("b"));
    }

    /// <summary>Answers every page empty and keeps the request bodies</summary>
    private sealed class RecordingReader() : WixPagedReader(null)
    {
        /// <summary>
        /// Each request body, parsed, in the order the pages were asked for.
        /// </summary>
        public List<JsonNode> Bodies { get; } = [];

        /// <summary>
        /// Skips the base page fetch and answers "{}", so each read yields no items.
        /// </summary>
        protected override Task<JsonElement> ReadPageAsync(WixMigrationSettings settings, WixEndpoint endpoint, WixRequest request, CancellationToken cancellationToken)
        {
            Bodies.Add(JsonNode.Parse(request.Body));
            return Task.FromResult(WixJson.Parse("{}"));
        }
    }

    [Fact]
    public async Task V3FilterAndSortReachTheRequestBesideItsPaging()
    {
        var reader = new RecordingReader();
        var source = new WixCatalogV3Source(reader, null);
        var context = new WixCatalogContext { Settings = new WixMigrationSettings() };
        // The loops only drain the reads so their requests get recorded.
        await foreach (var _ in source.ReadInventoryPagesAsync(context, ["p1"], null, 10, default)) { }
        await foreach (var _ in source.ReadCategoryPagesAsync(context, null, 10, default)) { }

        // Product ids go into an $in filter on variant.productId inside cursorPaging. The limit
        // becomes 1000 even though 10 was asked for, while the category read below keeps 10 and
        // sorts by sortOrder.
        Assert.Equal(("p1", 1000), ((string)reader.Bodies[0]["cursorPaging"]["filter"]["variant.productId"]["$in"][0], (int)reader.Bodies[0]["cursorPaging"]["limit"]));
        Assert.Equal(("sortOrder", 10), ((string)reader.Bodies[1]["cursorPaging"]["sort"][0]["field"], (int)reader.Bodies[1]["cursorPaging"]["limit"]));
    }

    [Fact]
    public async Task V1MediaKeepsItsTypeAndChoiceUrlsAndTransformedImagesLeadToTheOriginal()
    {
        // One product whose only media item is a video, and whose option choice carries an image.
        var reader = new MigratorHarness.FakeReader(new() { ["products"] = """
            [{"id":"p1","hasMultipleVariants":true,"media":{"items":[{"mediaType":"video","video":{"url":"https://video.wixstatic.com/video/f/file.mp4"}}]},
              "options":[{"name":"Color","choices":[{"value":"Red","media":{"items":[{"image":{"url":"https://static.wixstatic.com/media/red~mv2.jpg"}}]}}]}]}]
            """ });
        var context = new WixCatalogContext { Settings = new WixMigrationSettings() };
        await foreach (var page in new WixCatalogV1Source(reader, null).ReadProductPagesAsync(context, null, 10, default))
        {
            // The v1 media type "video" comes out as "VIDEO", and the choice media are reduced to
            // their URL strings.
            Assert.Equal("VIDEO", WixJson.Str(page.Items[0], "media[0].type"));
            Assert.Equal("https://static.wixstatic.com/media/red~mv2.jpg", WixJson.Str(page.Items[0], "options[0].choices[0].media[0]"));
        }

        // OriginalUrl drops the transform path and keeps the bare media URL.
        Assert.Equal("https://static.wixstatic.com/media/abc~mv2.jpg",
            WixMedia.OriginalUrl("https://static.wixstatic.com/media/abc~mv2.jpg/v1/fill/w_100,h_100/abc.jpg"));
    }
}
