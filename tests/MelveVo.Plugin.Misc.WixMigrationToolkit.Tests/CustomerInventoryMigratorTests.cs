/*
 * Tests the customer, discount, gift card, location, product and inventory migrators against the
 * shared host through MigratorHarness. Each test either stages Wix JSON directly or feeds it
 * through a FakeReader, which ExtractAsync then stages. It then runs the load and checks three
 * things: the step counters, the migration map rows for the source keys, and the nopCommerce
 * entities those rows point to. LoadLocationAsync is a test in its own right and also a setup
 * step, because the inventory test needs a warehouse mapped from a Wix location before stock can
 * land in it.
 */
using MelveVo.Plugin.Misc.WixMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Jobs.Migrators;
using MelveVo.Plugin.Misc.WixMigrationToolkit.Services.Wix;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Discounts;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Shipping;

namespace MelveVo.Plugin.Misc.WixMigrationToolkit.Tests;

/// <summary>
/// Every class in this collection shares one HostFixture, and with it one database, so tests here
/// do not run in parallel with the other classes in the collection.
/// </summary>
[Collection(HostCollection.Name)]
public class CustomerInventoryMigratorTests
{
    private readonly HostFixture _host;

    public CustomerInventoryMigratorTests(HostFixture host)
    {
        _host = host;
    }

    /// <summary>
    /// Fresh 32-character hex ids keep keys, names and emails unique across tests and repeated runs
    /// against the same database.
    /// </summary>
    private static string NewId() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// Reads the map row for a source key in the harness's store; the assertions use it to reach
    /// the nop entity through NopEntityId.
    /// </summary>
    private static async Task<MigrationMap> MapAsync(MigratorHarness h, string key) =>
        await h.Get<MigrationMapService>().GetAsync(h.Context.StoreId, key);

    /// <summary>
    /// Checks that nothing failed and compares the three counters as one tuple, so a mismatch shows
    /// all of them together. The counters belong to the step and add up over repeated loads, which
    /// is why the gift card test expects skipped to stay at 1 after its second load.
    /// </summary>
    private static void AssertLoaded(MigratorHarness h, int inserted, int updated = 0, int skipped = 0)
    {
        Assert.Equal(0, h.Context.Step.Failed);
        Assert.Equal((inserted, updated, skipped), (h.Context.Step.Succeeded, h.Context.Step.Updated, h.Context.Step.Skipped));
    }

    [Fact]
    public async Task MemberAndItsContactBecomeOneCustomerWithAddressRolesNewsletterAndMaps()
    {
        // Both options are switched on so that the contact's label turns into a customer role and
        // its subscribed email turns into a newsletter subscription.
        await using var h = await MigratorHarness.CreateAsync(_host, MigrationStepType.Customers, settings =>
        {
            settings.ImportNewsletterSubscriptions = true;
            settings.ImportContactLabelsAsRoles = true;
        });
        var types = h.Get<IRepository<NewsLetterSubscriptionType>>();
        // A subscription type row is inserted only when the table is empty, so repeated test runs
        // don't keep adding rows.
        if (!types.Table.Any())
            await types.InsertAsync(new NewsLetterSubscriptionType { DisplayOrder = 1 });
        var (member, contact, address) = (NewId(), NewId(), NewId());
        // The member's login email is staged upper-cased, while the contact carries it lower-case.
        // The assertions expect the lower-case form on both the customer and the map slug.
        var email = $"jane.{member}@example.com";
        await h.StageAsync(WixEntityType.Member, WixKey.For("member", member), $$$"""
            {"id":"{{{member}}}","loginEmail":"{{{email.ToUpperInvariant()}}}","status":"APPROVED","contactId":"{{{contact}}}",
             "profile":{"firstName":"Jane","lastName":"Doe"},
             "contact":{"phones":["+1 555 0100"],"addresses":[{"id":"{{{address}}}","addressLine":"1 Main St","city":"Springfield","postalCode":"12345"}]}}
            """);
        // The contact is joined to the member through the member's contactId. Its label key and
        // SUBSCRIBED status feed the role and newsletter checks.
        await h.StageAsync(WixEntityType.Contact, WixKey.For("contact", contact), $$$"""
            {"id":"{{{contact}}}","labelKeys":["custom.vip"],
             "info":{"emails":{"items":[{"email":"{{{email}}}","subscriptionStatus":"SUBSCRIBED"}]} }}
            """);

        // There is no ExtractAsync here because both rows are already staged.
        await h.LoadAsync(h.Create<CustomerMigrator>());

        // The member inserts the customer. The contact merges into that same customer and counts
        // as an update, not as a second insert.
        AssertLoaded(h, inserted: 1, updated: 1);
        var memberMap = await MapAsync(h, WixKey.For("member", member));
        Assert.Equal((NopEntityNames.Customer, email), (memberMap.NopEntityName, memberMap.Slug));
        // The slug lookup by email must return the same map row as the key lookup.
        Assert.Equal(memberMap.Id, (await h.Get<MigrationMapService>().GetBySlugAsync(h.Context.StoreId, WixEntityType.Member, email)).Id);
        var customers = h.Get<ICustomerService>();
        var customer = await customers.GetCustomerByIdAsync(memberMap.NopEntityId);
        Assert.Equal((email, "Jane", "Doe", "+1 555 0100"), (customer.Email, customer.FirstName, customer.LastName, customer.Phone));
        Assert.True(await customers.IsRegisteredAsync(customer));
        // The role's system name is the plugin's role prefix followed by the Wix label key, here
        // "custom.vip".
        Assert.True(await customers.IsInCustomerRoleAsync(customer, WixMigrationDefaults.RolePrefix + "custom.vip"));

        var addressMap = await MapAsync(h, WixKey.For("address", address));
        // The address from the member's contact block is mapped with its parent set to the
        // customer, and it becomes the customer's billing address.
        Assert.Equal((nameof(Address), customer.Id), (addressMap.NopEntityName, addressMap.ParentNopEntityId));
        Assert.Equal(addressMap.NopEntityId, customer.BillingAddressId);
        var saved = await h.Get<IAddressService>().GetAddressByIdAsync(addressMap.NopEntityId);
        Assert.Equal(("1 Main St", "Springfield", "12345"), (saved.Address1, saved.City, saved.ZipPostalCode));

        var contactMap = await MapAsync(h, WixKey.For("contact", contact));
        // The contact map points to the existing customer and is not marked as created by the
        // plugin, because the member row created that customer.
        Assert.Equal((customer.Id, false), (contactMap.NopEntityId, contactMap.CreatedByPlugin));
        // The newsletter flag is read back from the contact's map row, and exactly one
        // subscription must exist for the email in this store.
        Assert.True(CustomerMigrator.ReadNewsletterFlag(contactMap));
        Assert.Single(await h.Get<INewsLetterSubscriptionService>().GetNewsLetterSubscriptionsByEmailAsync(email, h.Context.StoreId));
    }

    [Fact]
    public async Task CouponAndRuleBecomeDiscountsMappedToTheirMappedProductAndCategory()
    {
        await using var h = await MigratorHarness.CreateAsync(_host, MigrationStepType.Discounts, settings =>
        {
            settings.ImportDiscounts = true;
            settings.ImportDiscountRules = true;
        });
        var (coupon, rule, fixedRule, product, category) = (NewId(), NewId(), NewId(), NewId(), NewId());
        var maps = h.Get<MigrationMapService>();
        // Only map rows are saved here, for the Wix product and category ids, with nop ids 7101
        // and 7201. The discount migrator has to resolve its scope ids through these maps.
        await maps.SaveAsync(h.Context.StoreId, WixEntityType.Product, WixKey.For(WixKey.Product, product), nameof(Product), 7101, h.Context.Run.Id);
        await maps.SaveAsync(h.Context.StoreId, WixEntityType.Category, WixKey.For(WixKey.Category, category), nameof(Category), 7201, h.Context.Run.Id);
        // The FakeReader answers each collection name with the JSON array given, and ExtractAsync
        // stages those rows before the load.
        var migrator = h.Create<DiscountMigrator>(new MigratorHarness.FakeReader(new()
        {
            ["coupons"] = $$$"""
                [{"_id":"{{{coupon}}}","coupon":{"code":"SAVE10","name":"Spring sale","percentage":10,
                  "productDiscountScope":"products","allProductsDiscountSelection":"{{{product}}}"}}]
                """,
            ["discount_rules"] = $$$"""
                [{"_id":"{{{rule}}}","name":"Shoes deal","status":"ACTIVE",
                  "discounts":[{"type":"PERCENTAGE","appliesTo":"SPECIFIC_ITEMS","discountValue":15,"conditions":[{"categories":["{{{category}}}"]}]}]},
                 {"_id":"{{{fixedRule}}}","name":"Five off","status":"ACTIVE","discounts":[{"type":"FIXED_AMOUNT","discountValue":5}]}]
                """
        }));

        await migrator.ExtractAsync(h.Context);
        await h.LoadAsync(migrator);

        // The coupon gives one discount and each of the two rules gives another, so three are
        // inserted.
        AssertLoaded(h, inserted: 3);
        var discounts = h.Get<IDiscountService>();
        var couponDiscount = await discounts.GetDiscountByIdAsync((await MapAsync(h, WixKey.For(WixKey.Coupon, coupon))).NopEntityId);
        // A coupon discount is named from its name plus its code in parentheses, needs the code,
        // and carries percentage 10.
        Assert.Equal(("Spring sale (SAVE10)", "SAVE10", true, 10m), (couponDiscount.Name, couponDiscount.CouponCode, couponDiscount.RequiresCouponCode, couponDiscount.DiscountPercentage));
        // The coupon's product scope resolves through the product map, so the discount is applied
        // to nop product 7101.
        Assert.NotNull(await h.Get<IProductService>().GetDiscountAppliedToProductAsync(7101, couponDiscount.Id));

        var ruleMap = await MapAsync(h, WixKey.For(WixKey.DiscountRule, rule));
        var ruleDiscount = await discounts.GetDiscountByIdAsync(ruleMap.NopEntityId);
        // A rule with no coupon needs no code; an ACTIVE status gives an active discount.
        Assert.Equal(("Shoes deal", false, 15m, true), (ruleDiscount.Name, ruleDiscount.RequiresCouponCode, ruleDiscount.DiscountPercentage, ruleDiscount.IsActive));
        // The SPECIFIC_ITEMS rule with a category condition is applied to the mapped nop category
        // 7201.
        Assert.NotNull(await h.Get<ICategoryService>().GetDiscountAppliedToCategoryAsync(7201, ruleDiscount.Id));
        Assert.Equal(MigrationMapService.DiscountEntityName, ruleMap.NopEntityName);
        var fixedDiscount = await discounts.GetDiscountByIdAsync((await MapAsync(h, WixKey.For(WixKey.DiscountRule, fixedRule))).NopEntityId);
        // A FIXED_AMOUNT rule turns off the percentage: amount 5, percentage 0.
        Assert.Equal((false, 5m, 0m), (fixedDiscount.UsePercentage, fixedDiscount.DiscountAmount, fixedDiscount.DiscountPercentage));
    }

    [Fact]
    public async Task GiftCardIsInsertedThenSkippedWhileItsContentHashIsUnchangedAndUpdatedWhenItChanges()
    {
        var card = NewId();
        var key = WixKey.For(WixMigrationDefaults.GiftCardsCollection, card);
        // Only the balance changes between calls, so the content hash differs exactly when the
        // balance does.
        string Json(int balance) => $$$"""
            {"id":"{{{card}}}","code":"XXXX-AB12","lastCharacters":"AB12","currencyCode":"USD","balance":{"amount":"{{{balance}}}"},
             "initialValue":50,"recipientEmail":"friend@example.com"}
            """;
        int giftCardId;
        // The first harness inserts the card and is disposed. A second harness with overwrite
        // settings then loads the same key against the existing map.
        await using (var first = await MigratorHarness.CreateAsync(_host, MigrationStepType.GiftCards))
        {
            await first.StageAsync(WixEntityType.GiftCard, key, Json(40));
            await first.LoadAsync(first.Create<GiftCardMigrator>());
            AssertLoaded(first, inserted: 1);
            var map = await MapAsync(first, key);
            giftCardId = map.NopEntityId;
            // The gift card map uses the collection name as its entity name and is marked as
            // created by the plugin.
            Assert.Equal((WixMigrationDefaults.GiftCardsCollection, true), (map.NopEntityName, map.CreatedByPlugin));
            var giftCard = await first.Get<IGiftCardService>().GetGiftCardByIdAsync(giftCardId);
            Assert.Equal((40m, true, "friend@example.com"), (giftCard.Amount, giftCard.IsGiftCardActivated, giftCard.RecipientEmail));
            // The card's coupon code equals the map slug.
            Assert.Equal(map.Slug, giftCard.GiftCardCouponCode);
        }

        await using var h = await MigratorHarness.CreateAsync(_host, MigrationStepType.GiftCards, settings =>
        {
            // OverwriteExisting lets a mapped card be written again, and UpdateOnlyChanged skips
            // it when its content hash is unchanged.
            settings.OverwriteExisting = true;
            settings.UpdateOnlyChanged = true;
        });
        var migrator = h.Create<GiftCardMigrator>();
        await h.StageAsync(WixEntityType.GiftCard, key, Json(40));
        await h.LoadAsync(migrator);
        // Staging the identical JSON (balance 40) gives one skip and no update.
        AssertLoaded(h, inserted: 0, skipped: 1);

        await h.StageAsync(WixEntityType.GiftCard, key, Json(25));
        await h.LoadAsync(migrator);
        // After staging balance 25 the totals become updated 1 and skipped 1, because the earlier
        // skip is still counted on the step.
        AssertLoaded(h, inserted: 0, updated: 1, skipped: 1);
        Assert.Equal(25m, (await h.Get<IGiftCardService>().GetGiftCardByIdAsync(giftCardId)).Amount);
    }

    /// <summary>
    /// Loads one primary, pickup-enabled location in its own harness and returns its map row.
    /// matchByName toggles matching against existing warehouses by name.
    /// </summary>
    private static async Task<MigrationMap> LoadLocationAsync(HostFixture host, string location, string name, bool matchByName = false)
    {
        await using var h = await MigratorHarness.CreateAsync(host, MigrationStepType.Locations,
            settings => settings.MatchExistingWarehousesByName = matchByName);
        h.Context.Site = new WixSiteInfo { CatalogVersion = WixCatalogVersion.V3 };
        var migrator = h.Create<LocationMigrator>(new MigratorHarness.FakeReader(new() { ["locations"] = $$$"""
            [{"id":"{{{location}}}","name":"{{{name}}}","isPrimary":true,"pickupEnabled":true,"email":"depot@example.com",
              "address":{"addressLine":"2 Dock Rd","city":"Harbor","postalCode":"99999"}}]
            """ }));
        await migrator.ExtractAsync(h.Context);
        await h.LoadAsync(migrator);
        AssertLoaded(h, inserted: 1);
        var map = await MapAsync(h, WixKey.For("loc", location));
        // The location is marked primary, and the context bag's default warehouse entry must hold
        // its mapped warehouse id.
        Assert.Equal(map.NopEntityId, h.Context.Bag[WixMigrationDefaults.BagDefaultWarehouseId]);
        return map;
    }

    [Fact]
    public async Task LocationBecomesAWarehouseWithAddressOrMatchesAnExistingWarehouseByName()
    {
        await using var scope = _host.CreateScope();
        var warehouses = scope.ServiceProvider.GetRequiredService<IWarehouseService>();
        var name = "Depot " + NewId();

        var map = await LoadLocationAsync(_host, NewId(), name);
        // A created warehouse is mapped with its name as the slug, and the pickup flag is kept in
        // the map's ExtraJson.
        Assert.Equal((WixMigrationDefaults.NopTypeWarehouse, name, true), (map.NopEntityName, map.Slug, map.CreatedByPlugin));
        Assert.True(WixJson.Bool(WixJson.Parse(map.ExtraJson), WixProperty.PickupEnabled));
        var warehouse = await warehouses.GetWarehouseByIdAsync(map.NopEntityId);
        var address = await scope.ServiceProvider.GetRequiredService<IAddressService>().GetAddressByIdAsync(warehouse.AddressId);
        // The warehouse address takes its line and city from the location address and its email
        // from the location itself.
        Assert.Equal((name, "2 Dock Rd", "Harbor", "depot@example.com"), (warehouse.Name, address.Address1, address.City, address.Email));

        var existing = new Warehouse { Name = "Existing " + name, AdminComment = "kept" };
        await warehouses.InsertWarehouseAsync(existing);
        // The location name is the existing warehouse name upper-cased, so the match has to ignore
        // case.
        var matched = await LoadLocationAsync(_host, NewId(), existing.Name.ToUpperInvariant(), matchByName: true);
        // The location maps onto the existing warehouse without being marked as plugin-created,
        // and the unchanged AdminComment shows the warehouse was reused rather than rewritten.
        Assert.Equal((existing.Id, false), (matched.NopEntityId, matched.CreatedByPlugin));
        Assert.Equal("kept", (await warehouses.GetWarehouseByIdAsync(existing.Id)).AdminComment);
    }

    [Fact]
    public async Task V3ProductsAndInventoryReadThroughTheSourceReachPicturesCombinationsProductsAndWarehouses()
    {
        var (location, id) = (NewId(), NewId());
        // The warehouse is created first, and the bag's inventory row names this same location.
        var warehouseId = (await LoadLocationAsync(_host, location, "Stock " + location)).NopEntityId;
        var (cap, bag, box) = ("cap" + id, "bag" + id, "box" + id);
        // One reader serves both the product migrator and the inventory migrator: products, their
        // variants, and per-variant inventory rows.
        var reader = new MigratorHarness.FakeReader(new()
        {
            ["products"] = $$$"""
                [{"id":"{{{cap}}}","name":"Cap","options":[{"name":"Size","choicesSettings":{"choices":[{"name":"S","value":"S"},{"name":"L","value":"L"}]}}],
                  "media":{"itemsInfo":{"items":[{"id":"i1","itemType":"IMAGE","url":"https://static.wixstatic.com/media/cap{{{id}}}.jpg","altText":"Red cap"}]} } },
                 {"id":"{{{bag}}}","name":"Bag"},{"id":"{{{box}}}","name":"Box"}]
                """,
            ["variants"] = $$$"""
                [{"id":"s","productId":"{{{cap}}}","choices":[{"optionChoiceNames":{"optionName":"Size","choiceName":"S"}}]},
                 {"id":"l","productId":"{{{cap}}}","choices":[{"optionChoiceNames":{"optionName":"Size","choiceName":"L"}}]},
                 {"id":"b","productId":"{{{bag}}}"},{"id":"x","productId":"{{{box}}}"}]
                """,
            ["inventory"] = $$$"""
                [{"productId":"{{{cap}}}","variantId":"s","trackQuantity":true,"quantity":7},{"productId":"{{{cap}}}","variantId":"l","backOrder":true},
                 {"productId":"{{{bag}}}","variantId":"b","trackQuantity":true,"quantity":5,"locationId":"{{{location}}}"},
                 {"productId":"{{{box}}}","variantId":"x","trackQuantity":true,"quantity":3}]
                """
        });
        // Points the harness context at a V3 site and a V3 catalog source over the shared reader,
        // then extracts and loads the given migrator.
        async Task RunAsync<TMigrator>(MigratorHarness harness) where TMigrator : EntityMigratorBase
        {
            harness.Context.Site = new WixSiteInfo { CatalogVersion = WixCatalogVersion.V3 };
            harness.Context.CatalogSource = new WixCatalogV3Source(reader, null);
            var migrator = harness.Create<TMigrator>();
            await migrator.ExtractAsync(harness.Context);
            await harness.LoadAsync(migrator);
        }

        // AllowBackordersForPreorder is on, so the large cap's backOrder row is expected to allow
        // out-of-stock orders.
        await using var h = await MigratorHarness.CreateAsync(_host, MigrationStepType.Inventory, settings => settings.AllowBackordersForPreorder = true);
        var products = h.Get<IProductService>();
        Task<int> NopIdAsync(string product) => h.Get<MigrationMapService>().GetNopIdAsync(h.Context.StoreId, WixKey.For(WixKey.Product, product));
        // Products are loaded in their own harness first, so the product and variant maps exist
        // before the inventory step reads them.
        await using (var catalog = await MigratorHarness.CreateAsync(_host, MigrationStepType.Products, settings => settings.DownloadImages = true))
            await RunAsync<ProductMigrator>(catalog);
        // The cap's single image becomes one product picture, and its alt text is kept.
        var capPicture = Assert.Single(await products.GetProductPicturesByProductIdAsync(await NopIdAsync(cap)));
        Assert.Equal("Red cap", (await h.Get<IPictureService>().GetPictureByIdAsync(capPicture.PictureId)).AltAttribute);

        //the bag's stock is kept per warehouse
        var multi = await products.GetProductByIdAsync(await NopIdAsync(bag));
        // The bag is switched to multiple warehouses before the inventory load, so its quantity of
        // 5 lands in a warehouse record rather than on the product.
        multi.UseMultipleWarehouses = true;
        await products.UpdateProductAsync(multi);
        await RunAsync<InventoryMigrator>(h);

        // The inventory step only updates entities that already exist, so nothing is inserted.
        AssertLoaded(h, inserted: 0, updated: 3);
        var attributes = h.Get<IProductAttributeService>();
        // Variant maps are keyed by product and variant id. Tracked variant "s" gets quantity 7,
        // and backordered variant "l" allows out-of-stock orders.
        var small = await attributes.GetProductAttributeCombinationByIdAsync((await MapAsync(h, WixKey.ForVariant(cap, "s"))).NopEntityId);
        var large = await attributes.GetProductAttributeCombinationByIdAsync((await MapAsync(h, WixKey.ForVariant(cap, "l"))).NopEntityId);
        Assert.Equal((7, true), (small.StockQuantity, large.AllowOutOfStockOrders));
        // The box has one unnamed variant, so its quantity of 3 goes onto the product itself.
        Assert.Equal(3, (await products.GetProductByIdAsync(await NopIdAsync(box))).StockQuantity);
        // The bag ends with exactly one warehouse record, in the warehouse mapped from its
        // locationId, holding 5.
        var record = Assert.Single(await products.GetAllProductWarehouseInventoryRecordsAsync(multi.Id));
        Assert.Equal((warehouseId, 5), (record.WarehouseId, record.StockQuantity));
    }
}
